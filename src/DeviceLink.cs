using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using SimHub.Logging;

namespace User.IxteNia
{
    /// <summary>
    /// Link for one IxteNia device on its own port.
    ///
    /// Each candidate port is opened and sent a hello until a board answers with its identity
    /// or the probe window runs out. Ports that answer as something else, fail, or are held by
    /// another link are left alone for a while.
    ///
    /// All of that work runs on a thread of its own, off the plugin's, so SimHub itself never
    /// stops while ports are being enumerated or opened.
    /// </summary>
    public sealed class DeviceLink
    {
        // A connect still "in progress" after this long is taken over by a new one.
        private const double ConnectStuckSeconds = 25.0;
        private const double BadPortSeconds = 8.0;
        private const double ForeignPortSeconds = 120.0;   // recognized other products hold the port this long; unknown boards use ForeignUnknownSeconds instead
        private const double ForeignUnknownSeconds = 12.0 * 60.0 * 60.0; // boards that name nothing get the mark for the whole session
        private const double LogRepeatSeconds = 120.0;
        private const double MaxFailBackoffSeconds = 60.0;

        private readonly DeviceKind _kind;
        private string _name;                              // display name (IxteNia). Mutable so the user can rename the device from the settings.
        private readonly Func<string> _manualPort;
        private readonly Func<string> _hintPort;
        private readonly bool _allowBluetooth;
        private readonly int _usbBaud;
        private readonly int _btBaud;
        private readonly Func<DeviceIdentity, bool> _accept; // which Glow Disc is mine (by id)
        private readonly Func<string, bool> _skipPort;       // ports someone else already has
        private readonly Action<string, DeviceIdentity> _seen; // every device of this kind that answered on a port
        private readonly object _sync = new object();
        private ILinkPort _port;
        private string _portName = "";
        private DeviceIdentity _identity;

        /// <summary>What the link last did or decided - shown in
        /// the settings so you can see what it is up to (searching / connected / failing).</summary>
        public string LastStatus { get; private set; } = "";
        private bool _connecting;
        private volatile bool _suspended;
        private DateTime _nextReconnect = DateTime.MinValue;
        private DateTime _connectingAt = DateTime.MinValue;

        /// <summary>Stop working the port. Turning it on closes the port at once.</summary>
        public bool Suspended
        {
            get { return _suspended; }
            set
            {
                if (_suspended == value) return;
                _suspended = value;
                if (value) Close();
            }
        }
        private DateTime _lastTickRequest = DateTime.MinValue;
        private int _generation;
        private int _portsVersion = -1;

        /// <summary>Ports that failed, stayed silent or answered as something else than this device.
        /// They are left alone until the time stored here, or until the set of ports changes.</summary>
        private readonly Dictionary<string, DateTime> _badPorts = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _failCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastLogAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private DateTime _usbDeniedAt = DateTime.MinValue;        // since when a USB port has been
                                                                  // refusing to open

        // Per port state, so two devices of the same kind on one computer
        // do not share a port or a backoff. BusyPorts: a port is claimed before it is opened, so two links never reach for the same one together.
        // ConnectedPorts: the ports actually open. Shared across all plugin instances,
        // because the ports belong to the computer, not to the plugin
        private static readonly object BusySync = new object();
        private static readonly HashSet<string> BusyPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ConnectedPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DeviceLink(DeviceKind kind, string name, Func<string> manualPort, bool allowBluetooth, int usbBaud, int btBaud, Func<string> hintPort = null, Func<DeviceIdentity, bool> accept = null, Func<string, bool> skipPort = null, Action<string, DeviceIdentity> seen = null)
        {
            _accept = accept; _skipPort = skipPort; _seen = seen;
            _kind = kind;
            _name = string.IsNullOrEmpty(name) ? DeviceKinds.DisplayName(kind) : name;
            _manualPort = manualPort;
            _hintPort = hintPort;
            _allowBluetooth = allowBluetooth;
            _usbBaud = usbBaud > 0 ? usbBaud : 115200;
            _btBaud = btBaud > 0 ? btBaud : 9600;
        }

        public DeviceKind Kind { get { return _kind; } }
        /// <summary>The name shown for this device (IxteNia).</summary>
        public string Name { get { return _name; } set { if (!string.IsNullOrEmpty(value)) _name = value; } }

        public bool IsConnected
        {
            get
            {
                try
                {
                    ILinkPort p = _port;
                    return p != null && p.IsOpen;
                }
                catch { return false; }
            }
        }

        public string PortName { get { lock (_sync) return _portName; } }
        public DeviceIdentity Identity { get { lock (_sync) return _identity; } }

