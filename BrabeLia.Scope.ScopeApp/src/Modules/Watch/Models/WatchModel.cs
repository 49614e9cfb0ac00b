/*
 * Keeps a list of watch channels in the project's settings and reads or writes their values on the
 * host's scope device, either on demand or from a periodic timer. The settings come from the
 * host's project settings and are fetched again whenever the project changes, after which the
 * timer is reset and, if connected, the list is fitted to the device's channel limit. Read and
 * Write copy the list under the lock that the resizing also takes, then work on the copy outside
 * it and record errors per channel instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;

namespace BrabeLia.Scope.ScopeApp.Modules.Watch.Models
{
  public class WatchModel : IDisposable
  {
    #region Properties

    public IScopeAppHost Host { get; private set; }

    private WatchSettings Settings { get; set; }

    public IList<WatchChannel> Channels
    {
      get
      {
        return Settings.Channels;
      }
    }

    /// <summary>
    /// Only a changed value is stored; the timer is then reapplied, restarting with the new period
    /// if auto read is allowed.
    /// </summary>
    public int AutoReadPeriod
    {
      get
      {
        return Settings.AutoReadPeriod;
      }
      set
      {
        if (Settings.AutoReadPeriod != value)
        {
          Settings.AutoReadPeriod = value;
          ChangeAutoReadTimer();
        }
      }
    }

    public bool AllowAutoRead
    {
      get
      {
        return Settings.AllowAutoRead;
      }
      set
      {
        if (Settings.AllowAutoRead != value)
        {
          Settings.AllowAutoRead = value;
          ChangeAutoReadTimer();
        }
      }
    }

    #endregion

    #region Constructor/destructor/dispose pattern

    ~WatchModel()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public bool IsDisposed { get; private set; }
    /// <summary>
    /// Runs its work once; later calls return at once. The timer and host event handlers are
    /// released only on an explicit Dispose, since the finalizer passes false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (IsDisposed)
        return;

      if (disposing)
      {
        autoReadTimer.Dispose();
        Host.Connected -= Host_Connected;
        Host.Disconnected -= Host_Disconnected;
        Host.ProjectChanged -= Host_ProjectChanged;
      }

      IsDisposed = true;
    }

    /// <summary>
    /// ChangeAutoReadTimer runs after the handlers are hooked, so a first tick can fire at once on
    /// a pool thread; AutoRead itself skips the read while disconnected.
    /// </summary>
    public WatchModel(IScopeAppHost host)
    {
      Host = host;
      Settings = GetSettings(Host);

      Host.Connected += Host_Connected;
      Host.Disconnected += Host_Disconnected;
      Host.ProjectChanged += Host_ProjectChanged;

      autoReadTimer = new Timer(AutoRead);
      ChangeAutoReadTimer();
    }

    /// <summary>
    /// If the project holds no watch settings yet, a default set is created and handed to the
    /// project's settings.
    /// </summary>
    private static WatchSettings GetSettings(IScopeAppHost host)
    {
      WatchSettings settings = host.ProjectSettings.GetSettings<WatchSettings>();
      if (settings == null)
      {
        settings = new WatchSettings();
        host.ProjectSettings.SetSettings(settings);
      }
      return settings;
    }

    private void Host_Connected(object sender, EventArgs e)
    {
      AdjustChannelCount();
    }

    private void Host_Disconnected(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// The new project's settings replace the old ones, so the timer must be reapplied with their
    /// period and flag. The channel count is fitted now only when connected; otherwise
    /// Host_Connected does it on connection.
    /// </summary>
    private void Host_ProjectChanged(object sender, EventArgs e)
    {
      Settings = GetSettings(Host);
      ChangeAutoReadTimer();
      if (Host.IsConnected)
      {
        AdjustChannelCount();
      }
    }

    /// <summary>
    /// A due time of 0 fires the callback immediately and then every AutoReadPeriod milliseconds;
    /// Timeout.Infinite for both stops the timer without disposing it.
    /// </summary>
    private void ChangeAutoReadTimer()
    {
      if (Settings.AllowAutoRead)
      {
        autoReadTimer.Change(0, Settings.AutoReadPeriod);
      }
      else
      {
        autoReadTimer.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    private void AdjustChannelCount()
    {
      // Trims or pads to the device limit, keeping the lower-indexed channels. With 8 channels and
      // a limit of 4, indices 4 to 7 are removed. With 2 channels, 2 empty channels are added.
      // The list changes under the lock that Read and Write take to copy it on other threads.
      int newChannelCount = Host.ScopeInfo.MaxWachChannelCount;
      lock (channelsLock)
      {
        if (Settings.Channels.Count > newChannelCount)
        {
          Settings.Channels.RemoveRange(newChannelCount, Settings.Channels.Count - newChannelCount);
        }
        else if (Settings.Channels.Count < newChannelCount)
        {
          Settings.Channels.AddRange(Enumerable.Range(0, newChannelCount - Settings.Channels.Count).Select(_ => new WatchChannel(CommonSettings.EmptyVariableInfo)));
        }
      }
    }
    #endregion

    #region Auto Reading

    private Timer autoReadTimer;

    private readonly object channelsLock = new object();

    private int autoReading;
    private void AutoRead(object stateInfo)
    {
      // Timer callbacks run on the thread pool, so a tick can arrive while the previous read is
      // still going. The flag, taken atomically, makes such a tick skip rather than start a
      // second read.
      if (AllowAutoRead && Host.IsConnected && Interlocked.Exchange(ref autoReading, 1) == 0)
      {
        try
        {
          Read();
        }
        finally
        {
          // Cleared in finally so that a read that throws does not block all later ticks.
          autoReading = 0;
        }
      }
    }
    #endregion

    #region Reading and Writing Single Values

    public void Write()
    {
      WatchChannel[] channels;
      lock (channelsLock)
      {
        channels = Settings.Channels.ToArray();
      }
      // Address, raw value and type are captured per channel before any write is sent.
      var writeData = channels
                       .Where(c => c.IsSelectedToWrite)
                       .Select(c => new
                       {
                         Channel = c,
                         c.VariableInfo.Address,
                         Value = c.WriteRawValue,
                         Type = c.VariableInfo.ActualType
                       }).ToArray();

      foreach (var item in writeData)
      {
        try
        {
          // A failure is stored as that channel's WriteError and the remaining channels are still
          // written; success clears the error.
          Host.ScopeBox.WriteValue(item.Address, item.Value, item.Type);
          item.Channel.WriteError = string.Empty;
        }
        catch (Exception e)
        {
          item.Channel.WriteError = e.Message;
        }
      }
    }

    public void Read()
    {
      WatchChannel[] channels;
      lock (channelsLock)
      {
        channels = Settings.Channels.ToArray();
      }
      var readData = channels.Where(c => c.IsSelectedToRead)
                                      .Select(c => new
                                      {
                                        Channel = c,
                                        c.VariableInfo.Address,
                                        Type = c.VariableInfo.ActualType
                                      }).ToArray();

      foreach (var item in readData)
      {
        // NaN is left as the value when the read throws.
        double readValue = Double.NaN;
        string readError = String.Empty;
        try
        {
          readValue = Host.ScopeBox.ReadValue(item.Address, item.Type);
        }
        catch (Exception e)
        {
          readError = e.Message;
        }

        // The channel's variable may change while the read is in progress; a result from the old
        // address is dropped rather than shown against the new variable.
        if (item.Address == item.Channel.VariableInfo.Address)
        {
          item.Channel.ReadRawValue = readValue;
          item.Channel.ReadError = readError;
        }
      }
    }

    #endregion
  }
}
