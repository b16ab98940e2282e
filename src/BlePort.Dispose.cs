using System;
using System.Threading;

namespace User.IxteNia {
    // A outra metade do BlePort: fechar tudo o que o Open abriu.
    public sealed partial class BlePort {
        public void Dispose() {
            _open = false;
            lock (_txSync) { _txQueue.Clear(); Monitor.PulseAll(_txSync); }
            var tx = _tx;
            _tx = null;
            try { if (tx != null && tx != Thread.CurrentThread) tx.Join(WriteTimeout); } catch { }
            try { if (_ch != null) _ch.ValueChanged -= OnValue; } catch { }
            try { if (_dev != null) _dev.ConnectionStatusChanged -= OnStatus; } catch { }
            try { if (_session != null) _session.Dispose(); } catch { }
            try { if (_svc != null) _svc.Dispose(); } catch { }
            try { if (_dev != null) _dev.Dispose(); } catch { }
            _ch = null; _session = null; _svc = null; _dev = null;
            if (CloseReason.Length == 0) CloseReason = "fechado pelo plugin";
        }
    }
}