        /// <summary>Firmware version of the connected device, "1.4", or "" when not connected.</summary>
        public string FirmwareVersion
        {
            get { DeviceIdentity i = Identity; return i == null ? "" : i.Firmware; }
        }

        /// <summary>Called from DataUpdate: makes sure the port is being worked on. Never blocks the caller.</summary>
        public void Tick()
        {
            int gen;
            lock (_sync)
            {
                if (_suspended) return;
                if (_port != null) return;
                int v = Ports.Version;
                if (v != _portsVersion)
                {
                    // The operating system knows about a different set of ports now: retry whatever failed before.
                    _portsVersion = v;
                    _badPorts.Clear();
                    _failCount.Clear();
                    _nextReconnect = DateTime.MinValue;
                }
                if (DateTime.UtcNow < _nextReconnect) return;
                if (_connecting)
                {
                    // A connect that stays "in progress" forever would stop the plugin trying to reconnect
                    // for good, so after a while a new connect is started anyway.
                    if ((DateTime.UtcNow - _connectingAt).TotalSeconds <= ConnectStuckSeconds) return;
                }
                _connecting = true;
                _connectingAt = DateTime.UtcNow;
                _nextReconnect = DateTime.UtcNow.AddSeconds(2.0);
                gen = ++_generation;
            }

            ThreadPool.QueueUserWorkItem(delegate { ConnectWorker(gen); });
        }

        /// <summary>Drops the port and tries again soon (called from the settings button).</summary>
        public void Reconnect()
        {
            Close();
            lock (_sync)
            {
                _badPorts.Clear();
                _failCount.Clear();
                _nextReconnect = DateTime.MinValue;
                _usbDeniedAt = DateTime.MinValue;
            }
            Ports.ForgetSilence(); // a board that just reset should not be written off without another look
            Tick();
        }

        /// <summary>Writes one protocol line.</summary>
        public bool Write(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return false;

            ILinkPort p;
            lock (_sync)
            {
                p = _port;
                if (p != null && !p.IsOpen)
                {
                    BlePort b = p as BlePort;
                    if (b != null)
                        Log(_name + ": Bluetooth LE caiu depois de " + (int)(DateTime.UtcNow - b.OpenedAt).TotalSeconds + " s (" + b.CloseReason + ")");
                    p = null;
                }
                if (p == null && (DateTime.UtcNow - _lastTickRequest).TotalSeconds >= 1.0)
                {
                    _lastTickRequest = DateTime.UtcNow;
                    _nextReconnect = DateTime.MinValue;
                }
            }

            if (p == null)
            {
                if (_port != null) Close();
                Tick();
                return false;
            }

            try
            {
                p.Write(payload);
                LastStatus = "OK " + DateTime.Now.ToString("HH:mm:ss") + "  " + payload.TrimEnd('\n');
                return true;
            }
            catch (Exception e)
            {
                LastStatus = "ERRO na serial: " + e.Message;
                MarkBad(PortName); // a port that does not take a write is not the board: do not open it again for a while
                Close();
                lock (_sync) { _nextReconnect = DateTime.UtcNow.AddSeconds(2.0); }
                return false;
            }
        }

        public void Close()
        {
            ILinkPort p;
            string name;
            lock (_sync)
            {
                p = _port;
                name = _portName;
                _port = null;
                _portName = "";
                _identity = null;
                _generation++;       // a connect still running for the old port is ignored
                _connecting = false; // so ticks and writes are not held back while it works out
            }
            // A Bluetooth LE link still open is closed by the plugin here: log which callers asked for it.
            if (p is BlePort && p.IsOpen)
            {
                String by = "";
                try
                {
                    System.Diagnostics.StackFrame[] frs = new System.Diagnostics.StackTrace().GetFrames();
                    for (int i = 1; i < frs.Length && i < 5; i++)
                        by += (by.Length > 0 ? " < " : "") + frs[i].GetMethod().Name;
                }
                catch { }
                Log(_name + ": Bluetooth LE fechado pelo plugin (" + by + ")");
            }
            try { if (p != null && p.IsOpen) p.Close(); } catch { }
            try { if (p != null) p.Dispose(); } catch { }
            if (!string.IsNullOrEmpty(name)) Release(name);
        }

        // ------------------------------------------------------------------
        //  Find and open the device (background thread)
        // ------------------------------------------------------------------
        private void ConnectWorker(int gen)
        {
            try
            {
                ConnectNow(gen);
            }
            catch (Exception e)
            {
                SetStatus("ERRO ao conectar: " + e.Message);
                Log(_name + ": falha ao conectar (" + e.Message + ").");
            }
            finally
            {
                lock (_sync) { if (gen == _generation) _connecting = false; }
            }
        }

