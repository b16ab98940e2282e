/*
 * Models a lamp's animation as an 18-byte config carried as hex text, and previews it frame by
 * frame. LampAnim checks and repairs that text: Normalize pads the 24-character form, swaps
 * out-of-range bytes for the default's and maps Lap to Brake; Bytes, Get and Set all go through
 * it. LampAnimPreview.Frame calls Bytes each frame, then fills the LED array and returns the logo
 * colour. Brake, spin, ember and temper state lives in its fields between calls and resets when
 * the config text changes.
 */
using System;
using System.Linq;
using System.Text;

namespace User.IxteNia
{
    /// <summary>
    /// The animation-lamp config, per trigger state. 36 hex characters, two per value:
    /// kind, speed, strength, interval, cool, var, logo, flags, rotate, sleep, lamp brightness,
    /// dots, accent A (bytes 12..14), accent B (bytes 15..17).
    /// Only IsValid rejects a string: a 24-character config pads with the default, and a byte
    /// out of its bounds falls back to the default's.
    /// </summary>
    public static class LampAnim
    {
        /// <summary>
        /// Count is the byte length of a full config (36 hex characters); OldCount is that of the
        /// 24-character form.
        /// </summary>
        public const int Count = 18;
        public const int OldCount = 12;

        /// <summary>The fallback config.</summary>
        public const string Default = "0080C806195000010A00FF02FFA000FF0000";

        /// <summary>
        /// Byte positions in the config; SpinA and SpinB each start three bytes read as red, green,
        /// blue.
        /// </summary>
        public const int Kind = 0, Speed = 1, Strength = 2, Interval = 3, Cool = 4, Var = 5,
            Logo = 6, Flags = 7, Rotate = 8, Sleep = 9, LampBright = 10, Dots = 11,
            SpinA = 12, SpinB = 15;

        public const int Static = 0, Brake = 1, Lap = 2, Spin = 3, Ember = 4, Temper = 5,
            Breathe = 6;

        /// <summary>The kinds' display names, indexed by kind.</summary>
        public static readonly string[] KindNames =
        {
            "Cor fixa", "Freadas em loop", "Volta rápida", "Disco girando", "Brasa",
            "Cores de têmpera", "Respiração"
        };

        /// <summary>The kinds the picker offers, in its order.</summary>
        public static readonly int[] Shown = { Static, Brake, Spin, Ember, Temper, Breathe };

