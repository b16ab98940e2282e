/*
 * Finds serial ports that may lead to the ambient board, by asking Windows Plug and Play data for
 * COM names or, on Unix, by filtering the USB device names that SerialPort lists. TryConnect opens
 * a port, sends "#?\n" identity queries and accepts the port only when a line starting with
 * "@IXTENIA," that contains ",AMBI," comes back. The open port is then handed to a background
 * reader thread that counts three-byte acknowledgements and refreshes Identity. Write and Close
 * share one lock, and a failed write closes the port, after which Command and Write return false
 * until TryConnect succeeds again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Threading;

namespace User.IxteNia
{
    // Enlace serie con la placa de ambiente: 57600 baud por Bluetooth o 250000 baud por USB,
    // con confirmación por frame (RSP 'Z' + seq + estado) leída en un hilo aparte.
    internal sealed class AmbiLink : IDisposable
    {
        /// <summary>
        /// Bluetooth uses the 57600 baud rate that is written into TryConnect.
        /// </summary>
        public const int UsbBaud = 250000;

        public string Port { get; private set; } = "";
        public string Identity { get; private set; } = "";
        public string LastError { get; private set; } = "";
        public bool Connected { get { return _sp != null && _sp.IsOpen; } }

        // Tick del último frame confirmado (o del último reinicio del temporizador).
        public int LastAckTick { get; private set; }

        /// <summary>
        /// Only the reader thread increments these; a status byte of 0 counts as OK and any other
        /// value counts as bad.
        /// </summary>
        public long AckOk, AckBad;

        private SerialPort _sp;
        private Thread _reader;
        /// <summary>
        /// Volatile so that the reader thread sees the stop flag that CloseLocked sets from another
        /// thread.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Serializes Write and Close so that closing cannot happen in the middle of a write; the
        /// reader thread does not take this lock.
        /// </summary>
        private readonly object _gate = new object();

        // Puertos COM de Bluetooth (BTHENUM) con dirección remota; se descartan los de dirección nula.
        public static List<string> BluetoothOutPorts()
        {
            var r = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                    foreach (ManagementObject o in searcher.Get())
                    {
                        var id = (o["DeviceID"] as string) ?? "";
                        var name = (o["Name"] as string) ?? "";
                        if (!id.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase)) continue;
                        if (id.Contains("&000000000000_")) continue; // dirección remota nula
                        // Pulls the port name out of the friendly name, for example "Standard
                        // Serial over Bluetooth link (COM7)" gives "COM7"; the check a >= 0
                        // rejects names without "(COM".
                        var a = name.LastIndexOf("(COM", StringComparison.Ordinal);
                        var b = name.IndexOf(')', a + 1);
                        if (a >= 0 && b > a) r.Add(name.Substring(a + 1, b - a - 1));
                    }
            }
            catch { }
            // A failure in the Windows query leaves whatever was collected, possibly an empty
            // list.
            return r;
        }

        // Puertos COM enumerados bajo USB\ o FTDIBUS\ (adaptadores USB-UART).
        public static List<string> UsbPorts()
        {
            var r = new List<string>();
            // Sin la lista de dispositivos de Windows (Mono en Linux): los puertos USB-serie que lista SerialPort.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return new List<string>(Array.FindAll(SerialPort.GetPortNames(), p => p.StartsWith("/dev/ttyUSB") || p.StartsWith("/dev/ttyACM")));
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                    foreach (ManagementObject o in searcher.Get())
                    {
                        var id = (o["DeviceID"] as string) ?? "";
                        var name = (o["Name"] as string) ?? "";
                        if (!id.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) &&
                            !id.StartsWith("FTDIBUS\\", StringComparison.OrdinalIgnoreCase)) continue;
                        var a = name.LastIndexOf("(COM", StringComparison.Ordinal);
                        var b = name.IndexOf(')', a + 1);
                        if (a >= 0 && b > a) r.Add(name.Substring(a + 1, b - a - 1));
                    }
            }
            catch { }
            return r;
        }

        public bool ViaUsb { get; private set; }

        /// <summary>
        /// Closes any earlier connection first. On success the port belongs to the instance, and on
        /// failure it is closed and LastError names the port and the reason. Port and Identity are
        /// set only on success.
        /// </summary>
        public bool TryConnect(string port, bool usb, int timeoutMs = 5000)
        {
            Close();
            SerialPort sp = null;
            try
            {
                sp = new SerialPort(port, usb ? UsbBaud : 57600)
                {
                    ReadTimeout = 100,
                    WriteTimeout = 1500,
                    Encoding = Encoding.ASCII,
                };
                sp.Open();
                // Waits, then discards the input buffer so that bytes already waiting are not
                // parsed as the reply.
                Thread.Sleep(300);
                sp.DiscardInBuffer();
                // La consulta de identidad se reenvía cada 500 ms hasta recibir respuesta o agotar el tiempo.
                sp.Write("#?\n");
                var lastSend = Environment.TickCount;
                var liveLine = new StringBuilder();
                var start = Environment.TickCount;
                // Subtracting TickCount values stays correct when the counter wraps; with the
                // default 5000 ms, about ten queries are sent.
                while (Environment.TickCount - start < timeoutMs)
                {
                    if (Environment.TickCount - lastSend > 500)
                    {
                        sp.Write("#?\n");
                        lastSend = Environment.TickCount;
                    }
                    int b;
                    // The 100 ms read timeout returns control here regularly, so the deadline and
                    // the resend are checked even while the line is silent.
                    try { b = sp.ReadByte(); }
                    catch (TimeoutException) { continue; }
                    if (b == '\n')
                    {
                        var line = liveLine.ToString().Trim();
                        liveLine.Clear();
                        // Lines with other prefixes are skipped, but an "@IXTENIA," line without
                        // ",AMBI," ends the attempt at once as a different device.
                        if (!line.StartsWith("@IXTENIA,")) continue; // otra línea o ruido
                        if (!line.Contains(",AMBI,"))
                        {
                            LastError = port + ": outro aparelho (" + line + ")";
                            break;
                        }
                        Identity = line;
                        Port = port;
                        ViaUsb = usb;
                        _sp = sp;
                        StartReader();
                        LastError = "";
                        return true;
                    }
                    // Keeps only printable ASCII (32–126), so '\r' is dropped, and clears any
                    // partial line over 200 characters.
                    if (b >= 32 && b < 127) liveLine.Append((char)b);
                    if (liveLine.Length > 200) liveLine.Clear();
                }
                if (LastError == "") LastError = port + ": sem resposta";
            }
            catch (Exception e) { LastError = port + ": " + e.Message; }
            // Reached only on failure, because success returns with the port kept open.
            try { sp?.Close(); } catch { }
            return false;
        }

        // Arranca el hilo lector: ACK binario ('Z', seq, estado) o línea de identidad '@'.
        private void StartReader()
        {
            _stop = false;
            // Starts the ack timer at connect time, so silence is measured from the handshake.
            LastAckTick = Environment.TickCount;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "IxteNiaAmbi.reader" };
            _reader.Start();
        }

        private void ReadLoop()
        {
            // Parser states: 0 is idle, 1 expects the sequence byte, 2 expects the status byte and
            // 10 collects an identity line. For example, the bytes 'Z', 0x05, 0x00 move st 0→1→2→0
            // and add one to AckOk; other bytes are ignored while idle.
            var st = 0;
            var line = new StringBuilder();
            while (!_stop)
            {
                int b;
                try { b = _sp.ReadByte(); }
                catch (TimeoutException) { continue; } // ReadTimeout 100: reintenta
                catch { break; } // puerto cerrado o error duro
                if (st == 0)
                {
                    if (b == 'Z') st = 1;
                    else if (b == '@') { line.Clear(); line.Append('@'); st = 10; }
                }
                else if (st == 1) st = 2;                       // seq
                else if (st == 2)                               // estado
                {
                    if (b == 0) AckOk++; else AckBad++;
                    LastAckTick = Environment.TickCount;
                    st = 0;
                }
                else if (st == 10)
                {
                    // Trimmed '@' lines replace Identity, and a line that reaches 200 characters
                    // is dropped without changing it.
                    if (b == '\n') { Identity = line.ToString().Trim(); st = 0; }
                    else if (line.Length < 200) line.Append((char)b);
                    else st = 0;
                }
            }
        }

        // Reinicia el temporizador de ACK.
        public void ResetAckTimer() { LastAckTick = Environment.TickCount; }

        public bool Command(string cmd)
        {
            // The command is framed as "#cmd\n" in ASCII.
            return Write(Encoding.ASCII.GetBytes("#" + cmd + "\n"));
        }

        public bool Write(byte[] data)
        {
            lock (_gate)
            {
                if (!Connected) return false;
                // Any write exception records the message and closes the port while the lock is
                // still held.
                try { _sp.Write(data, 0, data.Length); return true; }
                catch (Exception e) { LastError = Port + ": " + e.Message; CloseLocked(); return false; }
            }
        }

        public void Close() { lock (_gate) CloseLocked(); }
        /// <summary>
        /// The caller must hold _gate. Closing the port also makes a blocked ReadByte throw, which
        /// ends the reader loop.
        /// </summary>
        private void CloseLocked()
        {
            _stop = true;
            try { _sp?.Close(); } catch { }
            _sp = null;
            _reader = null;
        }
        public void Dispose() { Close(); }
    }
}