        /// <summary>Sets the status text and logs it. Connections and foreign devices are always logged;
        /// any other text is logged at most once per LogRepeatSeconds.</summary>
        private void SetStatus(string text)
        {
            LastStatus = text;
            bool alwaysLog = text.StartsWith("conectado em", StringComparison.Ordinal) || text.StartsWith("outro aparelho", StringComparison.Ordinal);
            DateTime now = DateTime.UtcNow;
            if (!alwaysLog)
            {
                DateTime last;
                if (_lastLogAt.TryGetValue(text, out last) && (now - last).TotalSeconds < LogRepeatSeconds)
                    return;
                _lastLogAt[text] = now;
            }
            Log(_name + ": " + text);
        }

        private void ConnectNow(int gen)
        {
            string manual = _manualPort == null ? "" : (_manualPort() ?? "");
            var candidates = Ports.CandidatesBlocking(manual, _allowBluetooth);
            _usbBusy = false;
            if (string.IsNullOrWhiteSpace(manual) && _allowBluetooth)
            {
                try { candidates.AddRange(BleDevices.Candidates(force: false)); } catch { }
            }

            // Automatic search: if the device's own port was found before (remembered per device), try it first.
            if (string.IsNullOrWhiteSpace(manual)) candidates = HintFirst(candidates);

            if (candidates.Count == 0)
            {
                SetStatus("nenhum aparelho encontrado");
                return;
            }

            foreach (PortInfo cand in candidates)
            {
                if (!StillCurrent(gen)) return;
                if (IsBad(cand.Name)) continue;
                // This device's own port busy, and nothing else to try right now?
                if (_usbBusy && Wireless(cand.Transport)) { SetStatus("aguardando a porta do cabo"); return; }
                // A port already known to belong to a different kind of device is left alone.
                DeviceKind? known = Ports.KnownProduct(cand.Name);
                if (known.HasValue && known.Value != _kind) continue;
                if (Ports.IsParked(cand.Name))
                {
                    SetStatus("deixando " + cand.Name + " de lado: nao e IxteNia (volta se plugar algo ou clicar em Procurar)");
                    continue;
                }
                if (_skipPort != null && _skipPort(cand.Name)) continue;
                if (TryCandidate(cand, gen)) return;
            }
            if (StillCurrent(gen)) SetStatus("nenhum " + _name + " respondeu");
        }

