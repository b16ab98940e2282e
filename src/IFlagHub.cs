/*
 * Keeps one runtime (unit record, USB link and controller) for each entry in the settings'
 * IFlagUnits list, and sends hub-wide commands to every runtime. Sync reconciles that list under
 * _sync: it closes and drops runtimes whose unit has left settings, builds a link and controller
 * for each new unit, then reorders them to match settings and renumbers the link names. Most
 * callers loop over a copy taken from Snapshot, so per-unit calls run outside the lock. An
 * exception from one unit is swallowed so the others still run. Tick drives the links and records
 * the connected port, and Update polls the shared feed before updating each controller.
 */
using System;
using System.Collections.Generic;

namespace User.IxteNia
{
    /// Runtime = plugin-owned IFlagUnit + USB transport + controller. UDP is supplied by IFlagFeed.
    public sealed class IFlagRuntime
    {
        public IFlagUnit Unit { get; private set; }
        public DeviceLink Link { get; private set; }
        public IFlagController Controller { get; private set; }

        public IFlagRuntime(IFlagUnit unit, DeviceLink link, IFlagController controller)
        {
            Unit = unit; Link = link; Controller = controller;
        }
    }

    /// Owns live Race Control state, one runtime per configured unit.
    public sealed class IFlagHub : IDisposable
    {
        /// <summary>
        /// Every link and controller shares these settings, and IFlagUnits and ShowIFlagTab are
        /// read again on each Sync and Tick.
        /// </summary>
        private readonly IxteNiaSettings _s;
        private readonly object _sync = new object();
        /// <summary>
        /// Stops concurrent Update calls from interleaving feed polls and controller updates; it is
        /// separate from _sync, which is held only briefly for list access.
        /// </summary>
        private readonly object _updateSync = new object();
        private readonly List<IFlagRuntime> _units = new List<IFlagRuntime>();
        /// <summary>
        /// One feed is shared by all controllers and polled once per Update.
        /// </summary>
        private readonly IFlagFeed _feed;

        public IFlagHub(IxteNiaSettings settings) { _s = settings; _feed = new IFlagFeed(settings); Sync(); }

        public IFlagFeed Feed { get { return _feed; } }

        public IFlagRuntime[] Snapshot()
        {
            // Returns a copy, so callers can iterate while Sync changes the list.
            lock (_sync) return _units.ToArray();
        }

        public int Count { get { lock (_sync) return _units.Count; } }

        public int ConnectedCount
        {
            get
            {
                int n = 0;
                // If IsConnected throws, that link is counted as disconnected.
                foreach (var r in Snapshot()) { try { if (r.Link.IsConnected) n++; } catch { } }
                return n;
            }
        }

        public bool AnyConnected { get { return ConnectedCount > 0; } }

        public IFlagRuntime First
        {
            get
            {
                var all = Snapshot();
                return all.Length == 0 ? null : all[0];
            }
        }

        /// <summary>
        /// Takes the lock, unlike RuntimeOf, which is only called from inside Sync while _sync is
        /// already held.
        /// </summary>
        public IFlagRuntime Find(IFlagUnit unit)
        {
            lock (_sync)
                foreach (var r in _units)
                    if (Same(r.Unit, unit)) return r;
            return null;
        }

        /// Align runtimes with settings.IFlagUnits. Missing/new rows create transports; vanished rows close and disappear.
        public void Sync()
        {
            // A null list leaves existing runtimes and their open links untouched.
            if (_s.IFlagUnits == null) return;

            var settingsList = new List<IFlagUnit>(_s.IFlagUnits);

            lock (_sync)
            {
                // Iterates backwards so RemoveAt does not shift entries not yet visited.
                for (int i = _units.Count - 1; i >= 0; i--)
                    if (IndexOf(settingsList, _units[i].Unit) < 0)
                    {
                        // Closes the link before dropping it so its port is released; a failing
                        // Close still lets the removal happen.
                        try { _units[i].Link.Close(); } catch { }
                        _units.RemoveAt(i);
                    }

                foreach (var unit in settingsList)
                {
                    if (unit == null) continue;
                    // A unit that already has a runtime keeps its existing link, which is not
                    // reopened.
                    if (RuntimeOf(unit) != null) continue;
                    var captured = unit;
                    // The lambdas read the unit's PortName and LastPort each time they are called,
                    // so later edits to the unit reach the link.
                    var link = new DeviceLink(DeviceKind.IFlag, "Race Control",
                        () => captured.PortName,
                        false,
                        _s.UsbBaudRate, _s.UsbBaudRate,
                        () => captured.LastPort, null, null, null);
                    _units.Add(new IFlagRuntime(unit, link, new IFlagController(link, _s, unit, _feed)));
                }

                // Reorders to settings order: with settings [B, A] and runtimes [A, B], the result
                // is [B, A], so B is named "Race Control 1".
                var ordered = new List<IFlagRuntime>();
                foreach (var unit in settingsList)
                {
                    var r = RuntimeOf(unit);
                    if (r != null) ordered.Add(r);
                }
                _units.Clear();
                _units.AddRange(ordered);
                for (int i = 0; i < _units.Count; i++)
                    _units[i].Link.Name = "Race Control " + (i + 1);
            }
        }

