using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace User.IxteNia
{
    /// <summary>Uma porta serial do computador, como aparece nos chips de porta da aba.</summary>
    public sealed class PortInfo
    {
        public string Name = "";
        public string Label = "";            // o texto depois do nome no chip
        public bool LooksLikeDevice;
        public PortTransport Transport = PortTransport.Unknown;
    }

    /// <summary>
    /// As portas seriais do computador e o que já se sabe de cada uma enquanto o SimHub roda:
    /// que produto IxteNia respondeu nela, se é de outro produto (a barra do Horizon) ou se ficou
    /// muda. A lista fica guardada por um tempo curto; os links, os temporizadores e as abas
    /// perguntam ao mesmo tempo.
    /// </summary>
    public static class Ports
    {
        private const double KeepSeconds = 3.0;

        private static readonly object Sync = new object();
        private static List<PortInfo> _list = new List<PortInfo>();
        private static DateTime _readAt = DateTime.MinValue;
        private static string _names;
        private static readonly Dictionary<string, DeviceKind> Products = new Dictionary<string, DeviceKind>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Others = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Silent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A lista já foi lida pelo menos uma vez.</summary>
        public static bool Known { get { lock (Sync) return _names != null; } }

        /// <summary>Sobe sempre que o conjunto de nomes de porta muda entre duas leituras.</summary>
        public static int Version { get; private set; }

        /// <summary>As portas do computador; lê de novo quando a lista guardada venceu ou com force.</summary>
        public static List<PortInfo> List(bool force = false)
        {
            lock (Sync)
            {
                if (!force && _names != null && (DateTime.UtcNow - _readAt).TotalSeconds < KeepSeconds)
                    return new List<PortInfo>(_list);
            }

            string[] names;
            try { names = SerialPort.GetPortNames(); } catch { names = new string[0]; }
            // A lista de aparelhos do Windows diz quem é cabo USB e quem é Bluetooth de saída.
            var usb = new HashSet<string>(AmbiLink.UsbPorts(), StringComparer.OrdinalIgnoreCase);
            var bluetooth = new HashSet<string>(AmbiLink.BluetoothOutPorts(), StringComparer.OrdinalIgnoreCase);

            var list = new List<PortInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                PortTransport t = usb.Contains(name) ? PortTransport.UsbSerial
                                : bluetooth.Contains(name) ? PortTransport.Bluetooth : PortTransport.Unknown;
                list.Add(new PortInfo
                {
                    Name = name,
                    Label = t == PortTransport.UsbSerial ? "cabo USB" : t == PortTransport.Bluetooth ? "Bluetooth" : "porta serial",
                    LooksLikeDevice = t != PortTransport.Unknown,
                    Transport = t
                });
            }
            var sorted = new List<string>(seen);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            string joined = string.Join(";", sorted.ToArray());

            lock (Sync)
            {
                if (_names != null && joined != _names)
                {
                    Version++;
                    Silent.Clear();   // plugaram ou tiraram algo: as portas mudas valem de novo
                }
                _names = joined;
                _list = list;
                _readAt = DateTime.UtcNow;
                return new List<PortInfo>(_list);
            }
        }

        /// <summary>
        /// Lê a lista agora e devolve as portas a tentar, numa lista nova que o chamador pode mudar:
        /// com porta manual, só ela; senão USB, depois as desconhecidas e, se permitido, Bluetooth.
        /// </summary>
        public static List<PortInfo> CandidatesBlocking(string manual, bool allowBluetooth)
        {
            return Candidates(List(true), manual, allowBluetooth);
        }

        /// <summary>A lista de CandidatesBlocking teria alguma porta? Usa a lista guardada, sem esperar.</summary>
        public static bool HasCandidate(string manual, bool allowBluetooth)
        {
            List<PortInfo> kept;
            lock (Sync) kept = new List<PortInfo>(_list);
            return Candidates(kept, manual, allowBluetooth).Count > 0;
        }

        private static List<PortInfo> Candidates(List<PortInfo> list, string manual, bool allowBluetooth)
        {
            var result = new List<PortInfo>();
            string m = (manual ?? "").Trim();
            if (m.Length > 0)
            {
                PortInfo found = list.Find(p => string.Equals(p.Name, m, StringComparison.OrdinalIgnoreCase));
                result.Add(found ?? new PortInfo { Name = m, Label = m, Transport = PortTransport.Unknown });
                return result;
            }
            foreach (PortTransport t in new[] { PortTransport.UsbSerial, PortTransport.Unknown, PortTransport.Bluetooth })
            {
                if (t == PortTransport.Bluetooth && !allowBluetooth) continue;
                foreach (PortInfo p in list)
                    if (p.Transport == t && !IsOther(p.Name)) result.Add(p);
            }
            return result;
        }

        public static void NoteProduct(string name, DeviceKind kind) { lock (Sync) Products[name] = kind; }

        public static DeviceKind? KnownProduct(string name)
        {
            DeviceKind k;
            lock (Sync) return Products.TryGetValue(name ?? "", out k) ? k : (DeviceKind?)null;
        }

        /// <summary>Porta que outro produto IxteNia segura (a barra do Horizon).</summary>
        public static void NoteOther(string name) { lock (Sync) Others.Add(name ?? ""); }
        public static bool IsOther(string name) { lock (Sync) return Others.Contains(name ?? ""); }

        /// <summary>Porta com fio onde ninguém respondeu: fica de lado até "Procurar" ou até as portas mudarem.</summary>
        public static void NoteSilent(string name) { lock (Sync) Silent.Add(name ?? ""); }
        public static bool IsParked(string name) { lock (Sync) return Silent.Contains(name ?? ""); }
        public static void ForgetSilence() { lock (Sync) Silent.Clear(); }
    }
}
