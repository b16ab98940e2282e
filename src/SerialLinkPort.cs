/*
 * Adapts a caller-supplied SerialPort to ILinkPort by forwarding each call unchanged, so its
 * exceptions surface directly, and Dispose disposes that wrapped port.
 */
using System;
using System.IO.Ports;

namespace User.IxteNia {
    public sealed class SerialLinkPort : ILinkPort, IDisposable {
        private readonly SerialPort _p;
        public SerialLinkPort(SerialPort p) { _p = p; }
        public bool IsOpen { get { return _p.IsOpen; } }
        public void Write(string text) { _p.Write(text); }
        public int ReadByte() { return _p.ReadByte(); }
        public void DiscardInBuffer() { _p.DiscardInBuffer(); }
        public void Close() { _p.Close(); }
        public void Dispose() { _p.Dispose(); }
    }
}
