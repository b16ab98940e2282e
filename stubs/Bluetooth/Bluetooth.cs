// Stand-in da API de Bluetooth LE do Windows (WinRT), cujo pacote de metadados para o net48 não é
// servido aqui: só os tipos e membros que BleDevices.cs e BlePort.cs chamam. Faz o papel de um
// computador sem adaptador Bluetooth LE: nenhum aparelho é achado (FindAllAsync não lista nada,
// FromIdAsync dá null), então BlePort.Open falha com a mensagem dele.
using System;
using System.Collections.Generic;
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

        // Sem adaptador: a lista vem sempre vazia.
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        { return new Done<DeviceInformationCollection>(new DeviceInformationCollection()); }
    }

    public sealed class DeviceInformationCollection : List<DeviceInformation> { }

    public sealed class DeviceInformationPairing
    {
        public bool IsPaired { get; private set; }
        public DeviceInformationCustomPairing Custom { get; private set; }
        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync() { return new Done<DeviceUnpairingResult>(new DeviceUnpairingResult()); }
    }

    public sealed class DeviceInformationCustomPairing
    {
        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        { return new Done<DevicePairingResult>(new DevicePairingResult { Status = DevicePairingResultStatus.Failed }); }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        public DevicePairingKinds PairingKind { get; private set; }
        public void Accept() { }
        public void Accept(string pin) { }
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

    public enum BluetoothConnectionStatus { Disconnected }

    public sealed class BluetoothDeviceId { }

    public sealed class BluetoothLEPreferredConnectionParameters
    {
        public static BluetoothLEPreferredConnectionParameters ThroughputOptimized { get { return new BluetoothLEPreferredConnectionParameters(); } }
    }

    public static class BluetoothDevice
    {
        public static string GetDeviceSelectorFromPairingState(bool pairingState) { return "Bluetooth:" + pairingState; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        public DeviceInformation DeviceInformation { get; private set; }
        public BluetoothDeviceId BluetoothDeviceId { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState) { return "BluetoothLE:" + pairingState; }

        // Sem adaptador: nenhum aparelho abre.
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId) { return new Done<BluetoothLEDevice>(null); }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        { return new Done<GattDeviceServicesResult>(new GattDeviceServicesResult()); }

        public void RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters parameters) { }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    public enum GattClientCharacteristicConfigurationDescriptorValue { Notify }

    public enum GattWriteOption { WriteWithResponse }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; private set; } = GattCommunicationStatus.Unreachable;
        public IReadOnlyList<GattDeviceService> Services { get; private set; } = new GattDeviceService[0];
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; private set; } = GattCommunicationStatus.Unreachable;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; } = new GattCharacteristic[0];
    }

    public sealed class GattDeviceService : IDisposable
    {
        public Guid Uuid { get; private set; }
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        { return new Done<GattCharacteristicsResult>(new GattCharacteristicsResult()); }
        public void Dispose() { }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; private set; }
    }

    public sealed class GattCharacteristic
    {
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        { return new Done<GattCommunicationStatus>(GattCommunicationStatus.Unreachable); }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        { return new Done<GattCommunicationStatus>(GattCommunicationStatus.Unreachable); }
    }

    public sealed class GattSession : IDisposable
    {
        public bool MaintainConnection { get; set; }
        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) { return new Done<GattSession>(null); }
        public void Dispose() { }
    }
}
