using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.IO;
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
    /// Os aparelhos Bluetooth LE, para o plugin achar o HM-10.
    ///
    /// SPP e BLE ficam em listas diferentes do Windows, então o que já está pareado como
    /// Bluetooth clássico, com o mesmo endereço, fica de fora desta lista.
    /// </summary>
    public static class BleDevices {
        public const string Prefix = "BLE:";
        private static readonly object Sync = new object();
        private static List<PortInfo> _cache = new List<PortInfo>();
        private static readonly Dictionary<string, string> Ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _at = DateTime.MinValue;
        // O que já identificou a que aparelho pertence. Fica em arquivo, e conta qualquer
        // estado: na reinicialização o aparelho pode não estar aparecendo na lista.
        private static Dictionary<string, KeyValuePair<string, string>> _known;
        private static string KnownFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", "IxteNiaBleDevices.txt"); } }

        private static void LoadKnown() {
            if (_known != null) return;
            _known = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(KnownFile)) return;
                foreach (var line in File.ReadAllLines(KnownFile)) {
                    var parts = line.Split('|');
                    if (parts.Length >= 3 && IsBle(parts[0])) _known[parts[0]] = new KeyValuePair<string, string>(parts[1], parts[2]);
                }
            } catch { }
        }

        private static void SaveKnown() {
            try {
                var lines = new List<string>();
                foreach (var kv in _known) lines.Add(kv.Key + "|" + kv.Value.Key + "|" + kv.Value.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(KnownFile));
                File.WriteAllLines(KnownFile, lines.ToArray());
            } catch { }
        }

        public static bool IsBle(string name) {
            return name != null && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static string IdOf(string name) {
            lock (Sync) { string id; if (Ids.TryGetValue(name, out id)) return id; }
            Candidates(true);
            lock (Sync) { string id; return Ids.TryGetValue(name, out id) ? id : null; }
        }

        // O que vale a pena tentar: o nome do projeto, ou o de uma das placas de Bluetooth
        // serial com o nome que sai de fábrica.
        private static bool LooksSerial(string n) {
            if (string.IsNullOrEmpty(n)) return false;
            var u = n.ToUpperInvariant();
            return u.Contains("IXTENIA") || u.Contains("HC-0") || u.Contains("HC0") || u.Contains("BT05")
                || u.Contains("BT-05") || u.Contains("HM-1") || u.Contains("HM1") || u.Contains("JDY")
                || u.Contains("CC41") || u.Contains("MLT-BT");
        }

        private static string AddrOf(string id) {
            var i = id.LastIndexOf('-');
            return i >= 0 ? id.Substring(i + 1).Replace(":", "").ToUpperInvariant() : "";
        }

        /// <summary>
        /// Os aparelhos BLE pareados que parecem placas seriais, menos os que já são porta
        /// SPP, mais os que já eram conhecidos. A lista vale por 15 segundos.
        /// </summary>
        public static List<PortInfo> Candidates(bool force = false) {
            lock (Sync) { if (!force && (DateTime.UtcNow - _at).TotalSeconds < 15) return new List<PortInfo>(_cache); }
            var found = new List<PortInfo>();
            var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                // O que está pareado como Bluetooth clássico tem o mesmo endereço e já vira porta SPP.
                var paired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var pt = DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true)).AsTask();
                if (pt.Wait(5000)) foreach (var c in pt.Result) paired.Add(AddrOf(c.Id));
                var t = DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)).AsTask();
                if (t.Wait(5000)) {
                    foreach (var c in t.Result) {
                        var addr = AddrOf(c.Id);
                        if (addr.Length != 12 || paired.Contains(addr)) continue;
                        if (!LooksSerial(c.Name)) continue;
                        var port = Prefix + addr;
                        ids[port] = c.Id;
                        found.Add(new PortInfo { Name = port, Label = c.Name + " (Bluetooth LE)", LooksLikeDevice = true, Transport = PortTransport.BluetoothLE });
                    }
                }
            } catch { }
            lock (Sync) {
                LoadKnown();
                var changed = false;
                foreach (var pi in found) {
                    KeyValuePair<string, string> k;
                    var id = ids[pi.Name];
                    if (!_known.TryGetValue(pi.Name, out k) || k.Key != id || k.Value != pi.Label) { _known[pi.Name] = new KeyValuePair<string, string>(id, pi.Label); changed = true; }
                }
                if (changed) SaveKnown();
                // O que está na lista do Windows agora, mais o que a gente já sabia.
                foreach (var kv in _known)
                    if (!ids.ContainsKey(kv.Key)) { ids[kv.Key] = kv.Value.Key; found.Add(new PortInfo { Name = kv.Key, Label = kv.Value.Value, LooksLikeDevice = true, Transport = PortTransport.BluetoothLE }); }
                _cache = found;
                foreach (var kv in ids) Ids[kv.Key] = kv.Value;
                _at = DateTime.UtcNow;
                return new List<PortInfo>(_cache);
            }
        }
    }
}
