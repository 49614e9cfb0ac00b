/*
 * Exposes the host's scope variables as dynamic properties, looked up by name, each backed by a
 * cache entry. A get on a readable variable returns the cached value and flags the entry; a read
 * timer polls flagged entries from the device once a second and raises PropertyChanged on the UI
 * dispatcher when a value changes. Sets, whether dynamic or through WriteCommand's
 * "name=value;..." text, store a pending double; a write timer running every 100 ms clamps,
 * scales, rounds and sends it, then caches the result. Host events rebuild the cache and refresh
 * the command state, and Dispose stops both timers and detaches from the host.
 */
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace BrabeLia.Scope.ScopeApp.Modules.CustomControlPanel.ViewModels
{
    public class CustomControlPanelViewModel : DynamicObject, INotifyPropertyChanged, IDisposable
    {
        IScopeAppHost host;
        Timer readTimer;
        Timer writeTimer;

        /// <summary>
        /// Each flag is 0 when idle and 1 while its callback runs, so a tick that arrives during a
        /// slow device round trip returns at once instead of overlapping the running one.
        /// </summary>
        int readTimerLock;
        int writeTimerLock;

        /// <summary>
        /// The dictionary is swapped whole by UpdateCollection and added to by EnsureGetCache under
        /// this lock; the timer callbacks copy its values under the lock and do their device I/O
        /// outside it.
        /// </summary>
        private readonly object cacheDictionaryLock = new object();
        private Dictionary<string, Cache> cacheDictionary = new Dictionary<string, Cache>();

        #region constructors

        public CustomControlPanelViewModel(IScopeAppHost host)
        {
            this.host = host;

            host.Connected += host_Connected;
            host.Disconnected += host_Disconnected;
            host.ProjectChanged += host_ProjectChanged;

            writeTimer  = new Timer(WriteTimerCallback);
            readTimer   = new Timer(ReadTimerCallback);

            // Both timers use a due time of 0, so each fires its first callback at once.
            UpdateCollection();
            StartWriteTimer();
            StartReadTimer();
        }

        #endregion constructors

        #region methods

        #region host events

        void host_Connected(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                UpdateCollection();
                WriteCommand.RaiseCanExecuteChanged();
            });
        }

        void host_Disconnected(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                WriteCommand.RaiseCanExecuteChanged();
            });
        }

        void host_ProjectChanged(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                UpdateCollection();
            });
        }

        #endregion host events

        private void UpdateCollection()
        {
            // Only caches whose name still exists and whose info equals the new info are kept, so
            // a changed definition starts again with a null Value. Afterwards every name is
            // announced so that bindings read again.
            var newDictionary = new Dictionary<string, Cache>(host.CommonSettings.VariableInfos.Count);
            foreach (var info in host.CommonSettings.VariableInfos)
            {
                Cache oldCache;

                if (cacheDictionary.TryGetValue(info.Name, out oldCache) &&
                    info == oldCache.Info)
                {
                    newDictionary[info.Name] = oldCache;
                }
            }

            lock (cacheDictionaryLock)
            {
                cacheDictionary = newDictionary;
            }

            foreach (var info in host.CommonSettings.VariableInfos)
            {
                RaisePropertyChanged(info.Name);
            }
        }

        private void StartReadTimer()
        {
            readTimer.Change(0, 1000);
        }

        private void StopReadTimer()
        {
            readTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void StartWriteTimer()
        {
            writeTimer.Change(0, 100);
        }

        private void StopWriteTimer()
        {
            writeTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void ReadTimerCallback(object stateInfo)
        {
            // The flag becomes 1 only if it was 0; any other result means a callback is already
            // running.
            if (Interlocked.CompareExchange(ref readTimerLock, 1, 0) != 0)
                return;

            Cache[] localCollection;
            lock (cacheDictionaryLock)
                localCollection = cacheDictionary.Select(p => p.Value).Where(c => c.ToBeUpdated).ToArray();

            foreach (var cache in localCollection)
            {
                // On disconnect the loop stops, and the entries still flagged are tried again on
                // the next tick.
                if (!host.IsConnected)
                    break;

                var info = cache.Info;

                object newValue = null;
                try
                {
                    // With a Scale the raw reading is divided into user units, for example a raw
                    // 250 with Scale 10 gives 25; with Scale 1 the value keeps the type that
                    // ReadValueAsObject returns.
                    if (info.Scale != 1)
                        newValue = host.ScopeBox.ReadValue(info.Address, info.ActualType) / info.Scale;
                    else
                        newValue = host.ScopeBox.ReadValueAsObject(info.Address, info.ActualType);
                }
                catch
                {
                }

                // A failed read leaves newValue null, which counts as no update, so the cache
                // keeps its last value.
                if (newValue != null && !Equals(cache.Value, newValue))
                {
                    cache.Value = newValue;
                    // The flag is cleared only on a change, so an unchanged value keeps being
                    // polled. The next get, which the change notification prompts, sets the flag
                    // again.
                    cache.ToBeUpdated = false;

                    // Timer callbacks run off the UI thread, so the notification is posted to the
                    // dispatcher.
                    DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() => { RaisePropertyChanged(info.Name); }));
                }
            }

            readTimerLock = 0;
        }

        private void WriteTimerCallback(object stateInfo)
        {
            if (Interlocked.CompareExchange(ref writeTimerLock, 1, 0) != 0)
                return;

            Cache[] localCollection;
            lock (cacheDictionaryLock)
                localCollection = cacheDictionary.Select(p => p.Value).Where(c => c.PendingValue != null).ToArray();

            foreach (var cache in localCollection)
            {
                // Only the latest value entered since the last 100 ms tick is written. It is taken
                // and cleared in one step, so an entry made meanwhile waits for the next tick.
                var pendingValue = Interlocked.Exchange(ref cache.PendingValue, null);

                if (!host.IsConnected)
                    break;

                var info = cache.Info;

                // Example: with MinValue 0, MaxValue 100 and Scale 10, an entry of 150 is clamped
                // to 100, scaled to 1000, then rounded for the variable's data type.
                var targetValue = Convert.ToDouble(pendingValue);

                targetValue = Math.Min(Math.Max(targetValue, info.MinValue), info.MaxValue);

                targetValue *= info.Scale;
                targetValue = ScopeDataTypeExtensions.Round(info.ActualType, targetValue);

                object actualValue = null;
                try
                {
                    host.ScopeBox.WriteValue(info.Address, targetValue, info.ActualType);

                    // The cached value is taken from what was sent and not read back: 1000 / 10
                    // gives 100, or with Scale 1 the value is converted to the variable's type.
                    actualValue = info.Scale != 1
                        ? targetValue / info.Scale
                        : Convert.ChangeType(targetValue, info.ActualType.Type());
                }
                catch { }

                // Write failures are swallowed. ToBeUpdated is left as it is, so polling still
                // decides whether a read follows.
                if (actualValue != null && !Equals(cache.Value, actualValue))
                {
                    cache.Value = actualValue;

                    DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() => { RaisePropertyChanged(info.Name); }));
                }
            }

            writeTimerLock = 0;
        }

        #region dynamic

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            string propertyName = binder.Name;

            // Variables are found by a linear search on each access, and the first match wins if
            // names repeat.
            var info = host.CommonSettings.VariableInfos.FirstOrDefault(i => i.Name == propertyName);

            // Returning false tells the dynamic binder that no such member exists.
            if (info == null || !info.Readable)
            {
                result = null;
                return false;
            }

            var cache = EnsureGetCache(info);

            // The first get returns null, since the read timer fills the value later; setting the
            // flag asks for that poll.
            result = cache.Value;
            cache.ToBeUpdated = true;

            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            return TrySetMember(binder.Name, value);
        }

        private bool TrySetMember(string propertyName, object value)
        {
            var info = host.CommonSettings.VariableInfos.FirstOrDefault(i => i.Name == propertyName);

            if (info == null || !info.Writable)
            {
                return false;
            }

            double parsedValue;

            try
            {
                parsedValue = Convert.ToDouble(value);
            }
            catch
            {
                return false;
            }

            var cache = EnsureGetCache(info);

            cache.PendingValue = parsedValue;

            return true;
        }

        private Cache EnsureGetCache(ScopeExtendedVariableInfo info)
        {
            Cache cache;
            

            // The lookup without the lock is checked again under the lock, so two threads that
            // miss at once still create only one entry for a name.
            if (!cacheDictionary.TryGetValue(info.Name, out cache))
            {
                lock (cacheDictionaryLock)
                {
                    if (!cacheDictionary.TryGetValue(info.Name, out cache))
                    {
                        cache = new Cache { Info = info };
                        cacheDictionary[info.Name] = cache;
                    }
                }
            }

            return cache;
        }

        private class Cache
        {
            public ScopeExtendedVariableInfo Info { get; set; }

            public object Value { get; set; }
            public bool ToBeUpdated { get; set; }
            /// <summary>
            /// This is a field rather than a property so that Interlocked.Exchange can take it by
            /// ref; it holds a boxed double or null.
            /// </summary>
            public object PendingValue;
        }

        #endregion

        RelayCommand<string> writeCommand;
        public RelayCommand<string> WriteCommand
        {
            get
            {
                return writeCommand ?? (writeCommand = new RelayCommand<string>(Write, CanWrite));
            }
        }

        private void Write(string args)
        {
            // Example: "Speed=10; Mode=2" gives two sets with the names trimmed. A piece without
            // exactly one '=', such as "a=b=c" or an empty one, is skipped, and failed sets are
            // ignored.
            var splitted = args.Split(';');
            foreach (var subArg in splitted)
            {
                var splittedAssignment = subArg.Split('=');
                if (splittedAssignment.Length == 2)
                {
                    TrySetMember(splittedAssignment[0].Trim(), splittedAssignment[1]);
                }
            }
        }

        private bool CanWrite(string args)
        {
            // The argument is ignored; the connect and disconnect handlers raise CanExecuteChanged
            // so that the UI checks this again.
            return host.IsConnected;
        }

        #region IDisposable

        ~CustomControlPanelViewModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool isDisposed;
        public bool IsDisposed
        {
            get { return isDisposed; }
            private set { isDisposed = value; }
        }

        /// <summary>
        /// When called from the finalizer (disposing false), the timers and host event handlers are
        /// left alone; IsDisposed makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed) return;

            if (disposing)
            {
                readTimer.Dispose();
                writeTimer.Dispose();

                host.Connected -= host_Connected;
                host.Disconnected -= host_Disconnected;
                host.ProjectChanged -= host_ProjectChanged;
            }

            IsDisposed = true;
        }

        #endregion IDisposable

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// When the values are equal, nothing is stored or raised and false is returned.
        /// </summary>
        public bool Set<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        #endregion INotifyPropertyChanged

        #endregion methods
    }
}
