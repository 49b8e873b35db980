/*
 * Watches Caps Lock, the keyboard layout and IME mode of the foreground window, power and battery
 * level, network availability and the connection state of paired Bluetooth devices, and reports
 * each change as a StatusEvent through the static Changed event. A WinForms timer polls keys,
 * layout and IME every tick and power every 200th tick. Power, network and Bluetooth callbacks
 * only Post work to the UI control, so all static state is read and written on the UI thread. Each
 * watched value is recorded silently when first seen, and later differences raise events. Post
 * delivers nothing until Start has been given a control whose handle exists, and Stop unhooks
 * everything and resets the state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace VelteRix.Prototype.Services
{
    internal static class IslandStatusWatcher
    {
        private const int VK_CAPITAL = 0x14;
        private const uint WM_IME_CONTROL = 0x0283;
        private const int IMC_GETCONVERSIONMODE = 0x0001;
        private const int IMC_GETOPENSTATUS = 0x0005;
        private const int IME_CMODE_NATIVE = 0x0001;
        private const int TimerIntervalMs = 150;
        /// <summary>
        /// A layout or IME change is reported only if the foreground window has stayed the same for
        /// at least this long, so switching to a window does not announce that window's layout.
        /// </summary>
        private const int ForegroundSettleMs = 400;
        /// <summary>
        /// Counts timer ticks, not milliseconds: 200 ticks of 150 ms is a power poll about every 30
        /// seconds.
        /// </summary>
        private const int BatteryCheckTicks = 200;
        /// <summary>
        /// Each network change restarts a wait of this length, and only the state after the wait is
        /// compared.
        /// </summary>
        private const int NetDebounceMs = 2000;
        private const string BtConnectedProp = "System.Devices.Aep.IsConnected";
        /// <summary>
        /// A layout or IME change counts as user-made only if one of ToggleKeys was seen pressed
        /// within this many milliseconds.
        /// </summary>
        private const int ToggleWindowMs = 900;

        private static readonly int[] ToggleKeys = { 0x10, 0x11, 0x12, 0x20, 0x5B, 0x5C };

        private static Control? _ui;
        private static bool _started;
        private static System.Windows.Forms.Timer? _timer;
        private static System.Windows.Forms.Timer? _netTimer;

        private static bool _capsInit;
        private static bool _capsOn;

        private static nint _lastFg;
        private static long _fgChangedAt;
        /// <summary>
        /// Starting at half of long.MinValue keeps now minus this value far above any window
        /// without overflowing a long.
        /// </summary>
        private static long _keyAt = long.MinValue / 2;
        private static bool _langInit;
        private static int _lastLang;
        private static bool _imeInit;
        private static bool _imeChinese;
        private static long _lastImeRaise = long.MinValue / 2;

        private static bool _powerInit;
        private static PowerLineStatus _lastLine;
        private static bool _low20;
        private static bool _low10;
        private static int _batteryTicks;

        private static bool _netLast;

        private static DeviceWatcher? _btWatcher;
        private static bool _btReady;
        /// <summary>
        /// Holds the last known connected flag per device id, while _btNames keeps the last
        /// non-empty name seen; entries are removed only by ResetState.
        /// </summary>
        private static readonly Dictionary<string, bool> _btState = new();
        private static readonly Dictionary<string, string> _btNames = new();

        public static event Action<StatusEvent>? Changed;

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern nint GetKeyboardLayout(uint idThread);

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("imm32.dll")]
        private static extern nint ImmGetDefaultIMEWnd(nint hWnd);

        /// <summary>
        /// Testing 0x8001 catches a key that is down now or was pressed since the previous query,
        /// so presses between two ticks are not missed.
        /// </summary>
        private static void PollKeys(long now)
        {
            foreach (var vk in ToggleKeys)
            {
                if ((GetAsyncKeyState(vk) & 0x8001) != 0) _keyAt = now;
            }
            // If key code 0x01 is down more than 120 ms after the last toggle key, _keyAt is
            // pushed back so the ToggleWindowMs check fails until another toggle key is pressed.
            if ((GetAsyncKeyState(0x01) & 0x8000) != 0 && now - _keyAt > 120) _keyAt = long.MinValue / 2;
        }

        public static void Start(Control ui)
        {
            // A second call while running is ignored, and so is a null control.
            if (_started || ui is null) return;
            try
            {
                _ui = ui;
                _started = true;
                ResetState();

                _timer = new System.Windows.Forms.Timer { Interval = TimerIntervalMs };
                _timer.Tick += OnTick;
                _timer.Start();

                _netTimer = new System.Windows.Forms.Timer { Interval = NetDebounceMs };
                _netTimer.Tick += OnNetSettled;
                // ResetState set _netLast to true, so it is replaced here with the measured state
                // for the first debounced comparison.
                _netLast = IsNetOnline();

                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetAvailabilityChanged;
                StartBt();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each unhook and disposal is wrapped on its own so one failure does not leave the rest
        /// attached. _started is cleared first so actions already queued through Post do nothing
        /// when they run.
        /// </summary>
        public static void Stop()
        {
            if (!_started) return;
            _started = false;
            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            try { NetworkChange.NetworkAvailabilityChanged -= OnNetAvailabilityChanged; } catch { }
            try { StopBt(); } catch { }
            try
            {
                if (_timer != null)
                {
                    _timer.Tick -= OnTick;
                    _timer.Stop();
                    _timer.Dispose();
                }
            }
            catch { }
            try
            {
                if (_netTimer != null)
                {
                    _netTimer.Tick -= OnNetSettled;
                    _netTimer.Stop();
                    _netTimer.Dispose();
                }
            }
            catch { }
            _timer = null;
            _netTimer = null;
            _ui = null;
            ResetState();
        }

        private static void ResetState()
        {
            _capsInit = false;
            _capsOn = false;
            _lastFg = nint.Zero;
            _fgChangedAt = 0;
            _langInit = false;
            _lastLang = 0;
            _imeInit = false;
            _imeChinese = false;
            _powerInit = false;
            // This value matters only until the first CheckPower, which overwrites it because
            // _powerInit is false.
            _lastLine = (PowerLineStatus)255;
            _low20 = false;
            _low10 = false;
            _batteryTicks = 0;
            _netLast = true;
            _btReady = false;
            _btState.Clear();
            _btNames.Clear();
        }

        /// <summary>
        /// Time since the foreground handle last changed gives settled. For example, a switch at
        /// t=1000 is not settled at the t=1300 tick but is settled at the t=1450 tick.
        /// </summary>
        private static void OnTick(object? sender, EventArgs e)
        {
            try
            {
                var now = Environment.TickCount64;
                var fg = GetForegroundWindow();
                if (fg != _lastFg)
                {
                    _lastFg = fg;
                    _fgChangedAt = now;
                }
                var settled = now - _fgChangedAt >= ForegroundSettleMs;

                CheckCaps();
                // PollKeys runs before CheckForeground so a key pressed since the last tick
                // already counts for this tick's check.
                PollKeys(now);
                CheckForeground(fg, settled, now - _keyAt <= ToggleWindowMs);

                if (++_batteryTicks >= BatteryCheckTicks)
                {
                    _batteryTicks = 0;
                    CheckPower();
                }
            }
            catch
            {
            }
        }

        private static void CheckCaps()
        {
            // Bit 0 of GetKeyState is the toggle state, not whether the key is held.
            var on = (GetKeyState(VK_CAPITAL) & 1) != 0;
            if (!_capsInit)
            {
                _capsInit = true;
                _capsOn = on;
                return;
            }
            if (on == _capsOn) return;
            _capsOn = on;
            if (on) Raise(StatusKind.CapsOn, "大写锁定已开");
            else Raise(StatusKind.CapsOff, "大写锁定已关");
        }

        private static void CheckForeground(nint fg, bool settled, bool byUser)
        {
            if (fg == nint.Zero) return;

            var tid = GetWindowThreadProcessId(fg, out var pid);
            // The low 16 bits of the layout handle of the window's thread are the language id that
            // IsCjk and LangName match.
            var lang = ToInt(GetKeyboardLayout(tid)) & 0xFFFF;
            if (!_langInit)
            {
                _langInit = true;
                _lastLang = lang;
            }
            else if (lang != _lastLang)
            {
                _lastLang = lang;
                if (settled && byUser) Raise(StatusKind.InputLang, LangName(lang));
            }

            if (!IsCjk(lang))
            {
                // Clearing _imeInit makes a return to a CJK layout record the IME state silently
                // instead of comparing it with stale state.
                _imeInit = false;
                return;
            }

            var ime = ImmGetDefaultIMEWnd(fg);
            if (ime == nint.Zero) return;
            var conv = ToInt(SendMessage(ime, WM_IME_CONTROL, IMC_GETCONVERSIONMODE, nint.Zero));
            // Native mode counts only when the IME reports open and the conversion mode has the
            // native bit set.
            var open = ToInt(SendMessage(ime, WM_IME_CONTROL, IMC_GETOPENSTATUS, nint.Zero)) != 0 && (conv & IME_CMODE_NATIVE) != 0;
            if (!_imeInit)
            {
                _imeInit = true;
                _imeChinese = open;
                return;
            }
            if (open == _imeChinese) return;
            // The state is updated even when the change is not raised, the same as for the layout.
            _imeChinese = open;
            if (!settled || !byUser) return;
            _lastImeRaise = Environment.TickCount64;
            if (open) Raise(StatusKind.ImeChinese, "中");
            else Raise(StatusKind.ImeEnglish, "英");
        }

        private static bool IsCjk(int langId) =>
            langId is 0x0804 or 0x0411 or 0x0412 or 0x0404;

        private static string LangName(int langId) => langId switch
        {
            0x0804 or 0x0404 => "中文",
            0x0409 or 0x0809 => "English",
            0x0411 => "日本語",
            0x0412 => "한국어",
            _ => NativeName(langId)
        };

        /// <summary>
        /// CultureInfo throws for ids it does not know, and the fixed fallback text is returned
        /// then.
        /// </summary>
        private static string NativeName(int langId)
        {
            try { return new CultureInfo(langId).NativeName; }
            catch { return "未知"; }
        }

        /// <summary>
        /// Narrows the pointer-sized result to int, and callers use only its low bits.
        /// </summary>
        private static int ToInt(nint p) => (int)p;

        private static void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            // Only status changes trigger a check, and CheckPower then runs on the UI thread
            // through Post.
            if (e.Mode != PowerModes.StatusChange) return;
            Post(CheckPower);
        }

        private static void CheckPower()
        {
            var ps = SystemInformation.PowerStatus;
            // Without a system battery no power events are raised at all.
            if ((ps.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) != 0) return;

            var life = ps.BatteryLifePercent;
            // BatteryLifePercent is a fraction, so 0.237 gives pct 24 and sub "24%". A negative or
            // NaN reading gives -1 and no subtitle.
            var pct = life < 0 || float.IsNaN(life) ? -1 : (int)Math.Round(life * 100);
            var sub = pct >= 0 ? pct + "%" : null;
            var line = ps.PowerLineStatus;

            // The first call only records the line status and the low flags, so starting on low
            // battery does not warn.
            var first = !_powerInit;
            _powerInit = true;
            if (first) _lastLine = line;
            else if (line != _lastLine)
            {
                _lastLine = line;
                if (line == PowerLineStatus.Online) Raise(StatusKind.PowerPlugged, "已接通电源", sub);
                else if (line == PowerLineStatus.Offline) Raise(StatusKind.PowerUnplugged, "正在使用电池", sub);
            }

            if (line == PowerLineStatus.Online)
            {
                // Plugging in clears both flags so the next discharge can warn again.
                _low20 = false;
                _low10 = false;
                return;
            }
            if (line != PowerLineStatus.Offline || pct < 0) return;
            if (first)
            {
                _low20 = pct < 20;
                _low10 = pct < 10;
                return;
            }
            // Each threshold fires once per discharge: 25→15 raises, 15→8 raises again, and a jump
            // from 25 straight to 8 raises once and sets both flags.
            if (pct < 10 && !_low10)
            {
                _low10 = true;
                _low20 = true;
                Raise(StatusKind.BatteryLow, "电量低", sub);
            }
            else if (pct < 20 && !_low20)
            {
                _low20 = true;
                Raise(StatusKind.BatteryLow, "电量低", sub);
            }
        }

        /// <summary>
        /// Every change restarts the 2-second timer on the UI thread, so a burst of changes leads
        /// to one check.
        /// </summary>
        private static void OnNetAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
            Post(RestartNetDebounce);

        private static void RestartNetDebounce()
        {
            if (_netTimer is null) return;
            _netTimer.Stop();
            _netTimer.Start();
        }

        private static void OnNetSettled(object? sender, EventArgs e)
        {
            try
            {
                // Stopping the timer makes it fire once per burst, and only a difference from
                // _netLast is raised, so flapping that ends in the same state stays silent.
                _netTimer?.Stop();
                var now = IsNetOnline();
                if (now == _netLast) return;
                _netLast = now;
                if (now) Raise(StatusKind.NetOn, "网络已连接");
                else Raise(StatusKind.NetOff, "网络已断开");
            }
            catch
            {
            }
        }

        private static bool IsNetOnline()
        {
            // A failed query counts as online.
            try { return NetworkInterface.GetIsNetworkAvailable(); }
            catch { return true; }
        }

        private static void StartBt()
        {
            try
            {
                var selector = BluetoothDevice.GetDeviceSelectorFromPairingState(true);
                // Watches paired Bluetooth association endpoints and requests the connected
                // property. Any failure is swallowed and leaves Bluetooth reporting off.
                _btWatcher = DeviceInformation.CreateWatcher(selector, new[] { BtConnectedProp }, DeviceInformationKind.AssociationEndpoint);
                _btWatcher.Added += OnBtAdded;
                _btWatcher.Updated += OnBtUpdated;
                _btWatcher.EnumerationCompleted += OnBtEnumCompleted;
                _btWatcher.Start();
            }
            catch
            {
            }
        }

        private static void StopBt()
        {
            var w = _btWatcher;
            _btWatcher = null;
            if (w == null) return;
            w.Added -= OnBtAdded;
            w.Updated -= OnBtUpdated;
            w.EnumerationCompleted -= OnBtEnumCompleted;
            // Stop is called only when the watcher is in one of these two states.
            if (w.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted) w.Stop();
        }

        private static void OnBtAdded(DeviceWatcher sender, DeviceInformation info) =>
            OnBtInfo(info.Id, info.Name, ReadConnected(info.Properties));

        /// <summary>
        /// Updates carry no name, so OnBtInfo keeps the name stored from Added.
        /// </summary>
        private static void OnBtUpdated(DeviceWatcher sender, DeviceInformationUpdate update) =>
            OnBtInfo(update.Id, null, ReadConnected(update.Properties));

        private static void OnBtEnumCompleted(DeviceWatcher sender, object args) =>
            Post(() => _btReady = true);

        /// <summary>
        /// An event is raised only after enumeration has completed, for a device already in
        /// _btState, and when its flag actually flips. A device first seen after enumeration is
        /// recorded silently.
        /// </summary>
        private static void OnBtInfo(string id, string? name, bool? connected) => Post(() =>
        {
            if (!string.IsNullOrEmpty(name)) _btNames[id] = name;
            if (!connected.HasValue) return;

            var had = _btState.TryGetValue(id, out var prev);
            _btState[id] = connected.Value;
            if (!_btReady || !had || prev == connected.Value) return;

            var dn = _btNames.TryGetValue(id, out var n) ? n : "蓝牙设备";
            if (connected.Value) Raise(StatusKind.BtConnected, dn + " 已连接");
            else Raise(StatusKind.BtDisconnected, dn + " 已断开");
        });

        /// <summary>
        /// Null means the property is absent or not a bool, and OnBtInfo then stores only the name.
        /// </summary>
        private static bool? ReadConnected(IReadOnlyDictionary<string, object> props) =>
            props.TryGetValue(BtConnectedProp, out var v) && v is bool b ? b : null;

        private static void Raise(StatusKind kind, string text, string? sub = null)
        {
            var ev = new StatusEvent(kind, text, sub);
            // Subscribers always run later on the UI thread, not on the caller's stack.
            Post(() => Changed?.Invoke(ev));
        }

        private static void Post(Action action)
        {
            try
            {
                var ui = _ui;
                // Actions are dropped while the control is missing, disposed or has no handle yet.
                // Exceptions from BeginInvoke and from the action are swallowed.
                if (ui is null || ui.IsDisposed || !ui.IsHandleCreated) return;
                ui.BeginInvoke(new Action(() =>
                {
                    if (!_started) return;
                    try { action(); }
                    catch { }
                }));
            }
            catch
            {
            }
        }
    }
}
