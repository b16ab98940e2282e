using System;

namespace User.IxteNia
{
    public struct AmbiGameState
    {
        public double Rpm, Throttle, Brake, Speed;
        public IFlagKind Flag;
        public int Sides;   // IFlagSpotterSide
        public int Level;   // 0, 1 = amarelo, 2 = vermelho (spotter)
    }

    public static class AmbiTelemetry
    {
        public const int ShowRpm = 0, ShowPedals = 1, ShowSpeed = 2;

        static readonly byte[] Green = { 0, 255, 40 };
        static readonly byte[] Amber = { 255, 150, 0 };
        static readonly byte[] Red = { 255, 0, 0 };
        static readonly byte[] Cyan = { 0, 170, 255 };
        const double ShiftAt = 0.98;
        const double SpotterEnd = 0.15;   // cada lado: o último 15% do lado
        const int BlinkMs = 125;

        // background for one tick of the ambilight strip (3 bytes per zone, RGB)
        public static byte[] Render(AmbiGameState g, AmbiSettings S, int zones, int tick)
        {
            return Render(g, S, zones, tick, S.Reverse);
        }

        public static byte[] Render(AmbiGameState g, AmbiSettings S, int zones, int tick, bool mirror)
        {
            var o = new byte[zones * 3];
            bool blinkOn = ((tick & int.MaxValue) / BlinkMs) % 2 == 0;

            switch (S.TelemetryShow)
            {
                case ShowPedals:
                    DrawPedals(o, zones, g);
                    break;
                case ShowSpeed:
                    DrawFill(o, zones, Clamp01(g.Speed), S.TelemetryFromCenter, f => Cyan);
                    break;
                default:
                    DrawRpm(o, zones, g, S, blinkOn);
                    break;
            }

            if (S.TelemetryFlags) DrawFlag(o, zones, g.Flag, blinkOn);
            if (S.TelemetrySpotter) DrawSpotter(o, zones, g);

            // a mirror is not another color: it is another person's point of view
            return mirror ? Mirror(o, zones) : o;
        }

        // the rev limiter is the shift light: RPM 0.98 and up blinks solid red
        static void DrawRpm(byte[] o, int zones, AmbiGameState g, AmbiSettings S, bool blinkOn)
        {
            if (S.TelemetryShiftBlink && g.Rpm >= ShiftAt)
            {
                if (blinkOn) Paint(o, 0, zones, Red);
                return;
            }
            // below its start the strip does nothing, so a quiet engine is not a green bar
            double start = Math.Max(0, Math.Min(0.95, S.TelemetryRpmStart / 100.0));
            double level = Clamp01((g.Rpm - start) / (ShiftAt - start));
            DrawFill(o, zones, level, S.TelemetryFromCenter, f => f < 0.6 ? Green : f < 0.85 ? Amber : Red);
        }

        // one pedal on each side: the center is never lit
        static void DrawPedals(byte[] o, int zones, AmbiGameState g)
        {
            int half = zones / 2;
            Paint(o, half - Lit(Clamp01(g.Brake), half), half, Red);
            Paint(o, zones - half, (zones - half) + Lit(Clamp01(g.Throttle), half), Green);
        }

        // rpm and speed: 0 is everything unlit and 1 is everything lit
        static void DrawFill(byte[] o, int zones, double level, bool fromCenter, Func<double, byte[]> colorAt)
        {
            if (fromCenter)
            {
                int half = (zones + 1) / 2;
                int lit = Lit(level, half);
                for (int i = 0; i < lit; i++)
                {
                    var c = colorAt((i + 0.5) / half);
                    Paint(o, half - 1 - i, half - i, c);                 // left, toward the edge
                    Paint(o, zones - half + i, zones - half + i + 1, c); // right, toward the edge
                }
            }
            else
            {
                int lit = Lit(level, zones);
                for (int i = 0; i < lit; i++) Paint(o, i, i + 1, colorAt((i + 0.5) / zones));
            }
        }

        // any nonzero amount lights at least one zone, so a small brake is not invisible
        static int Lit(double level, int zones) { return level <= 0 ? 0 : Math.Min(zones, (int)Math.Ceiling(level * zones)); }

        // blinks over the whole strip while a flag of priority 2 or more is shown
        static void DrawFlag(byte[] o, int zones, IFlagKind flag, bool blinkOn)
        {
            if (IFlagFeed.FlagPriority(flag) < 2) return;
            if (!blinkOn) { Paint(o, 0, zones, new byte[3]); return; }
            if (flag == IFlagKind.Checkered)
            {
                for (int i = 0; i < zones; i++) Paint(o, i, i + 1, (i / 2) % 2 == 0 ? new byte[] { 255, 255, 255 } : new byte[3]);
                return;
            }
            Paint(o, 0, zones, FlagColor(flag));
        }

        static byte[] FlagColor(IFlagKind flag)
        {
            switch (flag)
            {
                case IFlagKind.Yellow: return new byte[] { 255, 200, 0 };
                case IFlagKind.Blue: return new byte[] { 0, 60, 255 };
                case IFlagKind.White: return new byte[] { 255, 255, 255 };
                case IFlagKind.BlackOrange:
                case IFlagKind.Meatball:
                case IFlagKind.Repair: return new byte[] { 255, 90, 0 };
                case IFlagKind.Black:
                case IFlagKind.Disqualify: return new byte[] { 120, 120, 120 };
                default: return Red;
            }
        }

        // one or both sides get a solid strip at the far end (never over the center)
        static void DrawSpotter(byte[] o, int zones, AmbiGameState g)
        {
            if (g.Sides == 0) return;
            int span = Math.Max(1, (int)Math.Round(zones * SpotterEnd));
            byte[] c = g.Level >= 2 ? Red : Amber;
            if ((g.Sides & 1) != 0) Paint(o, 0, span, c);
            if ((g.Sides & 2) != 0) Paint(o, zones - span, zones, c);
        }

        static void Paint(byte[] o, int from, int to, byte[] c)
        {
            for (int i = Math.Max(0, from); i < to && i * 3 < o.Length; i++)
            {
                o[i * 3] = c[0]; o[i * 3 + 1] = c[1]; o[i * 3 + 2] = c[2];
            }
        }

        // swap the two ends of the strip, zone for zone, RGB with it
        static byte[] Mirror(byte[] o, int zones)
        {
            var m = new byte[o.Length];
            for (int i = 0; i < zones; i++)
                for (int k = 0; k < 3; k++)
                    m[(zones - 1 - i) * 3 + k] = o[i * 3 + k];
            return m;
        }

        static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
    }
}