        // A byte outside these bounds falls back to the default's.
        static readonly byte[] Min = { 0, 1, 0, 1, 3, 0, 0, 0, 1, 0, 1, 1, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Dots is held to 1..4, so Spin never divides by a zero arm count, and Cool to 3..80, so
        /// BrakeTick's cooling divisor is at least 300 ms.
        /// </summary>
        static readonly byte[] Max = { 6, 255, 255, 60, 80, 255, 3, 7, 60, 240, 255, 4, 255, 255, 255, 255, 255, 255 };

        /// <summary>
        /// Bits of the Flags byte; FlagOwnBright makes Frame use the LampBright byte instead of the
        /// caller's level.
        /// </summary>
        public const int FlagStart = 1, FlagRotate = 2, FlagOwnBright = 4;

        /// <summary>
        /// Null, a wrong length or any non-hex character fails; upper and lower case both pass.
        /// </summary>
        public static bool IsValid(string hex) =>
            hex != null && (hex.Length == 36 || hex.Length == 24) && hex.All(System.Uri.IsHexDigit);

        public static string Normalize(string hex)
        {
            if (!IsValid(hex)) return Default;
            // Appends the default's bytes 12..17, so an old config gets the default accents.
            if (hex.Length == 24) hex += Default.Substring(24);
            var b = Raw(hex);
            var d = Raw(Default);
            for (int i = 0; i < Count; i++)
                if (b[i] < Min[i] || b[i] > Max[i]) b[i] = d[i];
            // Lap is within Kind's bounds but is turned into Brake here, so Bytes never yields
            // Lap.
            if (b[Kind] == Lap) b[Kind] = Brake;
            // Output is always 36 uppercase hex characters.
            return Hex(b);
        }

        public static byte[] Bytes(string hex) => Raw(Normalize(hex));
        public static int Get(string hex, int index) => Bytes(hex)[index];

        public static string Set(string hex, int index, int value)
        {
            var b = Bytes(hex);
            // The value is clamped rather than rejected: Set(cfg, Dots, 9) stores 4.
            b[index] = (byte)Math.Max(Min[index], Math.Min(Max[index], value));
            return Hex(b);
        }

        static byte[] Raw(string hex)
        {
            var b = new byte[Count];
            // Reads exactly 36 characters, so it is only given normalized text or Default.
            for (int i = 0; i < Count; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        static string Hex(byte[] b)
        {
            var sb = new StringBuilder(Count * 2);
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// A local model of the lamp animations, for the editor's preview.
    /// </summary>
    internal sealed class LampAnimPreview
    {
        /// <summary>
        /// State carried between Frame calls: _heat is the brake level 0..255, _phase is 0 rest, 1
        /// rise, 2 hold, and _until is a deadline on the _now clock in milliseconds.
        /// </summary>
        readonly Random _rnd = new Random();
        double _heat;
        int _phase;
        double _until;
        double _from, _target, _rise = 2000;
        /// <summary>
        /// One heat value per LED for Ember, so the LED array must hold at most 60 entries.
        /// </summary>
        double[] _ember = new double[60];
        int _lapStep;
        double _spin, _temper;
        double _now;
        string _cfg = "";

        static readonly int[] LapStr = { 255, 90, 200, 60, 230, 140, 110, 180 };
        static readonly int[] LapGap = { 30, 14, 22, 10, 26, 16, 12, 20 };

        static readonly int[] HeatPal =
        {
            0, 16732160, 16730624, 16729344, 16727808, 16726272, 16724736, 16723456,
            16721920, 16720384, 16719104, 16717568, 16716032, 16714496, 16713216, 16711680
        };

        static readonly int[] EmberPal =
        {
            524288, 2097152, 4194304, 6292480, 8390656, 10489856, 12589056, 14688768,
            16720896, 16721920, 16722944, 16723968, 16724992, 16726016, 16727040, 16728064
        };

        /// <summary>
        /// Its first and last entries are equal, so Temper's wrapped sweep has no seam.
        /// </summary>
        static readonly int[] TemperPal =
        {
            16756800, 16751136, 16744448, 14704640, 12599312, 10496064, 8394880, 6295728,
            3152096, 2109695, 2121983, 3182847, 6332640, 10526864, 14723168, 16756800
        };

        public int Heat => (int)_heat;

        /// <summary>
        /// Colours are packed 0xRRGGBB. Fills every entry of leds for the current kind and returns
        /// the logo colour, 0 when logo is 0. dtMs is the time since the last call and drives all
        /// motion.
        /// </summary>
        public int Frame(string cfg, int lamp, int logo, int level, double dtMs, int[] leds)
        {
            var c = LampAnim.Bytes(cfg);
            // A change in the config text restarts the brake cycle, first press 900 ms later;
            // ember, spin and temper state carry on.
            if (cfg != _cfg) { _cfg = cfg; _heat = 0; _phase = 0; _until = _now + 900; _lapStep = 0; }
            _now += dtMs;
            int n = leds.Length;
            int kind = c[LampAnim.Kind];
            int eff = (c[LampAnim.Flags] & LampAnim.FlagOwnBright) != 0 ? c[LampAnim.LampBright] : level;
            int ledBright = 255;

            switch (kind)
            {
                case LampAnim.Brake:
                    BrakeTick(c, kind, dtMs);
                    int heat = (int)_heat;
                    // Heat indexes HeatPal without wrap, so full heat holds the last entry; the
                    // logo line maps heat 0 to 40 and 255 to 255.
                    int col = Pal(HeatPal, heat, eff, false);
                    for (int i = 0; i < n; i++) leds[i] = col;
                    // The logo's brightness follows the heat.
                    ledBright = 40 + heat * 215 / 255;
                    break;

                case LampAnim.Spin:
                    double sp = c[LampAnim.Speed];
                    // Moves Speed/256 turns per second: with 60 LEDs and Speed 128 the head covers
                    // 30 LEDs a second.
                    _spin = (_spin + n * sp * dtMs / 1000 / 256) % n;
                    int accentA = (c[LampAnim.SpinA] << 16) | (c[LampAnim.SpinA + 1] << 8) | c[LampAnim.SpinA + 2];
                    int accentB = (c[LampAnim.SpinB] << 16) | (c[LampAnim.SpinB + 1] << 8) | c[LampAnim.SpinB + 2];
                    // Background is accent B at about eff*18/255 of full, e.g. 18/255 at eff 255.
                    int dimS = Ui.Scale(accentB, eff * 0x12 / 255 / 255.0);
                    for (int i = 0; i < n; i++) leds[i] = dimS;
                    int arms = c[LampAnim.Dots];
                    // With 60 LEDs and 2 arms, 60/2/2 = 15 clamps to a 12-LED trail.
                    int trail = Math.Max(3, Math.Min(12, n / arms / 2));
                    for (int a = 0; a < arms; a++)
                    {
                        int head = (int)_spin + a * n / arms;
                        for (int t = 0; t < trail; t++)
                        {
                            // The double modulo keeps the index in 0..n-1 when the trail runs back
                            // past LED 0.
                            int i = ((head - t) % n + n) % n;
                            int f = t * 255 / (trail - 1);
                            int px0 = Ui.Scale(Blend(accentA, accentB, f),
                                eff * (255 - f * 220 / 255) / 255.0 / 255);
                            // Keeps the brighter of the trail pixel and what is already there, so
                            // overlapping arms never darken each other.
                            if (Sum(px0) > Sum(leds[i])) leds[i] = px0;
                        }
                    }
                    break;

                case LampAnim.Ember:
                    // Rates are per 25 ms, scaled by adv so frame length does not change the pace.
                    double adv = dtMs / 25.0;
                    int rate = 2 + c[LampAnim.Speed] / 40;
                    for (int i = 0; i < n; i++)
                        _ember[i] = Math.Max(0, _ember[i] - _rnd.Next(rate) * adv);
                    // Spark chance per 25 ms is (20 + Strength/3)/256, about 41% at Strength 255.
                    if (_rnd.Next(256) < (20 + c[LampAnim.Strength] / 3) * adv)
                    {
                        int pos = _rnd.Next(n);
                        _ember[pos] = Math.Min(255, _ember[pos] + _rnd.Next(120, 255));
                    }
                    // Original values of the first and previous LED are saved so the 1-2-1 ring
                    // blur reads unblurred neighbours.
                    double first = _ember[0];
                    double prev = _ember[n - 1];
                    double sum = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double next = i + 1 < n ? _ember[i + 1] : first;
                        double cur = _ember[i];
                        _ember[i] = (prev + cur * 2 + next) / 4;
                        prev = cur;
                        sum += _ember[i];
                        // The +40 offset keeps even cold LEDs on a lit palette entry.
                        leds[i] = Pal(EmberPal, Math.Min(255, (int)_ember[i] + 40), eff, true);
                    }
                    // Average ember heat maps the logo brightness onto 120..255.
                    ledBright = 120 + (int)(sum / n) * 135 / 255;
                    break;

                case LampAnim.Temper:
                    // Advances Speed/2048 palette steps per ms: Speed 128 goes round all 256 in
                    // about 4.1 s.
                    _temper = (_temper + c[LampAnim.Speed] * dtMs / 8.0 / 256) % 256;
                    for (int i = 0; i < n; i++)
                        leds[i] = Pal(TemperPal, (i * 256 / n + (int)_temper) & 255, eff, true);
                    break;

                case LampAnim.Breathe:
                    // Speed 255 gives a 1500 ms breath, Speed 0 gives 9150 ms.
                    double period = 1500 + (255 - c[LampAnim.Speed]) * 30;
                    double ph = (_now % period) / period;
                    double b = (1 - Math.Cos(ph * 2 * Math.PI)) / 2;
                    // Strength sets the swing: 255 breathes from 0 to 255, 0 stays at 255.
                    int floor = 255 - c[LampAnim.Strength];
                    int lb = floor + (int)(b * (255 - floor));
                    int px = Ui.Scale(lamp, eff * lb / 255 / 255.0);
                    for (int i = 0; i < n; i++) leds[i] = px;
                    ledBright = lb;
                    break;

                // Kind is 0..6 after Normalize, with Lap removed, so only Static reaches this
                // case.
                default:
                    int st = Ui.Scale(lamp, eff / 255.0);
                    for (int i = 0; i < n; i++) leds[i] = st;
                    break;
            }

            if (logo == 0) return 0;
            switch (c[LampAnim.Logo])
            {
                // Follows the animation's ledBright, which stays 255 for Static, Spin and Temper.
                case 1: return Ui.Scale(logo, ledBright / 255.0);
                case 2:
                    // Two flashes in each 1200 ms, fading from 255 over 0..199 and 260..459 ms,
                    // otherwise resting at 55.
                    int ph2 = (int)(_now % 1200);
                    int up = 55;
                    if (ph2 < 200) up = 255 - ph2;
                    else if (ph2 >= 260 && ph2 < 460) up = 255 - (ph2 - 260);
                    return Ui.Scale(logo, Math.Max(55, up) / 255.0);
                case 3:
                    int v = Math.Max((logo >> 16) & 255, Math.Max((logo >> 8) & 255, logo & 255));
                    // Hue cycles every 10.24 s at the brightness of the logo's strongest channel.
                    return Hsv((_now / 40.0 % 256) / 256, v / 255.0);
                default: return logo;
            }
        }

        // ---- Freadas em loop: rest, rise, hold ----
        void BrakeTick(byte[] c, int kind, double dt)
        {
            int speed = c[LampAnim.Speed];
            switch (_phase)
            {
                case 0: // dim across the rest
                    // Cooling from 255 to 0 takes Cool*100 ms, e.g. Cool 6 gives 600 ms.
                    _heat = Math.Max(0, _heat - 255 * dt / (c[LampAnim.Cool] * 100.0));
                    if (_now >= _until)
                    {
                        double lvl = kind == LampAnim.Lap
                            ? LapStr[_lapStep]
                            : c[LampAnim.Strength] * (255 - _rnd.Next(c[LampAnim.Var] / 2 + 1)) / 255.0;
                        _target = Math.Max(40, lvl);
                        _from = _heat;
                        // Speed 128 gives a 2048 ms rise, and never less than 100 ms.
                        _rise = Math.Max(100, speed * 16.0);
                        _phase = 1;
                        _until = _now + _rise;
                    }
                    break;
                case 1: // rise at the speed knob's pace
                    double rem = _until - _now;
                    // Holds 200 + 2*target ms, e.g. 600 ms at 200; a start already above target
                    // jumps straight to hold.
                    if (rem <= 0 || _from >= _target) { _heat = _target; _phase = 2; _until = _now + 200 + _target * 2; }
                    else _heat = _target - (_target - _from) * rem / _rise;
                    break;
                default: // hold, then next time
                    if (_now >= _until)
                    {
                        _phase = 0;
                        if (kind == LampAnim.Lap)
                        {
                            _until = _now + LapGap[_lapStep] * 100.0 * 128 / speed;
                            _lapStep = (_lapStep + 1) & 7;
                        }
                        else
                        {
                            int var = c[LampAnim.Var];
                            // Var 80 scales Interval seconds by 216/256..296/256, so Interval 6
                            // waits about 5.1 to 6.9 s.
                            _until = _now + c[LampAnim.Interval] * 1000 * (256 - var / 2 + _rnd.Next(var / 2 + 1) * 2) / 256.0;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Channel sum, a rough brightness for Spin's comparison.
        /// </summary>
        static int Sum(int c) => ((c >> 16) & 255) + ((c >> 8) & 255) + (c & 255);

        // ---- the palettes: Pal(index, bright) = pal[index>>4] blended toward the next entry
        // by the four low bits; with wrap the last entry blends toward the first. ----
        static int Pal(int[] pal, int index, int bright, bool wrap)
        {
            index &= 255;
            int seg = index >> 4, f = index & 0x0F;
            int a = pal[seg];
            // Example: index 0x37 takes entry 3 blended 112/255 toward entry 4; without wrap the
            // top segment stays flat on entry 15.
            int b = seg < 15 ? pal[seg + 1] : (wrap ? pal[0] : a);
            int step = (seg < 15 || wrap) ? f << 4 : 0;
            return Ui.Scale(Blend(a, b, step), bright / 255.0);
        }

        static int Blend(int a, int b, int amt)
        {
            // amt 0 gives a, 255 gives b, each channel mixed in integer arithmetic.
            Func<int, int> ch = sh => (((a >> sh) & 255) * (255 - amt) + ((b >> sh) & 255) * amt) / 255;
            return ch(16) << 16 | ch(8) << 8 | ch(0);
        }

        static int Hsv(double h, double v)
        {
            // Fully saturated hue to RGB: h 0 gives r 1, g 0, b 0 after clamping, pure red scaled
            // by v.
            double r = Math.Abs(h * 6 - 3) - 1, g = 2 - Math.Abs(h * 6 - 2), b = 2 - Math.Abs(h * 6 - 4);
            Func<double, int> q = x => (int)(Math.Max(0, Math.Min(1, x)) * v * 255);
            return q(r) << 16 | q(g) << 8 | q(b);
        }
    }
}
