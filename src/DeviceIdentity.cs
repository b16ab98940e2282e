/*
 * Parses the identification line a unit sends (the "@IXTENIA," tag, a product token, then
 * comma-separated KEY=value fields) into a read-only record. TryParse is the only way to build
 * one: it seeds every saved-state field to -1, then overwrites the fields it recognises. Matches
 * and KindOf compare the product token with DeviceKinds.Token. SameDevice compares IDs. HasSync
 * requires the saved state plus a SYNC capability.
 */
using System;
using System.IO.Ports;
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
    /// <summary>"@IXTENIA,&lt;tipo&gt;,&lt;campo&gt;=&lt;valor&gt;..." do ping de identificação e do HELLO automático do projeto.</summary>
    public sealed class DeviceIdentity {
        public string Product { get; private set; }             // "LAMP" ou "IFLAG"
        public int Protocol { get; private set; }
        public string Firmware { get; private set; }
        public string Hardware { get; private set; }
        public string Caps { get; private set; }
        public int MaxMilliamps { get; private set; }
        public string Raw { get; private set; }
        // O último estado que a unidade aceitou, é de onde vem o que o app
        // mostra quando abre. -1 quando a unidade não informa isso.
        public int LampColor { get; private set; }
        public int LogoColor { get; private set; }
        public int DiscBright { get; private set; }
        public int LogoBright { get; private set; }
        public int Flags { get; private set; }
        public int DiscLeds { get; private set; }
        public string Anim { get; private set; }
        public string DeviceId { get; private set; }

        /// <summary>
        /// Only the ID field is compared, ignoring case, so two identities that both lack an ID
        /// count as the same device.
        /// </summary>
        public bool SameDevice(DeviceIdentity other) {
            if (other == null) return false;
            return string.Equals(DeviceId ?? "", other.DeviceId ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when all five values checked below were reported and SYNC is advertised,
        /// either as a CAPS entry split on comma, space or pipe, or, failing that, anywhere in the
        /// raw line.
        /// </summary>
        public bool HasSync {
            get {
                if (LampColor < 0 || LogoColor < 0 || DiscBright < 0 || LogoBright < 0 || Flags < 0) return false;
                foreach (var c in (Caps ?? "").Split(new char[] { ',', ' ', '|' })) {
                    if (string.Equals(c.Trim(), "SYNC", StringComparison.OrdinalIgnoreCase)) return true;
                }
                return Raw != null && Raw.IndexOf("SYNC", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public bool Matches(DeviceKind kind) {
            return string.Equals(Product, DeviceKinds.Token(kind), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>O tipo que ele se declara ser, ou null.</summary>
        public DeviceKind? KindOf() {
            // Any product token other than these two yields null.
            if (Matches(DeviceKind.Lamp)) return DeviceKind.Lamp;
            if (Matches(DeviceKind.IFlag)) return DeviceKind.IFlag;
            return null;
        }

        /// <summary>Lê a linha do ping; false se não for de um aparelho do projeto.</summary>
        public static bool TryParse(string line, out DeviceIdentity identity) {
            identity = null;
            if (string.IsNullOrEmpty(line)) return false;
            line = line.Trim();
            const string kTag = "@IXTENIA,";
            // The tag may sit anywhere in the line, so any text before it is skipped, while Raw
            // still keeps the whole trimmed line.
            int at = line.IndexOf(kTag, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return false;
            var fields = line.Substring(at + kTag.Length).Split(',');
            if (fields.Length < 1 || string.IsNullOrEmpty(fields[0])) return false;
            // State fields start at -1 so HasSync can tell an absent value from a real zero; PROTO
            // and MAXMA instead stay 0 when absent.
            var d = new DeviceIdentity {
                Product = fields[0].Trim().ToUpperInvariant(),
                Firmware = "", Hardware = "", Caps = "", Raw = line,
                LampColor = -1, LogoColor = -1, DiscBright = -1, LogoBright = -1,
                Flags = -1, DiscLeds = -1, Anim = "", DeviceId = ""
            };
            // Example: "@IXTENIA,lamp,FW=1.2,LAMPC=FF8000" gives Product LAMP, Firmware 1.2 and
            // LampColor 16744448. Pieces with no '=' or an empty key are skipped, and a repeated
            // key keeps its last value.
            for (int i = 1; i < fields.Length; i++) {
                var f = fields[i].Trim();
                int eq = f.IndexOf('=');
                if (eq <= 0) continue;
                var key = f.Substring(0, eq).Trim().ToUpperInvariant();
                var val = f.Substring(eq + 1).Trim();
                switch (key) {
                    case "PROTO": d.Protocol = ParseInt(val); break;
                    case "FW": d.Firmware = val; break;
                    case "HW": d.Hardware = val; break;
                    case "CAPS": d.Caps = val; break;
                    case "MAXMA": d.MaxMilliamps = ParseInt(val); break;
                    // Um campo desconhecido é ignorado, é o mesmo contrato do protocolo.
                    case "LAMPC": d.LampColor = ParseHex(val); break;
                    case "LOGOC": d.LogoColor = ParseHex(val); break;
                    case "DISCB": d.DiscBright = ParseByte(val); break;
                    case "LOGOB": d.LogoBright = ParseByte(val); break;
                    case "FLAGS": d.Flags = ParseByte(val); break;
                    case "LEDS": d.DiscLeds = ParseByte(val); break;
                    // A name LampAnim rejects is stored as empty, the same as no ANIM field.
                    case "ANIM": d.Anim = LampAnim.IsValid(val) ? val.ToUpperInvariant() : ""; break;
                    case "ID": d.DeviceId = val.ToUpperInvariant(); break;
                }
            }
            // identity is set even when the trimmed product token is blank and the method returns
            // false.
            identity = d;
            return d.Product.Length > 0;
        }

        /// <summary>
        /// Accepts exactly six hex digits with no prefix or sign, so results range from 0 to
        /// 0xFFFFFF: "FF8000" gives 16744448 and "FFF" gives -1.
        /// </summary>
        private static int ParseHex(string s) {
            int v;
            return s.Length == 6 && int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out v) ? v : -1;
        }
        // Devolve -1 no formato errado. Um int.Parse cru estouraria.
        private static int ParseByte(string s) {
            int v;
            return int.TryParse(s, out v) && v >= 0 && v <= 255 ? v : -1;
        }
        /// <summary>
        /// Unlike the other helpers, a missing or malformed number yields 0, not -1.
        /// </summary>
        private static int ParseInt(string s) {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }
    }
}
