/*
 * Wraps a Bluetooth LE serial-style device as an ILinkPort. Open pairs the device again, finds the
 * FFE0 service and FFE1 characteristic, turns on notifications and starts a background sender
 * thread. Notification bytes go into the bounded _rx queue, which ReadByte and DiscardInBuffer
 * drain. Write cuts text into newline-ended frames and 20-byte chunks in _txQueue, guarded by
 * _txSync, and TxLoop sends them one at a time. The volatile _open flag links all of this: a
 * refused send, a disconnect notice or Dispose clears it, CloseReason records why, and Dispose
 * releases what Open acquired.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net.Sockets;
using Newtonsoft.Json;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Collections.Concurrent;

namespace User.IxteNia {
    /// <summary>
    /// O aparelho pelo Bluetooth LE: um serviço com uma única característica de dados.
    /// A leitura chega em NOTIFICAÇÃO; a escrita vai com resposta, em pacotes de até
    /// 20 bytes, por uma fila atendida por uma thread própria.
    /// </summary>
    public sealed class BlePort : ILinkPort, IDisposable {
        // O serviço das placas de Bluetooth-serial baratas (HM-10 e clones): FFE0/FFE1.
        public static readonly Guid ServiceUuid = new Guid("0000ffe0-0000-1000-8000-00805f9b34fb");
        public static readonly Guid CharUuid = new Guid("0000ffe1-0000-1000-8000-00805f9b34fb");
        // Pede ao sistema os parâmetros de conexão de maior vazão, quando ele tem a chamada.
        public static bool UseFast = true;

        /// <summary>
        /// These four handles are owned by the port, filled in order by Open and released in
        /// reverse order by Dispose.
        /// </summary>
        private BluetoothLEDevice _dev;
        private GattSession _session;
        private GattDeviceService _svc;
        private GattCharacteristic _ch;
        /// <summary>
        /// Read without a lock by Write, TxLoop and IsOpen. Clearing it is how every path shuts
        /// down sending.
        /// </summary>
        private volatile bool _open;
        private Thread _tx;
        /// <summary>
        /// The cap counts chunks, not bytes, so at most 64 × 20 = 1280 bytes wait to be sent.
        /// </summary>
        private const int MaxQueued = 64;

        // O buffer de recepção é uma fila de bytes, porque o aparelho pode
        // mandar várias respostas de uma vez.
        private readonly BlockingCollection<byte> _rx = new BlockingCollection<byte>(new ConcurrentQueue<byte>(), 4096);
        private readonly LinkedList<byte[]> _txQueue = new LinkedList<byte[]>();
        private readonly object _txSync = new object();

        /// <summary>
        /// Milliseconds ReadByte waits for one byte before throwing TimeoutException.
        /// </summary>
        public int ReadTimeout = 60;
        /// <summary>
        /// Milliseconds allowed for one chunk write, and also the limit Dispose waits for the
        /// sender thread to end.
        /// </summary>
        public int WriteTimeout = 2000;
        /// <summary>
        /// Stays empty while the link is healthy. Disconnect and send failures overwrite it, but
        /// Dispose only fills it when it is still empty.
        /// </summary>
        public string CloseReason = "";
        /// <summary>
        /// Set when the object is constructed, in UTC, before any connection step has run.
        /// </summary>
        public DateTime OpenedAt = DateTime.UtcNow;

        /// <summary>
        /// Instances only come from Open, so a caller never holds a half-opened port.
        /// </summary>
        private BlePort() { }

        /// <summary>
        /// timeoutMs limits each awaited step on its own, so the whole call can take several times
        /// longer. Repair alone may make three pairing attempts with pauses between them.
        /// </summary>
        public static BlePort Open(string deviceId, int timeoutMs) {
            var bp = new BlePort();
            try {
                Repair(deviceId, timeoutMs);
                bp._dev = Wait(BluetoothLEDevice.FromIdAsync(deviceId).AsTask(), timeoutMs, "abrir o aparelho");
                if (bp._dev == null) throw new InvalidOperationException("aparelho Bluetooth LE nao encontrado");

                GattDeviceServicesResult res = null;
                // Asks for the services uncached at most twice. The second try only happens after
                // a non-success status, because an exception from Wait leaves the loop at once.
                for (var i = 0; i < 2; i++) {
                    res = Wait(bp._dev.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(), timeoutMs, "achar o servico");
                    if (res.Status == GattCommunicationStatus.Success) break;
                }
                if (res.Status != GattCommunicationStatus.Success)
                    throw new InvalidOperationException("sem servico FFE0 (" + res.Status.ToString() + ")");
                // Keeps the first matching service and disposes every other one the query
                // returned.
                foreach (var s in res.Services) {
                    if (bp._svc == null && s.Uuid == ServiceUuid) bp._svc = s; else s.Dispose();
                }
                if (bp._svc == null) throw new InvalidOperationException("sem servico FFE0");

                var cr = Wait(bp._svc.GetCharacteristicsForUuidAsync(CharUuid, BluetoothCacheMode.Uncached).AsTask(), timeoutMs, "achar a caracteristica");
                if (cr.Status != GattCommunicationStatus.Success || cr.Characteristics.Count == 0)
                    throw new InvalidOperationException("sem caracteristica FFE1 (" + cr.Status.ToString() + ")");
                bp._ch = cr.Characteristics[0];

                // The handler is attached before notifications are enabled, so bytes sent right
                // after the descriptor write are not lost.
                bp._ch.ValueChanged += bp.OnValue;
                var ws = Wait(bp._ch.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(), timeoutMs, "ligar as notificacoes");
                if (ws != GattCommunicationStatus.Success)
                    throw new InvalidOperationException("notificacoes recusadas (" + ws.ToString() + ")");
                // Sem sessão o Windows solta o link na hora.
                try {
                    // Any failure here is swallowed, and the port then runs without a session.
                    bp._session = Wait(GattSession.FromDeviceIdAsync(bp._dev.BluetoothDeviceId).AsTask(), timeoutMs, "abrir a sessao");
                    bp._session.MaintainConnection = true;
                } catch { }
                bp._dev.ConnectionStatusChanged += bp.OnStatus;

                bp.RequestFast();
                // _open has to be true before the thread starts, because TxLoop exits as soon as
                // it sees false.
                bp._open = true;
                bp._tx = new Thread(bp.TxLoop) { IsBackground = true, Name = "IxteNia BLE" };
                bp._tx.Start();
                return bp;
            } catch {
                // Releases whatever was acquired before the failure, then rethrows the original
                // exception.
                bp.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Aprova o pareamento sem perguntar.
        ///
        /// Ele apaga o pareamento que existir e cria de novo, porque o Windows pode guardar
        /// um pareamento preso, que fica parado em "Connecting" pra sempre e sem erro.
        /// </summary>
        private static void Repair(string deviceId, int timeoutMs) {
            // Any exception, including a timeout from Wait, ends the repair quietly, and Open then
            // goes on with the connection.
            try {
                using (var peer = Wait(BluetoothLEDevice.FromIdAsync(deviceId).AsTask(), timeoutMs, "abrir o aparelho")) {
                    if (peer == null) return;
                    var pairing = peer.DeviceInformation.Pairing;
                    if (pairing.IsPaired) Wait(pairing.UnpairAsync().AsTask(), timeoutMs, "desparear");
                }
                // Up to three pairing attempts, with a 1.5 s pause before the second and third. It
                // stops early if the device vanishes or already shows as paired.
                for (var attempt = 0; attempt < 3; attempt++) {
                    if (attempt > 0) Thread.Sleep(1500);
                    using (var peer = Wait(BluetoothLEDevice.FromIdAsync(deviceId).AsTask(), timeoutMs, "abrir o aparelho")) {
                        if (peer == null) return;
                        if (peer.DeviceInformation.Pairing.IsPaired) return;
                        var cp = peer.DeviceInformation.Pairing.Custom;
                        TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> handler =
                            (s, a) => {
                                // Gives a fixed PIN when one is asked for, and accepts every other
                                // kind of request without input.
                                if (a.PairingKind == DevicePairingKinds.ProvidePin) a.Accept("1234");
                                else a.Accept();
                            };
                        cp.PairingRequested += handler;
                        try {
                            var result = Wait(cp.PairAsync(
                                DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch,
                                DevicePairingProtectionLevel.None).AsTask(), timeoutMs, "parear");
                            // Any other result status falls through to the next attempt, and the
                            // finally block still detaches the handler.
                            if (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired) return;
                        } catch { }
                        finally { cp.PairingRequested -= handler; }
                    }
                }
            } catch { } // o pareamento é melhor esforço
        }

        /// <summary>Toda chamada tem prazo, o Wait sem tempo é o que travava a tela.</summary>
        private static T Wait<T>(Task<T> t, int ms, string what) {
            // t.Wait throws AggregateException when the task faults. The inner exception is
            // rethrown so callers see the real error. On a timeout the task keeps running
            // unobserved.
            try { if (!t.Wait(ms)) throw new TimeoutException("Bluetooth LE: demorou para " + what); }
            catch (AggregateException ae) { throw ae.InnerException ?? ae; }
            return t.Result;
        }

        /// <summary>
        /// Called once from Open. Any failure is ignored, since the faster parameters are only a
        /// preference.
        /// </summary>
        private void RequestFast() {
            if (!UseFast) return;
            try { RequestFastCore(); } catch { }
        }

        /// <summary>
        /// A chamada mais nova puxa as DLLs de contrato no carregamento do método, então
        /// ela tem que estar num método à parte e só executa no Windows que tem.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RequestFastCore() {
            if (!ApiInformation.IsMethodPresent("Windows.Devices.Bluetooth.BluetoothLEDevice", "RequestPreferredConnectionParameters")) return;
            _dev.RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters.ThroughputOptimized);
        }

        private void OnValue(GattCharacteristic sender, GattValueChangedEventArgs args) {
            try {
                // TryAdd does not block. When the 4096-byte buffer is full, that byte is dropped
                // rather than stalling the notification thread.
                foreach (var b in args.CharacteristicValue.ToArray()) _rx.TryAdd(b);
            } catch { }
        }

        private void OnStatus(BluetoothLEDevice sender, object args) {
            try {
                // Only a disconnect while open counts. CloseReason is set before _open is cleared,
                // so a reader that sees false also sees a reason.
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && _open) {
                    CloseReason = "o Windows avisou que desconectou";
                    _open = false;
                }
            } catch { }
        }

        public bool IsOpen { get { return _open; } }

        // Um quadro de estado começa com "#0" ou "#1". Só importa o último, então um novo
        // substitui o que ainda está esperando na fila.
        private static bool IsState(byte[] f) {
            // Matches frames of at least 3 bytes that start with "#00" or "#01".
            return f.Length >= 3 && f[0] == '#' && f[1] == '0' && (f[2] == '0' || f[2] == '1');
        }

        public void Write(string text) {
            if (!_open) throw new InvalidOperationException("Bluetooth LE desconectado");
            if (string.IsNullOrEmpty(text)) return;
            lock (_txSync) {
                int i = 0;
                while (i < text.Length) {
                    // Each frame runs up to and including its '\n', and the tail has none.
                    // "#01\nAB" gives "#01\n" (4 bytes) and "AB".
                    int n = text.IndexOf('\n', i);
                    int end = n < 0 ? text.Length : n + 1;
                    var f = Encoding.ASCII.GetBytes(text.Substring(i, end - i));
                    i = end;
                    // Only a state frame that fits in one chunk replaces the first queued state
                    // chunk in place, keeping its position in the queue.
                    if (IsState(f) && f.Length <= 20) {
                        bool merged = false;
                        for (var node = _txQueue.First; node != null; node = node.Next) {
                            if (IsState(node.Value)) { node.Value = f; merged = true; break; }
                        }
                        if (merged) continue;
                    }
                    // Longer frames are split into 20-byte chunks. A 45-byte frame becomes 20, 20
                    // and 5.
                    for (int k = 0; k < f.Length; k += 20) {
                        int len = Math.Min(20, f.Length - k);
                        var b = new byte[len];
                        Buffer.BlockCopy(f, k, b, 0, len);
                        _txQueue.AddLast(b);
                    }
                }
                while (_txQueue.Count > MaxQueued) _txQueue.RemoveFirst();
                // Trimming removes the oldest chunks first. The pulse wakes TxLoop if it is
                // waiting for work.
                Monitor.Pulse(_txSync);
            }
        }

        private void TxLoop() {
            while (_open) {
                byte[] b;
                // The 500 ms wait lets the loop notice _open going false even without a pulse, for
                // example after OnStatus.
                lock (_txSync) {
                    while (_open && _txQueue.Count == 0) Monitor.Wait(_txSync, 500);
                    if (!_open) break;
                    // The chunk is taken under the lock, but the write happens outside it, so
                    // Write is not blocked during the radio round trip.
                    b = _txQueue.First.Value;
                    _txQueue.RemoveFirst();
                }
                try {
                    // A refused or failed write closes the port for good. The thread records why
                    // and exits, and the resources stay until Dispose runs.
                    var st = Wait(_ch.WriteValueAsync(b.AsBuffer(), GattWriteOption.WriteWithResponse).AsTask(), WriteTimeout, "enviar");
                    if (st != GattCommunicationStatus.Success) {
                        CloseReason = "envio recusado (" + st.ToString() + ")";
                        _open = false;
                        break;
                    }
                } catch (Exception e) {
                    CloseReason = "envio falhou: " + e.Message;
                    _open = false;
                    break;
                }
            }
        }

        public int ReadByte() {
            byte b;
            // Blocks at most ReadTimeout ms. A timeout is the normal result when the device is
            // silent.
            if (_rx.TryTake(out b, ReadTimeout)) return b;
            throw new TimeoutException();
        }

        /// <summary>
        /// Empties the receive queue without waiting.
        /// </summary>
        public void DiscardInBuffer() { byte b; while (_rx.TryTake(out b)) { } }
        public void Close() { Dispose(); }

        // Fecha tudo o que o Open abriu.
        public void Dispose() {
            _open = false;
            // Clearing the queue and pulsing all waiters lets TxLoop see _open false and exit at
            // once.
            lock (_txSync) { _txQueue.Clear(); Monitor.PulseAll(_txSync); }
            var tx = _tx;
            _tx = null;
            // The join is skipped on the sender thread itself, to avoid waiting on itself. It is
            // also limited to WriteTimeout, so a stuck write cannot hang Dispose.
            try { if (tx != null && tx != Thread.CurrentThread) tx.Join(WriteTimeout); } catch { }
            try { if (_ch != null) _ch.ValueChanged -= OnValue; } catch { }
            try { if (_dev != null) _dev.ConnectionStatusChanged -= OnStatus; } catch { }
            try { if (_session != null) _session.Dispose(); } catch { }
            try { if (_svc != null) _svc.Dispose(); } catch { }
            try { if (_dev != null) _dev.Dispose(); } catch { }
            _ch = null; _session = null; _svc = null; _dev = null;
            // A reason set earlier by a disconnect or failed send is kept. A second call finds
            // only nulls and changes nothing else.
            if (CloseReason.Length == 0) CloseReason = "fechado pelo plugin";
        }
    }
}
