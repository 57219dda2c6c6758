using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace DeviceBattery
{
    /// <summary>
    /// Calls back when a Bluetooth device is added, removed or changes (e.g. connects), through
    /// DeviceWatchers on the LE and the connected classic selectors. Creating it never throws;
    /// after Dispose no callback comes.
    /// </summary>
    internal sealed class BluetoothWatcher : IDisposable
    {
        private readonly object _gate = new object();
        private DeviceWatcher[] _watchers = new DeviceWatcher[0];
        private Action _callback;
        // Set once by Dispose and read under _gate, so no callback starts after Dispose returns.
        private bool _disposed;

        public void Start(Action callback)
        {
            DeviceWatcher[] watchers = new DeviceWatcher[2];
            try
            {
                watchers[0] = DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelector());
                watchers[1] = DeviceInformation.CreateWatcher(
                    BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected));
                foreach (DeviceWatcher watcher in watchers)
                {
                    // The devices present at start arrive as Added before EnumerationCompleted;
                    // they are no change.
                    bool enumerated = false;
                    watcher.EnumerationCompleted += delegate { enumerated = true; };
                    watcher.Added += delegate { if (enumerated) OnChanged(); };
                    watcher.Updated += delegate { if (enumerated) OnChanged(); };
                    watcher.Removed += delegate { if (enumerated) OnChanged(); };
                }
                lock (_gate)
                {
                    // A Dispose that ran while the watchers were being built wins: they are never
                    // started.
                    if (_disposed) return;
                    _callback = callback;
                    _watchers = watchers;
                    foreach (DeviceWatcher watcher in watchers) watcher.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("蓝牙设备监听不可用：" + ex.Message);
                Stop(watchers);
            }
        }

        private void OnChanged()
        {
            // The callback runs under the lock so Dispose cannot finish between the check and the call.
            lock (_gate)
            {
                if (_disposed || _callback == null) return;
                try { _callback(); }
                catch (Exception ex) { Log.Warn("蓝牙设备变化处理失败：" + ex.Message); }
            }
        }

        public void Dispose()
        {
            DeviceWatcher[] watchers;
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                watchers = _watchers;
                _watchers = new DeviceWatcher[0];
            }
            // Stopped outside the lock: a watcher may be waiting for it to raise an event.
            Stop(watchers);
        }

        private static void Stop(DeviceWatcher[] watchers)
        {
            foreach (DeviceWatcher watcher in watchers)
            {
                if (watcher == null) continue;
                try { watcher.Stop(); } catch (Exception) { }
            }
        }
    }
}