        public void Tick()
        {
            // A hidden tab closes connected links and skips Sync, so no links are driven until the
            // tab is shown again.
            if (!_s.ShowIFlagTab)
            {
                foreach (var r in Snapshot())
                    try { if (r.Link.IsConnected) r.Link.Close(); } catch { }
                return;
            }
            Sync();
            foreach (var r in Snapshot())
                try
                {
                    r.Link.Tick();
                    // Stores the port the link actually found, which the link reads back through
                    // its LastPort lambda.
                    if (r.Link.IsConnected && !string.IsNullOrEmpty(r.Link.PortName) && !string.Equals(r.Unit.LastPort, r.Link.PortName, StringComparison.Ordinal))
                        r.Unit.LastPort = r.Link.PortName;
                }
                catch { }
        }

        public void Update(SimHub.Plugins.PluginManager pm, GameReaderCommon.GameData data)
        {
            lock (_updateSync)
            {
                // The feed is polled first so controllers work from this frame's data.
                _feed.Poll(pm, data);
                foreach (var r in Snapshot())
                    try { r.Controller.Update(); } catch { }
            }
        }

        public void SendTest(IFlagScreen screen, int value)
        {
            foreach (var r in Snapshot()) try { r.Controller.SendTest(screen, value); } catch { }
        }
        public void SendRpmSweep()
        {
            foreach (var r in Snapshot()) try { r.Controller.SendRpmSweep(); } catch { }
        }
        public void StopTest()
        {
            foreach (var r in Snapshot()) try { r.Controller.StopTest(); } catch { }
        }

        public void SendConfigAll()
        {
            foreach (var r in Snapshot()) try { r.Controller.SendConfig(); } catch { }
        }

        /// Send cached look config to one Race Control row.
        public void SendConfig(IFlagUnit unit)
        {
            // A unit with no runtime is a silent no-op.
            var r = Find(unit); if (r == null) return;
            try { r.Controller.SendConfig(); } catch { }
        }

        public void ReconnectAll()               { foreach (var r in Snapshot()) try { r.Link.Reconnect(); } catch { } }
        public void Reconnect(IFlagUnit unit)    { var r = Find(unit); if (r != null) try { r.Link.Reconnect(); } catch { } }
        public void SuspendAll(bool suspended)   { foreach (var r in Snapshot()) try { r.Link.Suspended = suspended; } catch { } }
        public void CloseAll()                   { foreach (var r in Snapshot()) try { r.Link.Close(); } catch { } }

        public void Dispose()
        {
            // A later Tick with the tab shown would call Sync and rebuild the runtimes.
            CloseAll();
            lock (_sync) _units.Clear();
        }

        private IFlagRuntime RuntimeOf(IFlagUnit unit)
        {
            foreach (var r in _units) if (Same(r.Unit, unit)) return r;
            return null;
        }

        private static int IndexOf(List<IFlagUnit> list, IFlagUnit unit)
        {
            for (int i = 0; i < list.Count; i++) if (Same(list[i], unit)) return i;
            return -1;
        }

        /// <summary>
        /// Two distinct units match only on a non-empty, ordinally equal Id, so separate units with
        /// empty Ids each get their own runtime.
        /// </summary>
        private static bool Same(IFlagUnit a, IFlagUnit b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return !string.IsNullOrEmpty(a.Id) && string.Equals(a.Id, b.Id, StringComparison.Ordinal);
        }
    }
}
