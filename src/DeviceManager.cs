/*
 * Keeps a list of one to four lamp links sized from settings, and a timer drives them about once a
 * second through Tick. Each tick resizes the list and ticks every lamp. It then records in
 * settings the port and the board each lamp index last used, closes duplicate connections, and
 * moves wireless lamps onto a USB cable when one appears. The list is replaced as a whole under
 * _lampSync and readers get copies, while port hints, board ids and port-to-board pairs persist as
 * semicolon-joined strings in settings. Each new link is built with callbacks into this class, so
 * its port and board choices follow the per-index rules below.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace User.IxteNia
{
    /// <summary>Aggregates device links. Gives a separate link per lamp (up to 4).</summary>
    public sealed class DeviceManager : IDisposable
    {
        private readonly IxteNiaSettings _settings;
        private readonly Timer _timer;

        public const int MaxLamps = 4;

        /// <summary>
        /// Guards swapping _lamps and the read-modify-write of LampPortBoards; a published list is
        /// never changed in place, only replaced.
        /// </summary>
        private readonly object _lampSync = new object();
        /// <summary>
        /// Empty only until the constructor's SyncLampCount adds at least one link, which is what
        /// lets Lamp read index 0.
        /// </summary>
        private List<DeviceLink> _lamps = new List<DeviceLink>();

        /// <summary>First lamp.</summary>
        public DeviceLink Lamp { get { lock (_lampSync) { return _lamps[0]; } } }

        /// <summary>All lamps, up to 4.</summary>
        public List<DeviceLink> Lamps { get { lock (_lampSync) { return new List<DeviceLink>(_lamps); } } }

        /// <summary>
        /// Ticked at the end of every Tick, whatever happens in the lamp pass.
        /// </summary>
        public IFlagHub IFlags { get; private set; }

        public DeviceManager(IxteNiaSettings settings)
        {
            _settings = settings;
            // Builds the lamp links before the timer exists, so Lamp and Lamps already have
            // entries when the first tick arrives.
            SyncLampCount();
            IFlags = new IFlagHub(settings);
            // First tick after 500 ms, then every 1000 ms on a timer thread, so Tick can overlap
            // with calls to the public methods.
            _timer = new Timer(delegate { Tick(); }, null, 500, 1000);
        }

        public void Tick()
        {
            // Swallowing errors here keeps a failing lamp pass from skipping IFlags.Tick and keeps
            // exceptions out of the timer callback.
            try
            {
                SyncLampCount();
                // Works on a copy, so a resize by SyncLampCount during the loop cannot shift the
                // indices used below.
                List<DeviceLink> lamps = Lamps;
                if (_settings.ShowLampTab)
                {
                    for (int i = 0; i < lamps.Count; i++)
                    {
                        DeviceLink lamp = lamps[i];
                        lamp.Tick();
                        // The hint is written only when it differs, so settings are not rewritten
                        // every second.
                        if (lamp.IsConnected && !string.IsNullOrEmpty(lamp.PortName)
                            && !string.Equals(HintFor(i), lamp.PortName, StringComparison.Ordinal))
                        {
                            SetHint(i, lamp.PortName);
                        }
                        if (lamp.IsConnected && lamp.Identity != null)
                        {
                            // Binds the board to this index in LampBoardIds; BelongsHere and
                            // PortOfOtherBoard later use that binding to keep the numbering
                            // stable.
                            RememberBoard(i, lamp.Identity.DeviceId);
                        }
                    }
                    // These three passes run only while the lamp tab is shown, and all of them use
                    // the same snapshot.
                    DropDuplicates(lamps);
                    PreferCableWhenPlugged(lamps);
                    SwitchToKnownCable(lamps);
                }
                else
                {
                    // With the lamp tab hidden, lamps are not ticked and any open link is closed
                    // on each pass.
                    foreach (DeviceLink lamp in lamps)
                    {
                        if (lamp.IsConnected) lamp.Close();
                    }
                }
            }
            catch { }
            // IFlags are ticked on their own, regardless of the lamp tab or lamp errors.
            try { IFlags.Tick(); } catch { }
        }

        public void ReconnectLamp() { foreach (DeviceLink lamp in Lamps) lamp.Reconnect(); }

        public void SuspendLamps(bool suspended)
        {
            foreach (DeviceLink lamp in Lamps) lamp.Suspended = suspended;
        }

        /// <summary>
        /// Clamps the wanted count to 1..MaxLamps, so LampUnits 0 gives 1 and 7 gives 4, then
        /// publishes a new list when the count differs. Links dropped from the end are closed after
        /// the lock is released.
        /// </summary>
        private void SyncLampCount()
        {
            int want = _settings.LampUnits;
            if (want < 1) want = 1;
            if (want > MaxLamps) want = MaxLamps;

            List<DeviceLink> surplus = null;
            lock (_lampSync)
            {
                if (_lamps.Count == want) return;
                List<DeviceLink> next = new List<DeviceLink>(_lamps);
                while (next.Count > want)
                {
                    if (surplus == null) surplus = new List<DeviceLink>();
                    surplus.Add(next[next.Count - 1]);
                    next.RemoveAt(next.Count - 1);
                }
                while (next.Count < want)
                {
                    // A fresh local for each iteration, so every delegate sees its own slot number
                    // rather than the final count; only slot 0 uses the configured PortName.
                    int index = next.Count;
                    DeviceLink link = null;
                    // link is declared null first so the acceptance delegate can refer to this
                    // same link and TakenByOther can skip it.
                    link = new DeviceLink(DeviceKind.Lamp, "Glow Disc Gen1",
                        delegate { return index == 0 ? _settings.PortName : ""; },
                        true, _settings.UsbBaudRate, _settings.BaudRate,
                        delegate { return HintFor(index); },
                        delegate(DeviceIdentity id) { return !TakenByOther(link, id) && BelongsHere(index, id); },
                        delegate(string port) { return PortOfOtherBoard(index, port); },
                        delegate(string port, DeviceIdentity id) { RememberPortBoard(port, id); });
                    next.Add(link);
                }
                for (int i = 0; i < next.Count; i++)
                {
                    // A single lamp keeps the base name; with several, each is named with its
                    // position counted from 1.
                    next[i].Name = next.Count > 1 ? "Glow Disc " + (i + 1) : "Glow Disc Gen1";
                }
                _lamps = next;
            }
            if (surplus != null)
            {
                foreach (DeviceLink lamp in surplus) lamp.Close();
            }
        }

        /// <summary>
        /// Rejects an identity if any other lamp that is connected already reports the same device.
        /// </summary>
        private bool TakenByOther(DeviceLink me, DeviceIdentity id)
        {
            foreach (DeviceLink other in Lamps)
            {
                if (other == me) continue;
                if (other.IsConnected && id.SameDevice(other.Identity)) return true;
            }
            return false;
        }

        /// <summary>
        /// Parses LampPortBoards as port=board pairs with case-insensitive ports. For "A=x;=y;B"
        /// only A maps to x, because entries with no '=' or a leading '=' are skipped; a repeated
        /// port keeps its last value.
        /// </summary>
        private Dictionary<string, string> PortBoards()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] pairs = (_settings.LampPortBoards ?? "").Split(';');
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                if (eq <= 0) continue;
                map[pairs[i].Substring(0, eq).Trim()] = pairs[i].Substring(eq + 1).Trim();
            }
            return map;
        }

        /// <summary>
        /// Remember that this port talks to this board, so the numbering
        /// survives even after the wireless link is gone.
        /// </summary>
        private void RememberPortBoard(string port, DeviceIdentity id)
        {
            // A pair is stored only when both the port and the board id are non-empty.
            string board = id == null ? "" : (id.DeviceId ?? "");
            if (string.IsNullOrEmpty(port) || board.Length == 0) return;
            lock (_lampSync)
            {
                Dictionary<string, string> map = PortBoards();
                string current;
                // Returns without writing when the port already maps to this board.
                if (map.TryGetValue(port, out current) && string.Equals(current, board, StringComparison.OrdinalIgnoreCase)) return;
                map[port] = board;
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, string> kv in map) parts.Add(kv.Key + "=" + kv.Value);
                _settings.LampPortBoards = string.Join(";", parts);
            }
        }

        /// <summary>
        /// True when the port is remembered for a board that another index owns, either because
        /// another connected lamp reports that board or because LampBoardIds binds it to another
        /// slot. A port with no remembered board, or one currently listed as USB serial, gives
        /// false.
        /// </summary>
        private bool PortOfOtherBoard(int index, string port)
        {
            string board;
            if (!PortBoards().TryGetValue(port ?? "", out board) || string.IsNullOrEmpty(board)) return false;
            // Una porta USB via cavo non viene mai attribuita a un altro modulo.
            foreach (PortInfo p in Ports.List())
            {
                if (!string.Equals(p.Name, port, StringComparison.OrdinalIgnoreCase)) continue;
                if (p.Transport == PortTransport.UsbSerial) return false;
            }
            // Live connections are checked first; the loop after it also counts boards bound to
            // lamps that are switched off.
            List<DeviceLink> lamps = Lamps;
            for (int i = 0; i < lamps.Count; i++)
            {
                if (i == index) continue;
                DeviceIdentity own = lamps[i].Identity;
                if (lamps[i].IsConnected && own != null && string.Equals(own.DeviceId, board, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Anche un board conosciuto ma spento vale più della porta.
            for (int i = 0; i < lamps.Count; i++)
            {
                if (i == index) continue;
                if (string.Equals(BoardFor(i), board, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private string[] BoardIds()
        {
            // Entry i is the board id bound to lamp index i; empty entries mean unbound.
            return (_settings.LampBoardIds ?? "").Split(';');
        }

        private string BoardFor(int index)
        {
            string[] ids = BoardIds();
            // An index past the stored list reads as unbound.
            return index < ids.Length ? ids[index].Trim() : "";
        }

        /// <summary>
        /// Binds the id to one index only. For "a;b" and RememberBoard(2, "a"), the list is padded
        /// to ["a","b",""], the old "a" is cleared, and the stored value becomes ";b;a".
        /// </summary>
        private void RememberBoard(int index, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (string.Equals(BoardFor(index), id, StringComparison.OrdinalIgnoreCase)) return;
            List<string> ids = new List<string>(BoardIds());
            while (ids.Count <= index) ids.Add("");
            for (int i = 0; i < ids.Count; i++)
            {
                if (string.Equals(ids[i], id, StringComparison.OrdinalIgnoreCase)) ids[i] = "";
            }
            ids[index] = id;
            _settings.LampBoardIds = string.Join(";", ids);
        }

        /// <summary>
        /// A board with no id is always accepted. A board bound to an index is accepted only there.
        /// An unbound board goes to the lowest free slot: with lamps 0 and 1 both disconnected and
        /// unbound, index 0 gets true and index 1 gets false.
        /// </summary>
        private bool BelongsHere(int index, DeviceIdentity id)
        {
            string board = id == null ? "" : (id.DeviceId ?? "");
            if (board.Length == 0) return true;
            List<DeviceLink> lamps = Lamps;
            int owner = -1;
            for (int i = 0; i < lamps.Count; i++)
            {
                if (string.Equals(BoardFor(i), board, StringComparison.OrdinalIgnoreCase)) { owner = i; break; }
            }
            if (owner >= 0) return owner == index;
            // Senza nessun aggancio: lo prende solo la prima lampada libera, così
            // due lampade senza memoria non si mettono a litigarsi la stessa.
            for (int i = 0; i < index && i < lamps.Count; i++)
            {
                if (!lamps[i].IsConnected && BoardFor(i).Length == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// For each connected lamp, later connected lamps that report the same device are closed,
        /// so the lower index keeps the board.
        /// </summary>
        private static void DropDuplicates(List<DeviceLink> lamps)
        {
            for (int i = 0; i < lamps.Count; i++)
            {
                if (!lamps[i].IsConnected) continue;
                for (int j = i + 1; j < lamps.Count; j++)
                {
                    if (!lamps[j].IsConnected || lamps[j].Identity == null) continue;
                    if (lamps[j].Identity.SameDevice(lamps[i].Identity))
                    {
                        // Keep the first one found.
                        lamps[j].Close();
                    }
                }
            }
        }

        /// <summary>
        /// Plugging the lamp in over its own USB cable must win over a wireless
        /// link it already has. Checked when a new USB port turns up; a port of
        /// unknown product is given some time before the wireless links give way.
        /// </summary>
        private int _seenPortsVersion = -1;
        /// <summary>
        /// Null until the first scan, so USB ports already present at startup are not treated as
        /// newly plugged.
        /// </summary>
        private HashSet<string> _usbSeen;
        /// <summary>
        /// Maps each newly seen USB port to the time it first appeared; this is what the 15 s wait
        /// is measured from.
        /// </summary>
        private readonly Dictionary<string, DateTime> _usbPending = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private const double CableUnknownSeconds = 15.0;

        /// <summary>
        /// Rescans only when Ports.Version changes, and it only collects new USB ports. Every
        /// connected wireless lamp is reconnected once a pending port qualifies.
        /// </summary>
        private void PreferCableWhenPlugged(List<DeviceLink> lamps)
        {
            int version = Ports.Version;
            if (version != _seenPortsVersion)
            {
                _seenPortsVersion = version;
                HashSet<string> usbNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (PortInfo p in Ports.List())
                {
                    if (p.Transport == PortTransport.UsbSerial) usbNow.Add(p.Name);
                }
                if (_usbSeen != null)
                {
                    foreach (string name in usbNow)
                    {
                        if (!_usbSeen.Contains(name) && !_usbPending.ContainsKey(name))
                        {
                            _usbPending[name] = DateTime.UtcNow;
                        }
                    }
                }
                // Pending ports that have disappeared are dropped.
                foreach (string name in new List<string>(_usbPending.Keys))
                {
                    if (!usbNow.Contains(name)) _usbPending.Remove(name);
                }
                _usbSeen = usbNow;
            }
            if (_usbPending.Count == 0) return;

            bool grabbed = false;
            foreach (string name in new List<string>(_usbPending.Keys))
            {
                // Finds what kind of device, if any, is known to be on the port.
                DeviceKind? product = Ports.KnownProduct(name);
                bool someoneOwns = false;
                foreach (DeviceLink d in lamps)
                {
                    if (d.IsConnected && string.Equals(d.PortName, name, StringComparison.OrdinalIgnoreCase)) someoneOwns = true;
                }
                if (product == DeviceKind.IFlag || Ports.IsOther(name) || Ports.IsParked(name) || someoneOwns)
                {
                    // An IFlag's own cable is not ours, and a port marked as
                    // other or parked never is. A port that a lamp already
                    // holds is not new either: there is nothing to switch over.
                    _usbPending.Remove(name);
                    continue;
                }
                // A port known to carry a lamp qualifies at once. Any other port waits: first seen
                // at t, it is skipped on ticks up to t+15 s and qualifies after that.
                if (product != DeviceKind.Lamp && (DateTime.UtcNow - _usbPending[name]).TotalSeconds < CableUnknownSeconds)
                {
                    // Unknown product: give it a while to answer first.
                    continue;
                }
                _usbPending.Remove(name);
                grabbed = true;
            }
            // Nothing qualified this pass, so no link is disturbed.
            if (!grabbed) return;

            // Reconnects every connected lamp on a Bluetooth or BLE port, so that it looks for a
            // port again and can pick up the cable; lamps already on a cable are left alone.
            foreach (DeviceLink d in lamps)
            {
                if (!d.IsConnected) continue;
                bool wireless = false;
                foreach (PortInfo p in Ports.List())
                {
                    // Looks up the transport of the port this lamp is on; if the name appears more
                    // than once, the last match decides.
                    if (string.Equals(p.Name, d.PortName, StringComparison.OrdinalIgnoreCase)) wireless = p.Transport == PortTransport.Bluetooth;
                }
                if (wireless || BleDevices.IsBle(d.PortName)) d.Reconnect();
            }
        }

        /// <summary>
        /// Con il cavo USB di un board già noto inserito si passa dal wireless
        /// al cavo. I tentativi sono limitati e distanziati nel tempo, così non
        /// si insegue la porta all'infinito.
        /// </summary>
        private readonly Dictionary<string, string> _cableTried = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three maps are keyed by USB port: the board last tried there, the number of
        /// attempts, and the earliest time for the next attempt.
        /// </summary>
        private readonly Dictionary<string, int> _cableTries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _cableNext = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private const int CableMaxTries = 4;
        private const double CableRetrySeconds = 20.0;

        /// <summary>
        /// For each connected lamp that has a device id and is not on USB, looks for a USB port
        /// remembered for the same board. It points the lamp's hint at that port and reconnects it.
        /// </summary>
        private void SwitchToKnownCable(List<DeviceLink> lamps)
        {
            HashSet<string> usb = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PortInfo p in Ports.List())
            {
                if (p.Transport == PortTransport.UsbSerial) usb.Add(p.Name);
            }
            // Unplugging a port clears its attempt state, so plugging it back in starts the count
            // again.
            foreach (string name in new List<string>(_cableTried.Keys))
            {
                if (!usb.Contains(name)) { _cableTried.Remove(name); _cableTries.Remove(name); _cableNext.Remove(name); }
            }
            Dictionary<string, string> boards = PortBoards();
            for (int li = 0; li < lamps.Count; li++)
            {
                DeviceLink d = lamps[li];
                DeviceIdentity id = d.Identity;
                if (!d.IsConnected || id == null || string.IsNullOrEmpty(id.DeviceId)) continue;
                string current = d.PortName ?? "";
                if (usb.Contains(current)) continue;
                foreach (string name in usb)
                {
                    string board;
                    if (!boards.TryGetValue(name, out board) || !string.Equals(board, id.DeviceId, StringComparison.OrdinalIgnoreCase)) continue;
                    string tried;
                    int tries;
                    DateTime next;
                    // The same board on the same port gets at most CableMaxTries attempts, at
                    // least CableRetrySeconds apart; a different board on that port resets the
                    // count to 0.
                    if (_cableTried.TryGetValue(name, out tried) && string.Equals(tried, board, StringComparison.OrdinalIgnoreCase))
                    {
                        _cableTries.TryGetValue(name, out tries);
                        if (tries >= CableMaxTries) continue;
                        if (_cableNext.TryGetValue(name, out next) && DateTime.UtcNow < next) continue;
                    }
                    else
                    {
                        _cableTries[name] = 0;
                    }
                    bool taken = false;
                    foreach (DeviceLink other in lamps)
                    {
                        if (other != d && other.IsConnected && string.Equals(other.PortName, name, StringComparison.OrdinalIgnoreCase)) taken = true;
                    }
                    // A port that another connected lamp holds is not taken away from it.
                    if (taken) continue;
                    _cableTried[name] = board;
                    _cableTries.TryGetValue(name, out tries);
                    _cableTries[name] = tries + 1;
                    _cableNext[name] = DateTime.UtcNow.AddSeconds(CableRetrySeconds);
                    SimHub.Logging.Current.Info(string.Format("IxteNia: {0}: cabo plugado em {1}, trocando do sem fio ({2}) para o cabo (tentativa {3} de {4})",
                        d.Name, name, current, tries + 1, CableMaxTries));
                    // The hint is set before Reconnect, so the reconnecting link finds the cable
                    // port through HintFor.
                    SetHint(li, name);
                    Ports.ForgetSilence();
                    d.Reconnect();
                    // At most one switch per lamp on each tick.
                    break;
                }
            }
        }

        /// <summary>
        /// Index 0 reads LampLastPort and index n reads entry n-1 of LampExtraPorts. For "X;;Y",
        /// index 1 gives X, index 2 gives "", index 3 gives Y and index 4 gives "".
        /// </summary>
        private string HintFor(int index)
        {
            if (index == 0) return _settings.LampLastPort ?? "";
            string[] parts = (_settings.LampExtraPorts ?? "").Split(';');
            return index - 1 < parts.Length ? parts[index - 1] : "";
        }

        /// <summary>
        /// Pads LampExtraPorts to the index and clears the same port from other extra slots, so the
        /// port is hinted to one extra lamp only; LampLastPort is not checked.
        /// </summary>
        private void SetHint(int index, string port)
        {
            if (index == 0) { _settings.LampLastPort = port; return; }
            List<string> parts = new List<string>((_settings.LampExtraPorts ?? "").Split(';'));
            while (parts.Count < index) parts.Add("");
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == port) parts[i] = "";
            }
            parts[index - 1] = port;
            _settings.LampExtraPorts = string.Join(";", parts);
        }

        public void ReconnectIFlag() { IFlags.ReconnectAll(); }

        /// <summary>
        /// Only devices whose tab is shown are reconnected.
        /// </summary>
        public void ReconnectAll()
        {
            if (_settings.ShowLampTab) ReconnectLamp();
            if (_settings.ShowIFlagTab) IFlags.ReconnectAll();
        }

        public void Dispose()
        {
            // The timer is disposed first to stop further scheduled ticks, then the lamp links are
            // closed and the IFlags hub is disposed.
            try { _timer.Dispose(); } catch { }
            foreach (DeviceLink lamp in Lamps) lamp.Close();
            IFlags.Dispose();
        }
    }
}