        private List<PortInfo> HintFirst(List<PortInfo> candidates)
        {
            string hint = _hintPort == null ? "" : (_hintPort() ?? "").Trim();
            if (hint.Length == 0) return candidates;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!string.Equals(candidates[i].Name, hint, StringComparison.OrdinalIgnoreCase)) continue;
                if (i == 0) return candidates;
                PortInfo c = candidates[i];
                candidates.RemoveAt(i);
                int at = 0;
                if (Wireless(c.Transport))
                    while (at < candidates.Count && candidates[at].Transport == PortTransport.UsbSerial) at++;
                candidates.Insert(at, c);
                return candidates;
            }
            if (BleDevices.IsBle(hint)) return candidates; // a BLE hint not currently in the list is not added by hand
            candidates.Insert(0, new PortInfo { Name = hint, Label = hint, LooksLikeDevice = true, Transport = PortTransport.Unknown });
            return candidates;
        }

        /// <summary>Probe window (ms) for a Bluetooth COM port: longer when it is the remembered port.</summary>
        private int ProbeWindowFor(PortInfo cand)
        {
            string hint = _hintPort == null ? "" : (_hintPort() ?? "").Trim();
            if (hint.Length > 0 && string.Equals(cand.Name, hint, StringComparison.OrdinalIgnoreCase))
                return ProbeWindowHintMs;
            return ProbeWindowMs;
        }

        private const int ProbeWindowMs = 1500;
        private const int ProbeWindowHintMs = 2600;
        private const int UsbProbeWindowMs = 4000;
        private const int BleOpenTimeoutMs = 10000;
        private const int BleProbeWindowMs = 4000;

        private bool _usbBusy;

        private const double UsbDeniedWaitSeconds = 30.0;

        private bool TryCandidate(PortInfo cand, int gen)
        {
            bool anyBusy = false, anyDenied = false, anyError = false;
            foreach (int baud in Bauds(cand))
            {
                if (!StillCurrent(gen)) return false;

                if (!Reserve(cand.Name))
                {
                    SetStatus("porta em uso: " + cand.Name);
                    // A USB port that exists and is reserved but not connected by a link here means the cable
                    // is busy: wireless candidates wait for it instead of being tried.
                    if (!Wireless(cand.Transport) && !IsConnectedPort(cand.Name) && Array.IndexOf(SerialPort.GetPortNames(), cand.Name) >= 0)
                        _usbBusy = true;
                    anyBusy = true;
                    break; // busy is the same for every baud
                }

                ILinkPort port = null;
                bool success = false;
                try
                {
                    if (cand.Transport == PortTransport.BluetoothLE)
                    {
                        string id = BleDevices.IdOf(cand.Name);
                        if (id == null) throw new InvalidOperationException("aparelho Bluetooth LE nao esta mais pareado");
                        port = BlePort.Open(id, BleOpenTimeoutMs);
                    }
                    else
                    {
                        var sp = new SerialPort(cand.Name, baud)
                        {
                            WriteTimeout = 400,
                            ReadTimeout = 60,
                            DtrEnable = true,
                            RtsEnable = true
                        };
                        port = new SerialLinkPort(sp);
                        sp.Open();
                    }
                    port.DiscardInBuffer();

                    int win = cand.Transport == PortTransport.BluetoothLE ? BleProbeWindowMs : cand.Transport == PortTransport.Bluetooth ? ProbeWindowFor(cand) : UsbProbeWindowMs;
                    DeviceIdentity identity = Probe(port, win);

                    // Record every device of this kind that answered on this port.
                    if (identity != null && identity.Matches(_kind) && _seen != null)
                    {
                        try { _seen(cand.Name, identity); } catch { }
                    }

                    // A device of this kind that is not accepted (another device's id) owns this port: leave it alone.
                    if (identity != null && identity.Matches(_kind) && _accept != null && !_accept(identity))
                    {
                        SetStatus("em " + cand.Name + " respondeu o Glow Disc de outro numero (ou ja conectado): deixando de lado");
                        MarkForeign(cand.Name, ForeignPortSeconds);
                        return false;
                    }

                    // Only a board with the matching product id is kept open.
                    if (identity != null && identity.Matches(_kind))
                    {
                        lock (_sync)
                        {
                            if (gen != _generation) return false; // someone ran Reconnect while we were probing
                            _port = port;
                            _portName = cand.Name;
                            _identity = identity;
                            _nextReconnect = DateTime.MinValue;
                            _badPorts.Remove(cand.Name);
                            _failCount.Remove(cand.Name);
                            success = true; // the port stays reserved for as long as it stays open
                        }
                        lock (BusySync) { ConnectedPorts.Add(cand.Name); }
                        Ports.NoteProduct(cand.Name, _kind);
                        SetStatus("conectado em " + cand.Name + " (FW " + identity.Firmware + ")");
                        return true;
                    }

                    if (identity != null)
                    {
                        SetStatus("outro aparelho em " + cand.Name + " (" + identity.Product + ")");
                        // A recognized product is recorded against its own kind, so the link for that kind finds the port already known.
                        var other = identity.KindOf();
                        if (other != null) Ports.NoteProduct(cand.Name, other.Value);
                        MarkForeign(cand.Name, other != null ? ForeignPortSeconds : ForeignUnknownSeconds);
                        return false; // a different board owns this port: no other baud is tried
                    }
                    SetStatus("sem resposta em " + cand.Name);
                    // A wired port that answered nothing is remembered as silent.
                    if (!Wireless(cand.Transport)) Ports.NoteSilent(cand.Name);
                }
                catch (UnauthorizedAccessException)
                {
                    SetStatus("porta ocupada por outro programa: " + cand.Name);
                    anyDenied = true;
                    // A refused USB port holds the wireless candidates back for up to UsbDeniedWaitSeconds;
                    // after that the wireless ones are tried again.
                    if (!Wireless(cand.Transport))
                    {
                        if (_usbDeniedAt == DateTime.MinValue) _usbDeniedAt = DateTime.UtcNow;
                        if ((DateTime.UtcNow - _usbDeniedAt).TotalSeconds < UsbDeniedWaitSeconds)
                            _usbBusy = true;
                    }
                    break; // busy is the same for every baud
                }
                catch (Exception e)
                {
                    SetStatus("ERRO em " + cand.Name + ": " + e.Message);
                    anyError = true;
                }
                finally
                {
                    if (!success)
                    {
                        try { if (port != null && port.IsOpen) port.Close(); } catch { }
                        try { if (port != null) port.Dispose(); } catch { }
                        Release(cand.Name);
                    }
                }
            }

            // Only genuine errors earn the escalating back-off. Busy / denied ports are not marked.
            if (anyError) NoteFailure(cand.Name);
            else if (!anyBusy && !anyDenied) MarkBad(cand.Name); // the port opened and nobody answered
            return false;
        }

        private IEnumerable<int> Bauds(PortInfo cand)
        {
            // Wireless ports (Bluetooth LE and Bluetooth COM) jump straight to the wireless baud: one open, one probe.
            // - USB: the board's USB baud; the first device kind also tries the wireless baud after it.
            // - Unknown (manual port box and automatic search): the board's USB baud first, and the wireless baud after it.
            //   (Parked ports never reach here: the link skips a parked port entirely.)
            if (cand.Transport == PortTransport.BluetoothLE)
                yield return 0; // the BlePort maps 0 to the Bluetooth LE baud
            else if (cand.Transport == PortTransport.Bluetooth)
                yield return _btBaud;
            else if (cand.Transport == PortTransport.UsbSerial)
            {
                yield return _usbBaud;
                if (_kind == default(DeviceKind) && _btBaud != _usbBaud) yield return _btBaud;
            }
            else // unknown: is it USB or wireless?
            {
                yield return _usbBaud;
                if (_btBaud != _usbBaud) yield return _btBaud;
            }
        }

        /// <summary>Sends a hello now and then, until a IxteNia board is heard (returns its identity) or the window runs out.</summary>
        private DeviceIdentity Probe(ILinkPort port, int windowMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(windowMs);

            try { port.DiscardInBuffer(); } catch { return null; }

            var sb = new StringBuilder();
            while (DateTime.UtcNow < deadline)
            {
                try { port.Write("#?\n"); }
                catch { return null; }

                DateTime brief = DateTime.UtcNow.AddMilliseconds(port is BlePort ? 900 : 300);
                while (DateTime.UtcNow < brief)
                {
                    string line = ReadLine(port, brief, sb);
                    if (line == null) break;
                    DeviceIdentity id;
                    if (DeviceIdentity.TryParse(line, out id)) return id;
                }

                Thread.Sleep(50);
            }
            return null;
        }

        private static string ReadLine(ILinkPort port, DateTime deadline, StringBuilder sb)
        {
            while (DateTime.UtcNow < deadline)
            {
                int b;
                try { b = port.ReadByte(); }
                catch (TimeoutException) { continue; }
                catch { return null; }

                if (b < 0) continue;
                char c = (char)b;
                if (c == '\n')
                {
                    string s = sb.ToString().TrimEnd('\r');
                    sb.Clear();
                    return s;
                }
                if (c != '\r' && sb.Length < 256) sb.Append(c);
            }
            return null;
        }

        private static bool Wireless(PortTransport t) { return t == PortTransport.Bluetooth || t == PortTransport.BluetoothLE; }

        private bool StillCurrent(int gen) { lock (_sync) return gen == _generation; }

        private bool IsBad(string name)
        {
            lock (_sync)
            {
                DateTime until;
                if (!_badPorts.TryGetValue(name, out until)) return false;
                if (DateTime.UtcNow < until) return true;
                _badPorts.Remove(name);
                return false;
            }
        }

        private void MarkBad(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (_sync) { _badPorts[name] = DateTime.UtcNow.AddSeconds(BadPortSeconds); }
        }

        private void NoteFailure(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (_sync)
            {
                int n;
                _failCount.TryGetValue(name, out n);
                n++;
                _failCount[name] = n;

                double wait = BadPortSeconds;
                for (int i = 1; i < n && wait < MaxFailBackoffSeconds; i++) wait *= 2.0;
                if (wait > MaxFailBackoffSeconds) wait = MaxFailBackoffSeconds;
                _badPorts[name] = DateTime.UtcNow.AddSeconds(wait);
            }
        }

        // ------------------------------------------------------------------
        //  Shared state across all plugin instances in this AppDomain.
        // The busy set gets a port reserved before it is opened; the connected
        // set records ports that are actually open.
        // ------------------------------------------------------------------
        private void MarkForeign(string name, double seconds = ForeignPortSeconds)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (_sync) { _badPorts[name] = DateTime.UtcNow.AddSeconds(seconds); }
        }

        private static bool Reserve(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (BusySync) { if (BusyPorts.Contains(name)) return false; BusyPorts.Add(name); return true; }
        }

        private static void Release(string name)
        {
            lock (BusySync) { BusyPorts.Remove(name); ConnectedPorts.Remove(name); }
        }

        private static bool IsConnectedPort(string name)
        {
            lock (BusySync) { return ConnectedPorts.Contains(name); }
        }

        private static void Log(string message)
        {
            try { Current.Info("IxteNia: " + message); } catch { }
        }
    }
}
