using System;
using System.IO.Ports;

namespace User.IxteNia
{
    // ---------- porta ----------

    public enum DeviceKind { Lamp, IFlag }

    /// <summary>
    /// What the plugin needs from a serial link: bytes out, bytes in.
    /// </summary>
    public interface ILinkPort : IDisposable
    {
        bool IsOpen { get; }
        void Write(string text);
        int ReadByte();
        void DiscardInBuffer();
        void Close();
    }

    public enum PortTransport
    {
        Unknown,
        UsbSerial,
        Bluetooth,
        BluetoothIncoming,
        BluetoothLE
    }
}
