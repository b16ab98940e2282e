// Stand-in da API de Bluetooth LE do Windows (WinRT), cujo pacote de metadados para o net48 não é
// servido aqui: só os tipos e membros que BleDevices.cs e BlePort.cs chamam. Faz o papel de um
// computador sem adaptador Bluetooth LE: nenhum aparelho é achado (FindAllAsync não lista nada,
// FromIdAsync dá null), então BlePort.Open falha com a mensagem dele.
// Com a variável de ambiente IXTENIA_BLE_PORT apontando uma porta serial (o pty de uma placa de
// mentira), o computador tem um aparelho Bluetooth LE pareado, "IxteNia Glow Disc": o serviço
// FFE0 dele tem a característica FFE1, cada WriteValueAsync vai para essa porta e o que a porta
// responde volta em notificações ValueChanged de até 20 bytes (como um HM-10).
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { TResult GetResults(); }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    // Uma operação que já terminou com o resultado dela.
    internal sealed class Done<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult _result;
        public Done(TResult result) { _result = result; }
        public TResult GetResults() { return _result; }
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// Always reports false in this stub, unlike Windows, where IsMethodPresent returns true
        /// when the named method exists in the installed metadata.
        /// </summary>
        public static bool IsMethodPresent(string typeName, string methodName) { return false; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// The task here is already complete and comes from GetResults at once, whereas the real
        /// AsTask wraps an operation that may still be running.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return Task.FromResult(source.GetResults()); }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        private sealed class ByteBuffer : IBuffer
        {
            public readonly byte[] Data;
            public ByteBuffer(byte[] data) { Data = data; }
        }

        public static IBuffer AsBuffer(this byte[] source) { return new ByteBuffer(source); }

        /// <summary>
        /// Only buffers made by AsBuffer in this stub can be converted, while the real ToArray
        /// accepts any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) { return (byte[])((ByteBuffer)source).Data.Clone(); }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public DeviceInformationPairing Pairing { get; private set; }

        // O aparelho de IXTENIA_BLE_PORT, quando existe.
        internal static DeviceInformation StandIn()
        {
            return BluetoothLEDevice.StandInPort == null ? null
                : new DeviceInformation { Id = BluetoothLEDevice.StandInId, Name = "IxteNia Glow Disc", Pairing = new DeviceInformationPairing() };
        }

        // Sem adaptador a lista vem vazia; com o aparelho de mentira, ele está na lista dos LE pareados (e não na do clássico).
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            var all = new DeviceInformationCollection();
            DeviceInformation d = StandIn();
            if (d != null && d.Pairing.IsPaired && aqsFilter == BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)) all.Add(d);
            return new Done<DeviceInformationCollection>(all);
        }
    }

    public sealed class DeviceInformationCollection : List<DeviceInformation> { }

    public sealed class DeviceInformationPairing
    {
        internal static volatile bool Paired = true;   // o pareamento do aparelho de mentira é do computador

        public bool IsPaired { get { return Paired; } }
        public DeviceInformationCustomPairing Custom { get; private set; } = new DeviceInformationCustomPairing();
        /// <summary>
        /// Unpairing here only clears one static flag shared by every DeviceInformationPairing,
        /// instead of removing the pairing of this device from Windows.
        /// </summary>
        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync() { Paired = false; return new Done<DeviceUnpairingResult>(new DeviceUnpairingResult()); }
    }

    public sealed class DeviceInformationCustomPairing
    {
        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        // Pareia quando quem pediu aceita a confirmação.
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        {
            // minProtectionLevel is ignored in this stub, while Windows refuses pairings below the
            // requested protection level.
            if (DeviceInformationPairing.Paired) return new Done<DevicePairingResult>(new DevicePairingResult { Status = DevicePairingResultStatus.AlreadyPaired });
            var request = new DevicePairingRequestedEventArgs { PairingKind = DevicePairingKinds.ConfirmOnly };
            if (PairingRequested != null && (pairingKindsSupported & DevicePairingKinds.ConfirmOnly) != 0) PairingRequested(this, request);
            DeviceInformationPairing.Paired = request.Accepted;
            return new Done<DevicePairingResult>(new DevicePairingResult { Status = request.Accepted ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.Failed });
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal bool Accepted;
        public DevicePairingKinds PairingKind { get; internal set; }
        public void Accept() { Accepted = true; }
        /// <summary>
        /// The PIN is ignored here, while in Windows it is passed on to the pairing.
        /// </summary>
        public void Accept(string pin) { Accepted = true; }
    }

    [Flags]
    public enum DevicePairingKinds { ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

    public enum DevicePairingProtectionLevel { None }

    public enum DevicePairingResultStatus { Paired, AlreadyPaired, Failed }

    public sealed class DevicePairingResult { public DevicePairingResultStatus Status { get; internal set; } }

    public sealed class DeviceUnpairingResult { }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public sealed class BluetoothDeviceId { }

    public sealed class BluetoothLEPreferredConnectionParameters
    {
        public static BluetoothLEPreferredConnectionParameters ThroughputOptimized { get { return new BluetoothLEPreferredConnectionParameters(); } }
    }

    public static class BluetoothDevice
    {
        /// <summary>
        /// The selector here is a plain marker string, while Windows returns an AQS query string
        /// for device enumeration.
        /// </summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState) { return "Bluetooth:" + pairingState; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal const string StandInId = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-d0:39:72:a1:b2:c3";
        internal static string StandInPort { get { string p = Environment.GetEnvironmentVariable("IXTENIA_BLE_PORT"); return string.IsNullOrEmpty(p) ? null : p; } }

        private SerialPort _port;      // o lado serial do aparelho (a placa), aberto na primeira conversa
        private bool _disposed;

        public DeviceInformation DeviceInformation { get; private set; }
        public BluetoothDeviceId BluetoothDeviceId { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get { return _port != null && _port.IsOpen ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; } }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState) { return "BluetoothLE:" + pairingState; }

        // Sem adaptador nenhum aparelho abre; com o de mentira, só ele.
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            DeviceInformation d = DeviceInformation.StandIn();
            return new Done<BluetoothLEDevice>(d != null && deviceId == d.Id ? new BluetoothLEDevice { DeviceInformation = d, BluetoothDeviceId = new BluetoothDeviceId() } : null);
        }

        /// <summary>
        /// cacheMode is ignored, and one FFE0 service with Success always comes back, even when the
        /// board is not connected, unlike Windows, which can report failure.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        { return new Done<GattDeviceServicesResult>(new GattDeviceServicesResult(new GattDeviceService(this))); }

        /// <summary>
        /// Does nothing in this stub, while Windows sends the request to the device.
        /// </summary>
        public void RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters parameters) { }

        // A porta da placa; as respostas dela viram notificações para quem pediu.
        internal SerialPort Port(Action<byte[]> notify)
        {
            lock (this)
            {
                if (_disposed) throw new ObjectDisposedException("BluetoothLEDevice");
                if (_port != null) return _port;
                var sp = new SerialPort(StandInPort, 9600) { ReadTimeout = 100 };
                sp.Open();
                _port = sp;
                new Thread(() => ReadLoop(sp, notify)) { IsBackground = true, Name = "Bluetooth LE" }.Start();
                return sp;
            }
        }

        private void ReadLoop(SerialPort sp, Action<byte[]> notify)
        {
            var buf = new byte[20];   // uma notificação leva até 20 bytes
            while (sp.IsOpen)
            {
                int n;
                try { n = sp.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch { break; }
                var value = new byte[n];
                Buffer.BlockCopy(buf, 0, value, 0, n);
                notify(value);
            }
            // A placa sumiu: o aparelho desconecta e avisa.
            lock (this) { if (_port != sp) return; _port = null; }
            try { sp.Close(); } catch { }
            var handler = ConnectionStatusChanged;
            if (handler != null) handler(this, null);
        }

        public void Dispose()
        {
            SerialPort sp;
            lock (this) { sp = _port; _port = null; _disposed = true; }
            try { if (sp != null) sp.Close(); } catch { }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    public enum GattClientCharacteristicConfigurationDescriptorValue { Notify }

    public enum GattWriteOption { WriteWithResponse }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattDeviceService> Services { get; private set; }
        internal GattDeviceServicesResult(params GattDeviceService[] services) { Status = GattCommunicationStatus.Success; Services = services; }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
        internal GattCharacteristicsResult(params GattCharacteristic[] characteristics) { Status = GattCommunicationStatus.Success; Characteristics = characteristics; }
    }

    // O serviço FFE0 do aparelho, com a característica de dados FFE1.
    public sealed class GattDeviceService : IDisposable
    {
        private static readonly Guid Ffe0 = new Guid("0000ffe0-0000-1000-8000-00805f9b34fb");
        private static readonly Guid Ffe1 = new Guid("0000ffe1-0000-1000-8000-00805f9b34fb");
        private readonly BluetoothLEDevice _dev;

        internal GattDeviceService(BluetoothLEDevice dev) { _dev = dev; Uuid = Ffe0; }

        public Guid Uuid { get; private set; }
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        { return new Done<GattCharacteristicsResult>(characteristicUuid == Ffe1 ? new GattCharacteristicsResult(new GattCharacteristic(_dev)) : new GattCharacteristicsResult()); }
        /// <summary>
        /// Releases nothing here, unlike the real service, which frees its GATT handle.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice _dev;
        internal GattCharacteristic(BluetoothLEDevice dev) { _dev = dev; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        private void Notify(byte[] value)
        {
            var handler = ValueChanged;
            if (handler != null) handler(this, new GattValueChangedEventArgs { CharacteristicValue = value.AsBuffer() });
        }

        // Ligar as notificações conecta o aparelho (abre a porta da placa).
        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            try { _dev.Port(Notify); return new Done<GattCommunicationStatus>(GattCommunicationStatus.Success); }
            catch { return new Done<GattCommunicationStatus>(GattCommunicationStatus.Unreachable); }
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            try
            {
                byte[] data = value.ToArray();
                _dev.Port(Notify).Write(data, 0, data.Length);
                return new Done<GattCommunicationStatus>(GattCommunicationStatus.Success);
            }
            catch { return new Done<GattCommunicationStatus>(GattCommunicationStatus.Unreachable); }
        }
    }

    public sealed class GattSession : IDisposable
    {
        /// <summary>
        /// Setting this has no effect in the stub, unlike Windows, which keeps the link up while it
        /// is true.
        /// </summary>
        public bool MaintainConnection { get; set; }
        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) { return new Done<GattSession>(deviceId != null ? new GattSession() : null); }
        public void Dispose() { }
    }
}
