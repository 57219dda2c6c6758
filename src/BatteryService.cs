/*
 * Runs a background worker that finds mice, keyboards and headsets through several sources (the
 * _atk receiver, generic HID, the _hidpp and _vendor protocols, a keyboard scan, a USB headset
 * detector and Bluetooth), then polls each device's battery on its own schedule. Discover merges
 * each scan with the previous list by device id, so readings, counters and warning state carry
 * over. QueryDue and QueryOne then read the devices that are due. Public methods only set volatile
 * flags and signal _wake; the worker decides what to run. Everything in _devices and the source
 * lists is shared with UI callers under _gate, and callers only ever get clones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace DeviceBattery
{
    internal sealed class BatteryService : IDisposable
    {
        /// <summary>
        /// A reading that moves 10 points or more from the shown value needs a second identical
        /// reading before it is accepted. For example, 80 to 69 is a jump of 11 and waits; 80 to 71
        /// is a change of 9 and is taken at once.
        /// </summary>
        internal const int PercentJumpThreshold = 10;
        /// <summary>
        /// While a jump awaits confirmation, the next query is at most 120 seconds away, even when
        /// the normal refresh period is longer.
        /// </summary>
        internal const int PendingConfirmRetrySeconds = 120;
        /// <summary>
        /// Used in QueryOne: a device that already has a value keeps its Online or Charging status
        /// while FailCount stays below this count.
        /// </summary>
        internal const int TransientFailuresBeforeSleeping = 3;

        /// <summary>
        /// Raised after every discovery and every single device query on the worker thread, and
        /// from OnPowerResume on the caller's thread; handler exceptions are logged and swallowed.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Raised from the worker thread, outside _gate, with a cloned device, only when a new
        /// warning level is crossed.
        /// </summary>
        public event EventHandler<LowBatteryEventArgs> LowBattery;

        /// <summary>
        /// Guards _devices and the DeviceState objects in it, the last source lists, the Bluetooth
        /// radio fields, _atkInfo and _hasDiscovered. Device reads and HID enumeration run outside
        /// it so snapshots are not blocked by slow hardware.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Rebuilt wholesale at the end of each Discover. QueryOne changes entries in place under
        /// _gate, and readers only receive Clone results.
        /// </summary>
        private readonly List<DeviceState> _devices = new List<DeviceState>();
        private readonly AtkMouseSource _atk = new AtkMouseSource();
        private readonly BluetoothBatterySource _bluetooth = new BluetoothBatterySource();
        private readonly GenericHidBatterySource _genericHid = new GenericHidBatterySource();
        private readonly LogitechHidppSource _hidpp = new LogitechHidppSource();
        private readonly VendorHidBatterySource _vendor = new VendorHidBatterySource();
        private readonly BluetoothWatcher _watcher = new BluetoothWatcher();
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker waits wake it only once. The
        /// flags set next to each Set say what the wake-up is for.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Set in WorkerLoop's finally block; Stop waits on it to know the worker is no longer
        /// touching device handles.
        /// </summary>
        private readonly ManualResetEvent _workerExited = new ManualResetEvent(false);
        private Thread _worker;
        /// <summary>
        /// These flags are read by the worker without taking _gate, so they are volatile. Each
        /// requester writes its flag before calling _wake.Set.
        /// </summary>
        private volatile bool _stopping;
        private volatile bool _manualRefresh;
        private volatile bool _discoveryRequested;
        private volatile bool _panelOpen;
        /// <summary>
        /// Written only by the worker. A requested discovery that comes less than 3 seconds after
        /// the last one finished is put off.
        /// </summary>
        private DateTime _lastDiscovery = DateTime.MinValue;
        /// <summary>
        /// Limits panel-open refreshes to one per 2 seconds. Only SetPanelOpen reads and writes it.
        /// </summary>
        private DateTime _lastPanelRefresh = DateTime.MinValue;
        /// <summary>
        /// The device lists of the latest discovery. QueryOne finds its reader object here by
        /// rebuilding the id prefix. After the first Discover they are never null, because null
        /// results are replaced with empty lists.
        /// </summary>
        private List<HidBatteryDevice> _genericHidDevices = new List<HidBatteryDevice>();
        private List<HidppDevice> _hidppDevices = new List<HidppDevice>();
        private List<VendorDevice> _vendorDevices = new List<VendorDevice>();
        /// <summary>
        /// One-shot request: set by Discover when a connected, battery-capable device appeared or
        /// changed; the worker clears it before querying.
        /// </summary>
        private volatile bool _queryConnectedNow;
        /// <summary>
        /// One-shot request from SetPanelOpen; cleared by the worker, or dropped when a manual
        /// refresh runs first.
        /// </summary>
        private volatile bool _queryPanelNow;
        /// <summary>
        /// Set in Start before the thread starts, and read once by WorkerLoop to choose whether to
        /// wait before the first pass.
        /// </summary>
        private bool _startedByAutostart;
        private bool _bluetoothRadioOn;
        private bool _bluetoothRadioKnown;
        private string _bluetoothError;
        /// <summary>
        /// The receiver found by the last discovery, or null. QueryOne hands it to _atk.Read, so
        /// reads follow the latest enumeration.
        /// </summary>
        private HidDeviceInfo _atkInfo;
        private bool _disposed;
        /// <summary>
        /// Becomes true after the first completed discovery; Discover uses its old value to decide
        /// whether to flush known devices at once.
        /// </summary>
        private bool _hasDiscovered;

        /// <summary>
        /// Each property takes _gate so a UI caller never sees a half-updated set of radio fields
        /// during Discover.
        /// </summary>
        public bool BluetoothRadioOn { get { lock (_gate) { return _bluetoothRadioOn; } } }
        public bool BluetoothRadioKnown { get { lock (_gate) { return _bluetoothRadioKnown; } } }
        public string BluetoothError { get { lock (_gate) { return _bluetoothError; } } }
        public bool HasDiscovered { get { lock (_gate) { return _hasDiscovered; } } }

        public void Start(bool startedByAutostart)
        {
            // Stored before the thread starts so WorkerLoop sees the value.
            _startedByAutostart = startedByAutostart;
            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Name = "BatteryService";
            _worker.Start();
            // A watcher that fails to start is only logged. Devices are then picked up by the
            // periodic sweeps instead of change notifications.
            try { _watcher.Start(delegate { RequestDiscovery(); }); }
            catch (Exception ex) { Log.Warn("蓝牙设备监听启动失败：" + ex.Message); }
            // On autostart no wake is set, so the worker's settle wait runs its full time.
            if (!startedByAutostart) _wake.Set();
        }

        public void Stop()
        {
            // The flag is set before the wake so the worker's loop condition sees it as soon as
            // WaitOne returns.
            _stopping = true;
            _wake.Set();
            bool exited = true;
            try
            {
                if (_worker != null)
                {
                    // Returns false after 15 seconds if the worker is still inside a slow read.
                    exited = _workerExited.WaitOne(15000);
                    _worker = null;
                }
            }
            catch (Exception) { }
            // The watcher is disposed in both cases, so no more discovery requests arrive after
            // Stop.
            try { _watcher.Dispose(); } catch (Exception) { }
            // If the worker has not exited, _atk is left open so its handle is not closed while
            // the worker thread may still be reading through it.
            if (!exited)
            {
                Log.Warn("工作线程未在 15 秒内退出，跳过释放 HID 句柄，避免跨线程关闭");
                return;
            }
            try { _atk.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// A manual refresh queries every listed device, including offline and unsupported ones, on
        /// the worker's next pass.
        /// </summary>
        public void RequestRefreshAll() { _manualRefresh = true; _wake.Set(); }
        /// <summary>
        /// Also called by the Bluetooth watcher. The worker applies the 3-second throttle, so
        /// bursts of requests collapse into few discoveries.
        /// </summary>
        public void RequestDiscovery() { _discoveryRequested = true; _wake.Set(); }

        /// <summary>
        /// Opening the panel makes queryable devices due at once, at most once per 2 seconds. The
        /// wake is sent on every open call. Closing only clears the flag, so periodic queries go
        /// back to the idle and display checks in ShouldQueryNow.
        /// </summary>
        public void SetPanelOpen(bool open)
        {
            _panelOpen = open;
            if (open)
            {
                if ((DateTime.Now - _lastPanelRefresh).TotalSeconds >= 2)
                {
                    _lastPanelRefresh = DateTime.Now;
                    lock (_gate)
                    {
                        for (int i = 0; i < _devices.Count; i++)
                        {
                            DeviceState d = _devices[i];
                            // Unsupported, Offline and BluetoothOff entries keep their longer
                            // NextDue, so opening the panel does not start reads of devices that
                            // are known to be absent or unreadable.
                            if (d.Status != DeviceStatus.Unsupported && d.Status != DeviceStatus.Offline
                                && d.Status != DeviceStatus.BluetoothOff)
                                d.NextDue = DateTime.MinValue;
                        }
                    }
                    // Set after the NextDue reset, so the worker runs QueryDue even when it is
                    // paused for idle.
                    _queryPanelNow = true;
                }
                _wake.Set();
            }
        }

        /// <summary>
        /// After a resume, every old reading is treated as out of date. A MinValue timestamp makes
        /// RefreshStaleStatuses mark the device Stale, and Online or Charging entries are marked
        /// Stale here at once. All devices become due, and both a manual refresh and a rediscovery
        /// are queued. RaiseChanged runs on the caller's thread so the UI shows the stale state
        /// before the worker starts reading.
        /// </summary>
        public void OnPowerResume()
        {
            lock (_gate)
            {
                for (int i = 0; i < _devices.Count; i++)
                {
                    DeviceState d = _devices[i];
                    if (d.LastReading != null) d.LastReading.Timestamp = DateTime.MinValue;
                    if (d.Status == DeviceStatus.Online || d.Status == DeviceStatus.Charging)
                        d.Status = DeviceStatus.Stale;
                    d.NextDue = DateTime.MinValue;
                }
            }
            _manualRefresh = true;
            _discoveryRequested = true;
            _wake.Set();
            RaiseChanged();
        }

        public BatterySnapshot GetSnapshot()
        {
            BatterySnapshot snap = new BatterySnapshot();
            lock (_gate)
            {
                // RefreshStaleStatuses does not lock by itself; it must run here under _gate
                // because it writes Status on the live entries.
                RefreshStaleStatuses();
                snap.BluetoothRadioOn = _bluetoothRadioOn;
                snap.BluetoothRadioKnown = _bluetoothRadioKnown;
                snap.BluetoothError = _bluetoothError;
                // Devices are cloned so the caller can keep the snapshot while the worker keeps
                // changing the live objects.
                for (int i = 0; i < _devices.Count; i++)
                    snap.Devices.Add(_devices[i].Clone());
            }
            return snap;
        }

        /// <summary>
        /// Matches the id exactly and case-sensitively. Returns a clone, or null when no entry has
        /// that id.
        /// </summary>
        public DeviceState FindDevice(string id)
        {
            lock (_gate)
            {
                for (int i = 0; i < _devices.Count; i++)
                    if (string.Equals(_devices[i].Id, id, StringComparison.Ordinal))
                        return _devices[i].Clone();
            }
            return null;
        }

        // ---------- 工作线程 ----------
        private void WorkerLoop()
        {
            // The outer try catches failures outside the per-iteration handler, such as in the
            // settle wait, so the finally block always signals _workerExited.
            try
            {
                // After autostart the worker waits up to 18 seconds in 500 ms slices so that Stop
                // is still noticed. Any wake, such as a user refresh, a panel open or a watcher
                // discovery request, ends the wait early and turns into a manual refresh.
                if (_startedByAutostart)
                {
                    DateTime settle = DateTime.Now.AddSeconds(18);
                    while (!_stopping && DateTime.Now < settle)
                    {
                        if (_wake.WaitOne(500)) { _manualRefresh = true; break; }
                    }
                }

                // MinValue makes the first pass of the loop always run a discovery.
                DateTime nextSlowSweep = DateTime.MinValue;
                while (!_stopping)
                {
                    try
                    {
                        // The timeout makes the loop run at least every 5 seconds, so due devices
                        // get checked without any explicit wake.
                        _wake.WaitOne(5000);
                        // A sweep runs when it is requested or when the timer expires. A requested
                        // sweep is put off if the last discovery ended less than 3 seconds ago,
                        // unless the timer is also due. The request flag then stays set and is
                        // tried again on the next pass. For example, a request 1 second after a
                        // discovery waits about 5 seconds for the next timeout.
                        bool doSlow = _discoveryRequested || DateTime.Now >= nextSlowSweep;
                        if (doSlow)
                        {
                            if (!_discoveryRequested || (DateTime.Now - _lastDiscovery).TotalSeconds >= 3 || DateTime.Now >= nextSlowSweep)
                            {
                                _discoveryRequested = false;
                                Discover();
                                // The timer restarts from the end of this discovery, using the
                                // interval that the current RefreshMinutes gives.
                                nextSlowSweep = DateTime.Now.AddSeconds(DiscoveryIntervalSeconds());
                            }
                        }

                        // The branches are checked in order of priority and only one runs per
                        // pass. A manual refresh also clears both one-shot flags because
                        // QueryDue(true) already covers every device.
                        if (_manualRefresh)
                        {
                            _manualRefresh = false;
                            _queryConnectedNow = false;
                            _queryPanelNow = false;
                            QueryDue(true);
                        }
                        else if (_queryConnectedNow)
                        {
                            _queryConnectedNow = false;
                            QueryDue(false);
                        }
                        else if (_queryPanelNow)
                        {
                            _queryPanelNow = false;
                            QueryDue(false);
                        }
                        else if (_panelOpen || ShouldQueryNow())
                        {
                            QueryDue(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors seen during Stop are not logged. Otherwise the 1-second sleep
                        // keeps a failure that repeats every pass from spinning the loop.
                        if (!_stopping)
                        {
                            Log.Error("BatteryService 本轮查询异常，稍后继续：" + ex.Message);
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("BatteryService 工作线程异常：" + ex);
            }
            finally
            {
                // Dispose closes this event after Stop; if Stop timed out and the worker ends
                // later, Set throws ObjectDisposedException, which is ignored here.
                try { _workerExited.Set(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// The sweep interval is a quarter of the refresh period, clamped to 60 to 900 seconds. For
        /// example, RefreshMinutes 5 gives 75 s, 2 gives 30 which rises to 60, and 120 gives 1800
        /// which drops to 900.
        /// </summary>
        internal static int DiscoveryIntervalSeconds()
        {
            int sec = AppSettings.RefreshMinutes * 15;
            if (sec < 60) sec = 60;
            if (sec > 900) sec = 900;
            return sec;
        }

        private bool ShouldQueryNow()
        {
            // With PauseWhenIdle off, polling always runs. With it on, polling runs only while the
            // display is on and input came within the last 240 seconds.
            if (!AppSettings.Current.PauseWhenIdle) return true;
            if (!Native.IsDisplayOn()) return false;
            return Native.GetIdleSeconds() < 240;
        }

        // ---------- 设备发现 ----------
        private void Discover()
        {
            // All sources are probed outside _gate because enumeration can be slow. Each probe has
            // its own try, so a failing source leaves its result null and the others still report.
            HidDeviceInfo atkInfo = null;
            AtkMouseIdentity atkIdentity = null;
            UsbHeadsetInfo headset = null;
            BluetoothDiscoveryResult bluetoothResult = null;
            List<HidBatteryDevice> genericHid = null;
            List<HidppDevice> hidppList = null;
            List<VendorDevice> vendor = null;
            List<HidDeviceInfo> genericKeyboards = null;

            try
            {
                // The HID list is enumerated once and every HID source filters the same list. If
                // FindAll throws, the outer catch leaves every HID result null and only the
                // headset and Bluetooth results are used.
                List<HidDeviceInfo> all = HidEnumerator.FindAll();
                try { atkInfo = _atk.Find(all); }
                catch (Exception ex) { Log.Warn("ATK 接收器检测失败：" + ex.Message); }
                if (atkInfo != null)
                {
                    // When the device gives no identity, one saved in settings under its serial
                    // number is used instead.
                    atkIdentity = _atk.Identify(atkInfo);
                    if (atkIdentity == null) atkIdentity = AppSettings.FindKnownAtkIdentity(atkInfo.SerialNumber);
                }

                try { genericHid = _genericHid.Find(all); }
                catch (Exception ex) { Log.Warn("通用 HID 鼠标/键盘检测失败：" + ex.Message); }

                try { hidppList = _hidpp.Find(all); }
                catch (Exception ex) { Log.Warn("罗技 HID++ 检测失败：" + ex.Message); }

                try { vendor = _vendor.Find(all); }
                catch (Exception ex) { Log.Warn("厂商私有协议检测失败：" + ex.Message); }

                try { genericKeyboards = HidEnumerator.FindKeyboards(all); }
                catch (Exception ex) { Log.Warn("键盘检测失败：" + ex.Message); }
            }
            catch (Exception ex) { Log.Warn("HID 枚举失败：" + ex.Message); }

            try { headset = UsbHeadsetDetector.Find(); }
            catch (Exception ex) { Log.Warn("2.4G 耳机检测失败：" + ex.Message); }

            try { bluetoothResult = _bluetooth.Discover(); }
            catch (Exception ex)
            {
                Log.Warn("蓝牙设备检测失败：" + ex.Message);
                // A failed Bluetooth scan still produces a result carrying the message, so
                // BluetoothError shows it and the radio flags read as not known.
                bluetoothResult = new BluetoothDiscoveryResult();
                bluetoothResult.Error = ex.Message;
            }

            // found collects the new entries; oldMap indexes the previous list by id, so Reuse can
            // carry over history.
            List<DeviceState> found = new List<DeviceState>();
            Dictionary<string, DeviceState> oldMap = new Dictionary<string, DeviceState>();
            lock (_gate)
            {
                for (int i = 0; i < _devices.Count; i++) oldMap[_devices[i].Id] = _devices[i];
                // Published together under _gate so the properties and GetSnapshot see one
                // consistent set of radio fields.
                _bluetoothRadioKnown = bluetoothResult != null && bluetoothResult.RadioKnown;
                _bluetoothRadioOn = bluetoothResult != null && bluetoothResult.RadioOn;
                _bluetoothError = bluetoothResult == null ? "蓝牙状态未知" : bluetoothResult.Error;
                _atkInfo = atkInfo;
                // Null lists are replaced by empty ones, so QueryOne's lookups can iterate without
                // null checks.
                _genericHidDevices = genericHid == null ? new List<HidBatteryDevice>() : genericHid;
                _hidppDevices = hidppList == null ? new List<HidppDevice>() : hidppList;
                _vendorDevices = vendor == null ? new List<VendorDevice>() : vendor;
            }

            // Any old mouse entry whose id starts with the "atk:" prefix; it is used below to
            // carry state over when the receiver's id changes.
            DeviceState previousAtk = FindAtkDevice(oldMap);
            // Read before this discovery sets _hasDiscovered. Only the worker writes the field, so
            // no lock is needed for this read.
            bool isFirstDiscovery = !_hasDiscovered;
            bool migratedKnownAtk = false;

            if (atkInfo != null)
            {
                DeviceState d = new DeviceState();
                // With a known identity the id comes from BuildStableId; otherwise it falls back
                // to a prefix plus ShortId.
                d.Id = atkIdentity == null ? "atk:" + atkInfo.ShortId : atkIdentity.BuildStableId(atkInfo);
                d.Category = DeviceCategory.Mouse;
                d.Model = atkIdentity == null ? "ATK 鼠标" : atkIdentity.ModelName;
                d.DisplayName = d.Model;
                d.Transport = TransportKind.Atk24G;
                d.VendorId = atkInfo.VendorId;
                d.ProductId = atkInfo.ProductId;
                d.HardwareId = atkInfo.InstanceId;
                d.Connected = true;
                d.BatterySupported = true;
                d.Order = 0;
                d.SourceDescription = "厂商 HID";
                d.Status = DeviceStatus.Online;

                if (atkIdentity != null)
                {
                    // When the previous ATK entry had a different id, its saved settings are moved
                    // to the new id. Its old key is removed so it is not listed again as
                    // disconnected. With no id change, only the older saved form of the ATK device
                    // is migrated.
                    if (previousAtk != null && !string.Equals(previousAtk.Id, d.Id, StringComparison.Ordinal))
                    {
                        migratedKnownAtk = AppSettings.MigrateDeviceIdentity(previousAtk.Id, d.Id);
                        oldMap.Remove(previousAtk.Id);
                    }
                    else
                    {
                        migratedKnownAtk = AppSettings.MigrateLegacyAtkDevice(d.Id);
                    }
                    // The previous state is stored under the new id, so Reuse keeps its reading
                    // and counters across the id change.
                    if (previousAtk != null && !oldMap.ContainsKey(d.Id)) oldMap[d.Id] = previousAtk;
                }

                found.Add(Reuse(oldMap, d));
            }
            else
            {
                // No receiver was found, so whatever _atk holds is released; QueryOne then has no
                // _atkInfo to read from.
                _atk.Dispose();
            }

            if (genericHid != null)
            {
                for (int i = 0; i < genericHid.Count; i++)
                {
                    HidBatteryDevice hb = genericHid[i];
                    if (hb == null || hb.Info == null) continue;
                    // Devices that the _hidpp or _vendor sources also claim are skipped, so only
                    // the protocol-specific reader lists and queries them.
                    if (hidppList != null && MatchesHidppDevice(hidppList, hb.Info)) continue;
                    if (MatchesVendorDevice(vendor, hb.Info)) continue;
                    DeviceState d = new DeviceState();
                    d.Id = "hid:" + hb.Info.ShortId;
                    d.Category = hb.Category;
                    string typeName = hb.Category == DeviceCategory.Keyboard ? "USB 键盘" : "USB 鼠标";
                    d.Model = string.IsNullOrEmpty(hb.Info.ProductName) ? typeName : hb.Info.ProductName;
                    d.DisplayName = d.Model;
                    d.Transport = TransportKind.Usb;
                    d.VendorId = hb.Info.VendorId;
                    d.ProductId = hb.Info.ProductId;
                    d.HardwareId = hb.Info.InstanceId;
                    d.Connected = true;
                    d.BatterySupported = true;
                    // Order is the first sort key: mice 0, keyboards 1, anything else 2.
                    d.Order = hb.Category == DeviceCategory.Keyboard ? 1 : 0;
                    d.SourceDescription = "通用 HID";
                    d.Status = DeviceStatus.Online;
                    found.Add(Reuse(oldMap, d));
                }
            }

            if (hidppList != null)
            {
                for (int i = 0; i < hidppList.Count; i++)
                {
                    HidppDevice hp = hidppList[i];
                    if (hp == null || hp.Info == null) continue;
                    DeviceState d = new DeviceState();
                    d.Id = "hidpp:" + hp.StableId;
                    d.Category = hp.Category;
                    d.Model = string.IsNullOrEmpty(hp.Name) ? "罗技无线设备" : hp.Name;
                    d.DisplayName = d.Model;
                    d.Transport = TransportKind.Usb;
                    d.VendorId = hp.Info.VendorId;
                    d.ProductId = hp.Info.ProductId;
                    d.HardwareId = hp.Info.InstanceId;
                    d.Connected = true;
                    d.BatterySupported = true;
                    d.Order = hp.Category == DeviceCategory.Mouse ? 0 : (hp.Category == DeviceCategory.Keyboard ? 1 : 2);
                    d.SourceDescription = "罗技 HID++";
                    d.Status = DeviceStatus.Online;
                    found.Add(Reuse(oldMap, d));
                }
            }

            if (vendor != null)
            {
                for (int i = 0; i < vendor.Count; i++)
                {
                    VendorDevice vd = vendor[i];
                    if (vd == null || vd.Info == null) continue;
                    DeviceState d = new DeviceState();
                    d.Id = "vendor:" + vd.StableId;
                    d.Category = vd.Category;
                    d.Model = string.IsNullOrEmpty(vd.Name) ? "无线设备" : vd.Name;
                    d.DisplayName = d.Model;
                    d.Transport = TransportKind.Usb;
                    d.VendorId = vd.Info.VendorId;
                    d.ProductId = vd.Info.ProductId;
                    d.HardwareId = vd.Info.InstanceId;
                    d.Connected = true;
                    d.BatterySupported = true;
                    d.Order = vd.Category == DeviceCategory.Mouse ? 0 : (vd.Category == DeviceCategory.Keyboard ? 1 : 2);
                    // The label of the vendor protocol becomes the source text shown to the user.
                    d.SourceDescription = vd.Protocol.Label;
                    d.Status = DeviceStatus.Online;
                    found.Add(Reuse(oldMap, d));
                }
            }

            if (genericKeyboards != null)
            {
                // Avoid listing a keyboard twice when it already enumerated as a battery-capable HID device.
                HashSet<string> knownKeyboards = new HashSet<string>();
                if (genericHid != null)
                {
                    for (int i = 0; i < genericHid.Count; i++)
                        if (genericHid[i] != null && genericHid[i].Info != null && genericHid[i].Category == DeviceCategory.Keyboard)
                            knownKeyboards.Add(genericHid[i].Info.VendorId + ":" + genericHid[i].Info.ProductId);
                }
                if (vendor != null)
                {
                    for (int i = 0; i < vendor.Count; i++)
                        if (vendor[i] != null && vendor[i].Info != null)
                            knownKeyboards.Add(vendor[i].Info.VendorId + ":" + vendor[i].Info.ProductId);
                }
                for (int i = 0; i < genericKeyboards.Count; i++)
                {
                    HidDeviceInfo kb = genericKeyboards[i];
                    if (kb == null) continue;
                    // A keyboard is also skipped when the _hidpp matching rule claims it.
                    if (knownKeyboards.Contains(kb.VendorId + ":" + kb.ProductId) || MatchesHidppDevice(hidppList, kb)) continue;
                    DeviceState d = new DeviceState();
                    d.Id = "kbd:" + kb.ShortId;
                    d.Category = DeviceCategory.Keyboard;
                    d.Model = string.IsNullOrEmpty(kb.ProductName) ? "USB 键盘" : kb.ProductName;
                    d.DisplayName = d.Model;
                    d.Transport = TransportKind.Usb;
                    d.VendorId = kb.VendorId;
                    d.ProductId = kb.ProductId;
                    d.HardwareId = kb.InstanceId;
                    d.Connected = true;
                    d.BatterySupported = false;
                    d.Order = 1;
                    d.SourceDescription = "键盘检测";
                    d.Status = DeviceStatus.Unsupported;
                    d.UnsupportedReason = "未检测到标准 HID 电量接口（可能是有线键盘或厂商私有协议）";
                    // Reuse may copy an older status such as Online, so the unsupported fields are
                    // written again after it.
                    DeviceState ds = Reuse(oldMap, d);
                    ds.BatterySupported = false;
                    ds.Status = DeviceStatus.Unsupported;
                    ds.UnsupportedReason = d.UnsupportedReason;
                    found.Add(ds);
                }
            }

            bool bluetoothHeadsetConnected = false;
            if (bluetoothResult != null)
            {
                for (int i = 0; i < bluetoothResult.Devices.Count; i++)
                {
                    BluetoothDeviceInfo info = bluetoothResult.Devices[i];
                    DeviceState d = new DeviceState();
                    d.Id = info.StableId;
                    d.Category = info.Category;
                    d.Model = info.Name;
                    d.DisplayName = info.Name;
                    d.Transport = info.Transport;
                    d.BluetoothAddress = info.Address;
                    d.BluetoothDeviceId = info.DeviceId;
                    d.AddressHash = info.AddressHash;
                    d.Connected = info.Connected;
                    // Only Bluetooth LE devices are read; classic devices are listed as
                    // Unsupported.
                    d.BatterySupported = info.Transport == TransportKind.BluetoothLe;
                    d.Order = info.Category == DeviceCategory.Mouse ? 0 : (info.Category == DeviceCategory.Keyboard ? 1 : 2);
                    d.SourceDescription = info.Transport == TransportKind.BluetoothLe ? "蓝牙 GATT" : "经典蓝牙";
                    d.Status = info.Transport == TransportKind.BluetoothLe ? DeviceStatus.Online : DeviceStatus.Unsupported;
                    if (info.Category == DeviceCategory.Headset && info.Transport == TransportKind.BluetoothClassic)
                        d.UnsupportedReason = "经典蓝牙 HFP 通道由 Windows 音频独占，应用无法在播放/通话时并行读取；请改用蓝牙 LE 或厂商驱动";

                    DeviceState ds = Reuse(oldMap, d);
                    // A paired device that is not connected shows BluetoothOff only when the radio
                    // is known to be off; otherwise it shows Offline. Its next check comes 5
                    // minutes later.
                    if (!ds.Connected)
                    {
                        ds.Status = bluetoothResult.RadioKnown && !bluetoothResult.RadioOn ? DeviceStatus.BluetoothOff : DeviceStatus.Offline;
                        ds.StatusDetail = ds.Status == DeviceStatus.BluetoothOff ? "蓝牙已关闭" : "设备未连接";
                        ds.NextDue = DateTime.Now.AddMinutes(5);
                    }
                    found.Add(ds);
                    // A connected Bluetooth headset stops the USB receiver headset from being
                    // listed below, so the same headset is not shown twice.
                    if (info.Category == DeviceCategory.Headset && ds.Connected) bluetoothHeadsetConnected = true;
                }
            }

            if (!bluetoothHeadsetConnected && headset != null)
            {
                DeviceState d = new DeviceState();
                d.Id = "usb:3654:1332"; // keep stable regardless of instance id
                d.Category = DeviceCategory.Headset;
                d.Model = string.IsNullOrEmpty(headset.Name) ? "USB 无线耳机" : headset.Name;
                d.DisplayName = d.Model;
                d.Transport = TransportKind.Usb24G;
                d.VendorId = headset.VendorId;
                d.ProductId = headset.ProductId;
                d.HardwareId = headset.InstanceId;
                d.Connected = headset.Connected;
                d.BatterySupported = false;
                d.Order = 2;
                d.SourceDescription = "2.4G 接收器";
                d.Status = DeviceStatus.Unsupported;
                d.UnsupportedReason = "此连接方式（2.4G 接收器）不提供电量，请改用蓝牙连接";
                found.Add(Reuse(oldMap, d));
            }

            // Disconnected previously-known devices, except headsets while another headset is listed.
            bool hasHeadset = false;
            for (int i = 0; i < found.Count; i++)
                if (found[i].Category == DeviceCategory.Headset) { hasHeadset = true; break; }

            // Devices from the previous list that were not found this time are kept as
            // disconnected entries, except headsets while another headset is listed. They are
            // looked up by key, so an ATK entry carried over to its new id counts as found.
            // The entries are still in _devices, so they change under the lock that GetSnapshot takes.
            lock (_gate)
            {
                // The carried-over entries are the previous DeviceState objects themselves. They
                // are changed here and added to found as they are.
                foreach (KeyValuePair<string, DeviceState> kv in oldMap)
                {
                    DeviceState d = kv.Value;
                    bool stillPresent = false;
                    for (int i = 0; i < found.Count; i++)
                        if (string.Equals(found[i].Id, kv.Key, StringComparison.Ordinal)) { stillPresent = true; break; }
                    if (stillPresent) continue;

                    if (d.Category == DeviceCategory.Headset && hasHeadset)
                        continue;

                    // Bluetooth entries show BluetoothOff when the radio is known to be off; every
                    // other entry shows Offline.
                    d.Connected = false;
                    d.Status = d.Transport == TransportKind.BluetoothLe || d.Transport == TransportKind.BluetoothClassic
                        ? (bluetoothResult != null && bluetoothResult.RadioKnown && !bluetoothResult.RadioOn ? DeviceStatus.BluetoothOff : DeviceStatus.Offline)
                        : DeviceStatus.Offline;
                    d.StatusDetail = d.Status == DeviceStatus.BluetoothOff ? "蓝牙已关闭" : "设备未连接";

                    // A value last seen 24 hours ago or more is replaced with an empty reading,
                    // and the message is stored as LastError. For example, an entry last seen 25
                    // hours ago with 40% loses the 40%; one seen 23 hours ago keeps it.
                    if (d.LastSeen != DateTime.MinValue && (DateTime.Now - d.LastSeen).TotalHours >= 24 && d.HasValue)
                    {
                        d.LastReading = new BatteryReading();
                        d.StatusDetail = "最后读数已超过 24 小时，已清除";
                        d.LastError = d.StatusDetail;
                    }
                    d.NextDue = DateTime.Now.AddMinutes(5);
                    found.Add(d);
                }
            }

            // Decide whether any connected device has monitoring state that must reset immediately.
            bool queryConnectedNow = false;
            // The scan stops at the first connected, battery-capable device that is new, was
            // disconnected or Offline or BluetoothOff, or changed transport. Reuse already made
            // such devices due now, so one query pass reads them promptly.
            for (int i = 0; i < found.Count; i++)
            {
                DeviceState f = found[i];
                DeviceState old;
                oldMap.TryGetValue(f.Id, out old);
                bool transportChanged = old != null && old.Transport != f.Transport;
                if (f.Connected && f.BatterySupported && (old == null || !old.Connected || transportChanged
                        || old.Status == DeviceStatus.Offline || old.Status == DeviceStatus.BluetoothOff))
                {
                    queryConnectedNow = true;
                    break;
                }
            }
            if (queryConnectedNow) _queryConnectedNow = true;

            lock (_gate)
            {
                // The list is swapped under _gate, so a snapshot sees either the whole old list or
                // the whole new one.
                _devices.Clear();
                _devices.AddRange(found);
                for (int i = 0; i < _devices.Count; i++)
                {
                    // Saved user preferences are applied and every device is remembered. Entries
                    // without a schedule become due now.
                    AppSettings.ApplyDevicePreferences(_devices[i]);
                    AppSettings.RememberDevice(_devices[i]);
                    if (_devices[i].NextDue == DateTime.MinValue) _devices[i].NextDue = DateTime.Now;
                }
                // Commit prioritized ordering while preserving every device in the list; it runs
                // after the preferences, so the user's order and name count.
                _devices.Sort(delegate(DeviceState a, DeviceState b)
                {
                    // Ties in Order are sorted by display name, ignoring case, under the current
                    // culture.
                    int c = a.Order.CompareTo(b.Order);
                    if (c != 0) return c;
                    return string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase);
                });
            }
            // The known-device list is written at once after the first discovery or an ATK id
            // migration; otherwise it is saved only when something changed.
            if (isFirstDiscovery || migratedKnownAtk) AppSettings.FlushKnownDevices();
            else AppSettings.SaveKnownDevicesIfDirty();

            // Set when the discovery finishes, so the worker's 3-second throttle counts from the
            // end of a sweep.
            _lastDiscovery = DateTime.Now;
            lock (_gate) _hasDiscovered = true;

            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "设备发现：ATK={0}，罗技={1}，厂商={5}，USB 耳机={2}，蓝牙耳机={3}，蓝牙={4}",
                atkInfo != null,
                hidppList == null ? 0 : hidppList.Count,
                headset != null,
                bluetoothHeadsetConnected,
                bluetoothResult == null ? "未知" : (bluetoothResult.RadioOn ? "开" : "关"),
                vendor == null ? 0 : vendor.Count));

            // Raised after _gate is released, so handlers can call GetSnapshot.
            RaiseChanged();
        }

        /// <summary>
        /// Matches on equal vendor and product ids. If both sides have a product name, the names
        /// must also be equal, ignoring case. A missing name on either side counts as a match.
        /// </summary>
        private static bool MatchesVendorDevice(List<VendorDevice> vendors, HidDeviceInfo info)
        {
            if (vendors == null || info == null) return false;
            for (int i = 0; i < vendors.Count; i++)
            {
                VendorDevice v = vendors[i];
                if (v == null || v.Info == null) continue;
                if (v.Info.VendorId == info.VendorId && v.Info.ProductId == info.ProductId)
                {
                    if (string.IsNullOrEmpty(v.Info.ProductName) || string.IsNullOrEmpty(info.ProductName)) return true;
                    if (string.Equals(v.Info.ProductName, info.ProductName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same rule as MatchesVendorDevice, applied to the _hidpp list.
        /// </summary>
        private static bool MatchesHidppDevice(List<HidppDevice> hidpp, HidDeviceInfo info)
        {
            if (hidpp == null || info == null) return false;
            for (int i = 0; i < hidpp.Count; i++)
            {
                HidppDevice h = hidpp[i];
                if (h == null || h.Info == null) continue;
                if (h.Info.VendorId == info.VendorId && h.Info.ProductId == info.ProductId)
                {
                    if (string.IsNullOrEmpty(h.Info.ProductName) || string.IsNullOrEmpty(info.ProductName)) return true;
                    if (string.Equals(h.Info.ProductName, info.ProductName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first entry met in dictionary order that is a mouse with the "atk:" key
        /// prefix, or null.
        /// </summary>
        private static DeviceState FindAtkDevice(Dictionary<string, DeviceState> oldMap)
        {
            foreach (KeyValuePair<string, DeviceState> kv in oldMap)
                if (kv.Value != null && kv.Value.Category == DeviceCategory.Mouse
                    && kv.Key.StartsWith("atk:", StringComparison.Ordinal))
                    return kv.Value;
            return null;
        }

        /// <summary>
        /// A new id gets an empty reading and is due now. A known id inherits history, counters,
        /// schedule and warning state; a transport change resets the reading, warned levels and
        /// pending jump and makes it due now. The status rules below run in order and later ones
        /// win. For example, a classic Bluetooth device that was Offline is first set to
        /// Unsupported, and stays Unsupported because it does not support battery reads.
        /// </summary>
        private static DeviceState Reuse(Dictionary<string, DeviceState> oldMap, DeviceState candidate)
        {
            DeviceState old;
            if (!oldMap.TryGetValue(candidate.Id, out old))
            {
                candidate.LastReading = new BatteryReading();
                candidate.NextDue = DateTime.Now;
                return candidate;
            }

            bool transportChanged = old.Transport != candidate.Transport;
            candidate.LastReading = transportChanged ? new BatteryReading() : old.LastReading;
            candidate.LastSeen = old.LastSeen;
            candidate.LastAttempt = old.LastAttempt;
            candidate.NextDue = transportChanged ? DateTime.Now : old.NextDue;
            // Without a transport change, the old status is kept as a starting point; the rules
            // below may overwrite it.
            candidate.Status = transportChanged ? candidate.Status : old.Status;
            candidate.StatusDetail = old.StatusDetail;
            candidate.LastError = old.LastError;
            candidate.UnsupportedReason = candidate.UnsupportedReason ?? old.UnsupportedReason;
            candidate.QueryCount = old.QueryCount;
            candidate.SuccessCount = old.SuccessCount;
            candidate.FailCount = old.FailCount;
            candidate.WarnedLevels = transportChanged ? new HashSet<int>() : old.WarnedLevels;
            candidate.LastWarnPercent = old.LastWarnPercent;
            candidate.LastWarnTime = old.LastWarnTime;
            candidate.CurrentIntervalSeconds = old.CurrentIntervalSeconds;
            candidate.PendingPercent = transportChanged ? -1 : old.PendingPercent;
            candidate.ConfirmCount = transportChanged ? 0 : old.ConfirmCount;

            if (transportChanged)
                candidate.Status = candidate.Category == DeviceCategory.Headset && candidate.Transport == TransportKind.Usb24G
                    ? DeviceStatus.Unsupported : DeviceStatus.Online;
            else if (candidate.Transport == TransportKind.BluetoothClassic)
                candidate.Status = DeviceStatus.Unsupported;
            else if (candidate.Transport == TransportKind.Usb24G)
                candidate.Status = DeviceStatus.Unsupported;

            // A device that comes back from Offline or BluetoothOff is due now, with its old
            // status detail cleared.
            if (old.Status == DeviceStatus.Offline || old.Status == DeviceStatus.BluetoothOff)
            {
                candidate.Status = candidate.BatterySupported ? DeviceStatus.Online : DeviceStatus.Unsupported;
                candidate.NextDue = DateTime.Now;
                candidate.StatusDetail = null;
            }
            // A device that was Unsupported but is now offered by a battery source is tried again
            // if it had been disconnected or moved to another transport.
            if (old.Status == DeviceStatus.Unsupported && candidate.BatterySupported
                && (!old.Connected || old.Transport != candidate.Transport))
            {
                candidate.Status = DeviceStatus.Online;
                candidate.NextDue = DateTime.Now;
            }
            return candidate;
        }
        // ---------- 轮换查询 ----------
        private void QueryDue(bool manual)
        {
            // Due devices are chosen under _gate, and the reads run outside it so slow hardware
            // does not block GetSnapshot. Offline and BluetoothOff entries are skipped unless the
            // refresh is manual; the only exception is a due Offline entry that is still connected
            // and battery-capable. Unsupported entries run only when they are manual or are
            // battery-capable and due. Every other status runs when it is due.
            List<DeviceState> due = new List<DeviceState>();
            lock (_gate)
            {
                DateTime now = DateTime.Now;
                for (int i = 0; i < _devices.Count; i++)
                {
                    DeviceState d = _devices[i];
                    if (d.Status == DeviceStatus.Offline || d.Status == DeviceStatus.BluetoothOff)
                    {
                        if (manual) due.Add(d);
                        else if (d.Status == DeviceStatus.Offline && d.Connected && d.BatterySupported && d.NextDue <= now)
                            due.Add(d);
                        continue;
                    }
                    if (d.Status == DeviceStatus.Unsupported)
                    {
                        if (manual) due.Add(d);
                        else if (d.BatterySupported && d.NextDue <= now) due.Add(d);
                        continue;
                    }
                    if (manual || d.NextDue <= now)
                        due.Add(d);
                }
            }
            for (int i = 0; i < due.Count; i++)
            {
                // Stop is checked between devices, so shutdown waits for at most one read to
                // finish.
                if (_stopping) break;
                QueryOne(due[i]);
            }
        }

        /// <summary>
        /// Decides how QueryOne reacts to a failed read: stop reading, mark case-only, or back off
        /// and retry.
        /// </summary>
        internal enum FailureKind { CapabilityMissing, CaseOnly, Disconnected, NoResponse, Transient }

        /// <summary>
        /// A device that was not found counts as Disconnected and an empty message as Transient.
        /// The substring checks run in a fixed order: case-only, then missing capability, then no
        /// response. A message holding words from two groups gets the earlier one. Any other
        /// message is Transient.
        /// </summary>
        internal static FailureKind ClassifyFailure(string error, bool deviceFound)
        {
            if (!deviceFound) return FailureKind.Disconnected;
            if (string.IsNullOrEmpty(error)) return FailureKind.Transient;
            if (error.IndexOf("只读到充电盒", StringComparison.Ordinal) >= 0) return FailureKind.CaseOnly;
            if (error.IndexOf("未暴露", StringComparison.Ordinal) >= 0
                || error.IndexOf("未检测到", StringComparison.Ordinal) >= 0
                || error.IndexOf("HFP", StringComparison.Ordinal) >= 0
                || error.IndexOf("不提供", StringComparison.Ordinal) >= 0)
                return FailureKind.CapabilityMissing;
            if (error.IndexOf("没有响应", StringComparison.Ordinal) >= 0
                || error.IndexOf("休眠", StringComparison.Ordinal) >= 0
                || error.IndexOf("超时", StringComparison.Ordinal) >= 0)
                return FailureKind.NoResponse;
            return FailureKind.Transient;
        }

        internal enum PercentUpdateDecision { Accept, AwaitConfirmation }

        /// <summary>
        /// Without a previous value any reading is accepted. A change under the threshold is
        /// accepted and clears the pending state. For example, from 80, a report of 50 is a jump of
        /// 30; with no pending value it waits with pending 50 and count 1. A second 50 is then
        /// accepted. A 52 instead restarts the wait with pending 52 and count 1.
        /// </summary>
        internal static PercentUpdateDecision EvaluatePercentUpdate(
            bool hasPrevious, int previousPercent,
            int pendingPercent, int pendingCount,
            int reportedPercent,
            out int nextPendingPercent, out int nextPendingCount)
        {
            nextPendingPercent = -1;
            nextPendingCount = 0;
            if (!hasPrevious) return PercentUpdateDecision.Accept;

            int delta = reportedPercent - previousPercent;
            if (delta < 0) delta = -delta;
            if (delta < PercentJumpThreshold) return PercentUpdateDecision.Accept;

            // Confirmed by two reads of the same large jump.
            if (pendingPercent == reportedPercent && pendingCount >= 1)
                return PercentUpdateDecision.Accept;

            nextPendingPercent = reportedPercent;
            nextPendingCount = pendingPercent == reportedPercent ? pendingCount + 1 : 1;
            return PercentUpdateDecision.AwaitConfirmation;
        }

        /// <summary>
        /// The reader is chosen by battery support first, then transport, then id prefix, then USB
        /// transport. Each reader gets its own timeout in milliseconds. A device missing from the
        /// latest discovery lists gets an Unknown reading instead of a read.
        /// </summary>
        private void QueryOne(DeviceState device)
        {
            BatteryReading reading;
            try
            {
                if (!device.BatterySupported)
                {
                    reading = BatteryReading.Unknown(device.UnsupportedReason, BatterySourceKind.Unknown);
                    reading.DeviceFound = device.Connected;
                }
                else if (device.Transport == TransportKind.Atk24G)
                {
                    HidDeviceInfo info;
                    lock (_gate) info = _atkInfo;
                    reading = _atk.Read(info, 800);
                }
                else if (device.Transport == TransportKind.BluetoothLe || device.Transport == TransportKind.BluetoothClassic)
                {
                    reading = _bluetooth.Read(device, 9000);
                }
                else if (device.Id != null && device.Id.StartsWith("vendor:", StringComparison.Ordinal))
                {
                    VendorDevice vd = null;
                    lock (_gate)
                    {
                        for (int i = 0; i < _vendorDevices.Count; i++)
                        {
                            VendorDevice v = _vendorDevices[i];
                            if (v != null && string.Equals("vendor:" + v.StableId, device.Id, StringComparison.Ordinal))
                            { vd = v; break; }
                        }
                    }
                    reading = vd == null ? BatteryReading.Unknown("设备已移除", BatterySourceKind.Vendor) : _vendor.Read(vd, 700);
                }
                else if (device.Id != null && device.Id.StartsWith("hidpp:", StringComparison.Ordinal))
                {
                    HidppDevice hp = null;
                    lock (_gate)
                    {
                        for (int i = 0; i < _hidppDevices.Count; i++)
                        {
                            HidppDevice x = _hidppDevices[i];
                            if (x != null && string.Equals("hidpp:" + x.StableId, device.Id, StringComparison.Ordinal))
                            { hp = x; break; }
                        }
                    }
                    if (hp == null)
                    {
                        reading = BatteryReading.Unknown("罗技设备已移除", BatterySourceKind.Vendor);
                    }
                    else
                    {
                        reading = _hidpp.Read(hp, 600);
                    }
                }
                else if (device.Transport == TransportKind.Usb)
                {
                    HidBatteryDevice hb = null;
                    lock (_gate)
                    {
                        for (int i = 0; i < _genericHidDevices.Count; i++)
                        {
                            HidBatteryDevice x = _genericHidDevices[i];
                            if (x != null && x.Info != null && string.Equals("hid:" + x.Info.ShortId, device.Id, StringComparison.Ordinal))
                            { hb = x; break; }
                        }
                    }
                    if (hb == null)
                    {
                        reading = BatteryReading.Unknown("HID 设备已移除", BatterySourceKind.GenericHid);
                    }
                    else
                    {
                        reading = _genericHid.Read(hb, 800);
                    }
                }
                else
                {
                    reading = BatteryReading.Unknown(device.UnsupportedReason, BatterySourceKind.Unknown);
                    reading.DeviceFound = device.Connected;
                }
            }
            catch (Exception ex)
            {
                Log.Error("读取 " + device.DisplayName + " 失败：" + ex);
                reading = BatteryReading.Unknown("读取异常：" + ex.Message, BatterySourceKind.Unknown);
                // A thrown read counts as found, so ClassifyFailure does not treat it as a
                // disconnect.
                reading.DeviceFound = true;
            }

            DateTime now = DateTime.Now;
            bool shouldUpdate = false;
            bool statusChanged = false;
            // Captured before the update so a change in status text can be logged once.
            string oldStatus = device.StatusText;

            lock (_gate)
            {
                device.LastAttempt = now;
                device.QueryCount++;
                if (reading.HasPercent)
                {
                    device.SuccessCount++;
                    // The jump is measured against the value currently shown.
                    int oldPercent = device.PercentOrZero;
                    bool hadValue = device.HasValue;
                    bool wasPending = device.PendingPercent >= 0;

                    int nextPendingPercent; int nextPendingCount;
                    PercentUpdateDecision decision = EvaluatePercentUpdate(
                        hadValue, oldPercent, device.PendingPercent, device.ConfirmCount,
                        reading.Percent.Value, out nextPendingPercent, out nextPendingCount);

                    bool awaiting = decision == PercentUpdateDecision.AwaitConfirmation;
                    shouldUpdate = !awaiting;

                    if (awaiting)
                    {
                        device.PendingPercent = nextPendingPercent;
                        device.ConfirmCount = nextPendingCount;
                    }
                    else
                    {
                        device.PendingPercent = -1;
                        device.ConfirmCount = 0;
                    }

                    // While a jump is awaiting confirmation, the old reading stays shown, and
                    // StatusDetail shows the progress of the check.
                    if (!awaiting)
                    {
                        device.LastReading = reading;
                        // A reading from the vendor source on a Bluetooth LE device changes the
                        // source text to a vendor BLE label.
                        if (reading.Source == BatterySourceKind.Vendor && device.Transport == TransportKind.BluetoothLe) device.SourceDescription = "Airoha 厂商 BLE";
                    }
                    else
                    {
                        device.StatusDetail = string.Format(CultureInfo.InvariantCulture,
                            "电量从 {0}% 跳到 {1}%，等待再次确认（{2}/2）",
                            oldPercent, reading.Percent.Value, Math.Min(nextPendingCount, 2));
                        Log.Debug("电量大跳变待确认：" + device.DisplayName + " " + oldPercent + "% -> " + reading.Percent.Value + "%");
                    }
                    device.LastSeen = now;
                    device.LastError = null;
                    device.BatterySupported = true;
                    device.UnsupportedReason = null;
                    // Status follows the reported charging flag even while a jump awaits
                    // confirmation.
                    device.Status = reading.Charging.HasValue && reading.Charging.Value ? DeviceStatus.Charging : DeviceStatus.Online;
                    if (!awaiting) device.StatusDetail = null;
                    device.FailCount = 0;
                    // With RefreshMinutes 10 this is 600 seconds. While a jump awaits confirmation
                    // the wait is cut to 120 seconds.
                    int intervalSeconds = ComputeInterval(device, AppSettings.RefreshMinutes);
                    device.CurrentIntervalSeconds = awaiting ? Math.Min(intervalSeconds, PendingConfirmRetrySeconds) : intervalSeconds;
                    device.NextDue = now.AddSeconds(device.CurrentIntervalSeconds);
                    if (!awaiting && wasPending) Log.Info("电量大跳变已确认：" + device.DisplayName + " " + device.PercentOrZero + "%");
                }
                else
                {
                    device.FailCount++;
                    device.LastError = reading.Error;
                    FailureKind kind = ClassifyFailure(reading.Error, reading.DeviceFound);
                    // A missing capability marks the device as not battery-capable. QueryDue then
                    // reads it only on a manual refresh, until a later discovery lists it as
                    // supported again.
                    if (kind == FailureKind.CapabilityMissing)
                    {
                        device.Status = DeviceStatus.Unsupported;
                        device.BatterySupported = false;
                        device.UnsupportedReason = reading.Error;
                        device.NextDue = now.AddMinutes(30);
                    }
                    else if (kind == FailureKind.CaseOnly)
                    {
                        device.Status = DeviceStatus.Unsupported;
                        device.UnsupportedReason = reading.Error;
                        device.StatusDetail = reading.Error;
                        device.NextDue = now.AddMinutes(30);
                    }
                    else
                    {
                        // A device that already showed a value stays Online/Charging through its
                        // first two failures; from the third failure
                        // (TransientFailuresBeforeSleeping) it shows as Sleeping.
                        bool canKeepConnected = device.FailCount < TransientFailuresBeforeSleeping
                            && device.Connected && device.HasValue
                            && (device.Status == DeviceStatus.Online || device.Status == DeviceStatus.Charging);
                        if (!canKeepConnected) device.Status = DeviceStatus.Sleeping;

                        device.StatusDetail = string.IsNullOrEmpty(reading.Error)
                            ? (kind == FailureKind.NoResponse ? "设备没有响应，稍后自动重试" : "读取失败，稍后自动重试")
                            : reading.Error;
                        // Failures back off with FailCount: 1 gives 30 s, 2 gives 60 s, 3 gives
                        // 120 s and so on, up to 300 s.
                        device.CurrentIntervalSeconds = ComputeRetrySeconds(device.FailCount);
                        device.NextDue = now.AddSeconds(device.CurrentIntervalSeconds);
                    }
                }

                statusChanged = !string.Equals(oldStatus, device.StatusText, StringComparison.Ordinal);
            }

            // Only a change in status text is logged, which keeps repeated identical results out
            // of the log.
            if (statusChanged)
                Log.Info(string.Format(CultureInfo.InvariantCulture, "{0} 状态：{1} {2}",
                    device.DisplayName, device.StatusText, device.HasValue ? device.PercentOrZero + "%" : "—"));

            if (reading.HasPercent)
            {
                // History and low-battery checks run only for accepted readings; a jump that is
                // still unconfirmed is not recorded.
                if (shouldUpdate)
                {
                    BatteryHistory.Record(device, now);
                    MaybeWarnLowBattery(device);
                }
            }

            RaiseChanged();
        }

        /// <summary>
        /// A device with a value is polled at the refresh period. A device without one, or a null
        /// device that counts as zero failures, uses the failure backoff.
        /// </summary>
        internal static int ComputeInterval(DeviceState device, int baseMinutes)
        {
            if (device == null || !device.HasValue)
                return ComputeFailureInterval(device == null ? 0 : device.FailCount, baseMinutes);
            return ClampBaseSeconds(baseMinutes);
        }

        // 持续失败后的退避：30s, 60s, 120s, 240s, 300s
        internal static int ComputeRetrySeconds(int failCount)
        {
            // failCount 0 or 1 gives shift 0 and 30 s; failCount 4 gives 240 s; failCount 5 or
            // more gives 480, which is cut to 300.
            int shift = Math.Min(4, Math.Max(0, failCount - 1));
            int sec = 30 * (1 << shift);
            if (sec > 300) sec = 300;
            return sec;
        }

        // 软件 HID 读取失败（鼠标休眠常见）：退避不超过 15 分钟，且不超过正常刷新周期
        internal static int ComputeFailureInterval(int failCount, int baseMinutes)
        {
            int baseSeconds = ClampBaseSeconds(baseMinutes);
            // For example, with a 5-minute base (300 s), failCount 3 gives 480 s, which is cut to
            // 300 s.
            int shift = Math.Min(4, Math.Max(0, failCount));
            int sec = 60 * (1 << shift); // 60, 120, 240, 480, 960
            if (sec > 900) sec = 900;    // 15 分钟硬上限
            if (sec > baseSeconds) sec = baseSeconds;
            return sec;
        }

        /// <summary>
        /// The period is clamped to 1 to 1440 minutes, so the result ranges from 60 to 86400
        /// seconds; 0 gives 60.
        /// </summary>
        private static int ClampBaseSeconds(int baseMinutes)
        {
            if (baseMinutes < 1) baseMinutes = 1;
            if (baseMinutes > 1440) baseMinutes = 1440;
            return baseMinutes * 60;
        }

        /// <summary>
        /// Warning state changes under _gate, but settings are saved and the event is raised after
        /// the lock is released. The handler gets a clone and a copy of the warned levels, so later
        /// changes do not reach them.
        /// </summary>
        private void MaybeWarnLowBattery(DeviceState device)
        {
            if (!AppSettings.Current.LowBatteryWarning) return;

            bool hadWarnState = false;
            bool shouldNotify = false;
            bool shouldClear = false;
            int percent = 0;
            int triggeredLevel = -1;
            HashSet<int> warnedLevels = null;
            DeviceState snapshot = null;

            lock (_gate)
            {
                // Only a device with a value and a live status is considered; Unsupported,
                // Offline, BluetoothOff, Sleeping, Stale and Error are skipped.
                if (device.HasValue
                    && device.Status != DeviceStatus.Unsupported && device.Status != DeviceStatus.Offline
                    && device.Status != DeviceStatus.BluetoothOff && device.Status != DeviceStatus.Sleeping
                    && device.Status != DeviceStatus.Stale && device.Status != DeviceStatus.Error)
                {
                    percent = device.PercentOrZero;
                    bool charging = device.LastReading.Charging.HasValue && device.LastReading.Charging.Value;

                    // 充电中或已回升到警告线 +5% 之上：复位警告状态
                    shouldClear = charging || (device.LastWarnPercent >= 0 && percent >= device.LastWarnPercent + 5);
                    // For example, after a warning at 15%, a reading of 20% or more clears the
                    // warned levels. LastWarnPercent -1 means no warning is active, so only
                    // charging can clear.
                    if (shouldClear)
                    {
                        hadWarnState = device.WarnedLevels.Count > 0;
                        if (hadWarnState) device.WarnedLevels.Clear();
                        device.LastWarnPercent = -1;
                    }
                    else
                    {
                        List<int> levels = AppSettings.Current.WarnLevels;
                        int threshold = AppSettings.GetDeviceAlertThreshold(device.Id);
                        // A negative result means no new level was crossed and nothing is sent.
                        triggeredLevel = LowBatteryPolicy.ChooseLevel(percent, threshold, levels, device.WarnedLevels);
                        if (triggeredLevel >= 0)
                        {
                            LowBatteryPolicy.MarkWarned(percent, threshold, levels, device.WarnedLevels);

                            device.LastWarnPercent = percent;
                            device.LastWarnTime = DateTime.Now;
                            warnedLevels = new HashSet<int>(device.WarnedLevels);
                            shouldNotify = true;
                            snapshot = device.Clone();
                        }
                    }
                }
            }

            if (shouldClear)
            {
                // The saved warning state is cleared only when levels had actually been warned, so
                // settings are not rewritten on every charging reading.
                if (hadWarnState) AppSettings.ClearWarnState(device.Id);
            }
            if (!shouldNotify) return;

            AppSettings.SaveWarnState(device.Id, warnedLevels, percent);

            LowBatteryEventArgs args = new LowBatteryEventArgs();
            args.Device = snapshot;
            args.Percent = percent;
            args.Level = triggeredLevel;
            // The delegate is copied to a local so an unsubscription between the check and the
            // call cannot leave it null.
            EventHandler<LowBatteryEventArgs> handler = LowBattery;
            if (handler != null)
            {
                try { handler(this, args); }
                catch (Exception ex) { Log.Error("低电提醒事件异常：" + ex.Message); }
            }
        }

        /// <summary>
        /// Must be called with _gate held. A device with a value becomes Stale when its reading is
        /// older than the larger of twice its interval and the interval plus 60 seconds. For
        /// example, 30 s gives 90 s and 600 s gives 1200 s. A MinValue timestamp, as set by
        /// OnPowerResume, makes it Stale at once.
        /// </summary>
        private void RefreshStaleStatuses()
        {
            DateTime now = DateTime.Now;
            for (int i = 0; i < _devices.Count; i++)
            {
                DeviceState d = _devices[i];
                if (!d.HasValue) continue;
                if (d.Status == DeviceStatus.Unsupported || d.Status == DeviceStatus.Offline || d.Status == DeviceStatus.BluetoothOff || d.Status == DeviceStatus.Sleeping || d.Status == DeviceStatus.Error)
                    continue;
                int allowed = Math.Max(d.CurrentIntervalSeconds * 2, d.CurrentIntervalSeconds + 60);
                if (d.LastReading.Timestamp == DateTime.MinValue || (now - d.LastReading.Timestamp).TotalSeconds > allowed)
                    d.Status = DeviceStatus.Stale;
            }
        }

        private void RaiseChanged()
        {
            // The delegate is copied to a local so an unsubscription on another thread cannot make
            // it null between the check and the call.
            EventHandler h = Changed;
            if (h != null)
            {
                try { h(this, EventArgs.Empty); }
                catch (Exception ex) { Log.Error("Changed 事件异常：" + ex.Message); }
            }
        }

        public void Dispose()
        {
            // Repeated calls return at once. Stop runs before the events are closed, so the worker
            // is woken and waited for while _wake is still open.
            if (_disposed) return;
            _disposed = true;
            Stop();
            _wake.Close();
            try { _workerExited.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
