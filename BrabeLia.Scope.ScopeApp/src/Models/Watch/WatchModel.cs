/*
 * Runs the watch channels against the connected device. Read and Write take a snapshot of the
 * channels and call the host's ScopeBox once per selected channel, recording each error on that
 * channel. A thread-pool timer calls Read every AutoReadPeriod milliseconds while auto-read is
 * allowed and the host is connected. Host events keep the list in step: a connection resizes it to
 * the device's channel count, and a project change swaps in the new watch settings. Period and
 * flag changes write straight into the current settings object. Dispose stops the timer and
 * unsubscribes from the host.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Models.Host;

#endregion

namespace BrabeLia.Scope.ScopeApp.Models.Watch
{
	#region WatchModel

	public class WatchModel : IGuest, IDisposable
	{
		#region Host

		public IHost Host { get; set; }

		/// <summary>
		/// Callbacks run on thread-pool threads and can overlap; autoReading guards against that.
		/// </summary>
		private Timer autoReadTimer;
		/// <summary>
		/// 0 when idle, 1 while a timer-driven Read runs; changed with Interlocked.Exchange and
		/// reset in AutoRead.
		/// </summary>
		private int autoReading;
		private readonly object channelsLock = new();

		#endregion

		#region Settings

		private WatchSettings Settings { get; set; }
		/// <summary>
		/// This is the live list of the current settings; it becomes a different list after a
		/// project change.
		/// </summary>
		public IList<WatchChannel> Channels => Settings.Channels;

		public int AutoReadPeriod
		{
			get { return Settings.AutoReadPeriod; }
			set
			{
				if (Settings.AllowAutoRead)
				{
					// Restarts at once with the new period. A period of 0 makes the timer fire a
					// single time.
					autoReadTimer.Change(0, value);
				}
				else
				{
					autoReadTimer.Change(Timeout.Infinite, Timeout.Infinite);
				}

				Settings.AutoReadPeriod = value;
			}
		}

		public bool AllowAutoRead
		{
			get { return Settings.AllowAutoRead; }
			set
			{
				if (value)
				{
					// Turning auto-read on triggers a read immediately, then repeats at the stored
					// period.
					autoReadTimer.Change(0, Settings.AutoReadPeriod);
				}
				else
				{
					autoReadTimer.Change(Timeout.Infinite, Timeout.Infinite);
				}

				Settings.AllowAutoRead = value;
			}
		}

		#endregion

		#region IDisposable

		~WatchModel() { Dispose(false); }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public bool IsDisposed { get; private set; }

		/// <summary>
		/// IsDisposed makes repeated calls no-ops. The finalizer path only sets the flag, leaving
		/// the timer and host subscriptions untouched.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (IsDisposed)
			{
				return;
			}

			if (disposing)
			{
				autoReadTimer.Dispose();
				Host.Connected -= Host_Connected;
				Host.Disconnected -= Host_Disconnected;
				Host.ProjectSettingsChanged -= Host_ProjectSettingsChanged;
			}

			IsDisposed = true;
		}

		#endregion
		#region Constructor

		public WatchModel(IHost host, WatchSettings settings)
		{
			Host = host;
			Settings = settings;

			Host.Connected += Host_Connected;
			Host.Disconnected += Host_Disconnected;
			Host.ProjectSettingsChanged += Host_ProjectSettingsChanged;

			// Starts at once with the stored period; a tick does nothing while auto-read is off.
			autoReadTimer = new(AutoRead, null, 0, Settings.AutoReadPeriod);
		}

		private void Host_Connected(object sender, EventArgs e) { AdjustChannelCount(); }

		private void Host_Disconnected(object sender, EventArgs e) { }

		private void Host_ProjectSettingsChanged(object sender, ProjectSettingChangedEventArgs e)
		{
			// The next tick reads from the new list, because Read always goes through Settings.
			Settings = e.ProjectSettings.Watch;
			if (Host.IsConnected)
			{
				AdjustChannelCount();
			}
		}

		private void AdjustChannelCount()
		{
			// Trims or pads the channel list to exactly the device's channel count; padding uses
			// empty channels. The list changes under the lock that Read and Write copy it under.
			int max = Host.ScopeInfo.MaxWachChannelCount;
			lock (channelsLock)
			{
				if (Settings.Channels.Count > max)
				{
					// For example, with max 8, ten channels lose the last two, and five channels
					// gain three empty ones.
					Settings.Channels.RemoveRange(max, Settings.Channels.Count - max);
				}
				else if (Settings.Channels.Count < max)
				{
					Settings.Channels.AddRange(
						Enumerable.Range(0, max - Settings.Channels.Count).Select(_ => new WatchChannel(CommonSettings.EmptyVariableInfo)));
				}
			}
		}

		#endregion
		#region AutoRead

		private void AutoRead(object stateInfo)
		{
			// Skips a tick while a previous read is still running, so slow reads do not pile up.
			// The flag is taken atomically, so two ticks cannot both pass it.
			if (AllowAutoRead && Host.IsConnected && Interlocked.Exchange(ref autoReading, 1) == 0)
			{
				try
				{
					Read();
				}
				finally
				{
					// Reset in finally, so an exception from Read cannot block every later tick.
					autoReading = 0;
				}
			}
		}

		#endregion

		#region Write

		public void Write()
		{
			WatchChannel[] channels;
			lock (channelsLock)
			{
				// The snapshot lets a resize run while slow device calls proceed outside the lock.
				channels = Settings.Channels.ToArray();
			}
			var items = channels.Where(c => c.IsSelectedToWrite)
				.Select(c => new { Channel = c, c.VariableInfo.Address, Value = c.WriteRawValue, Type = c.VariableInfo.ActualType })
				.ToArray();
			foreach (var item in items)
			{
				try
				{
					// Each channel is written independently: a failure records its message and the
					// loop continues, and a success clears the previous error.
					Host.ScopeBox.WriteValue(item.Address, item.Value, item.Type);
					item.Channel.WriteError = string.Empty;
				}
				catch (Exception ex)
				{
					item.Channel.WriteError = ex.Message;
				}
			}
		}

		#endregion
		#region Read

		public void Read()
		{
			WatchChannel[] channels;
			lock (channelsLock)
			{
				channels = Settings.Channels.ToArray();
			}
			var items = channels.Where(c => c.IsSelectedToRead)
				.Select(c => new { Channel = c, c.VariableInfo.Address, Type = c.VariableInfo.ActualType })
				.ToArray();
			foreach (var item in items)
			{
				// NaN is what a failed read stores as the channel's raw value.
				double value = double.NaN;
				string error = string.Empty;
				try
				{
					value = Host.ScopeBox.ReadValue(item.Address, item.Type);
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}

				// Discards the result if the channel was relinked to a variable at another address
				// during the read, so no value is shown under the wrong variable.
				if (item.Address == item.Channel.VariableInfo.Address)
				{
					item.Channel.ReadRawValue = value;
					item.Channel.ReadError = error;
				}
			}
		}

		#endregion
	}

	#endregion
}
