/*
 * Works out the gear display colour and shift blink from the RPM fraction, and the idle sweep
 * brightness from elapsed time. Colours are packed as 0xRRGGBB integers.
 */
using System;

namespace User.IxteNia
{
    public static class IFlagShift
    {
        public static bool Active(IxteNiaSettings s)
        {
            return s != null && (s.IFlagRpmColors || s.IFlagShiftBlink);
        }
        public static void Look(IxteNiaSettings s, double rpm, out int color, out bool blink)
        {
            // The shift point is clamped to 50–100 % and the start to 0–95 %. The start is kept at
            // least 0.05 below the shift, so the divisor below is never zero. For example, start
            // 90 and shift 90 give a start of 0.85.
            double shift = Math.Max(0.5, Math.Min(1.0, s.IFlagShiftPoint / 100.0));
            double start = Math.Max(0.0, Math.Min(0.95, s.IFlagRpmStart / 100.0));
            if (start > shift - 0.05) start = shift - 0.05;
            blink = s.IFlagShiftBlink && rpm > 0 && rpm >= shift;
            if (!s.IFlagRpmColors)
            {
                // Without RPM colours, a fixed colour is packed from the clamped settings.
                color = (Clamp(s.IFlagGearR) << 16) | (Clamp(s.IFlagGearG) << 8) | Clamp(s.IFlagGearB);
                return;
            }
            // t is 0 at the start and 1 at the shift point. The first half blends colour 1 to
            // colour 2, and the second half blends colour 2 to colour 3. With start 0.6, shift 0.9
            // and rpm 0.75, t is 0.5, which gives exactly colour 2.
            double t = (rpm - start) / (shift - start);
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            color = t < 0.5
                ? Mix(s.IFlagRpmColor1, s.IFlagRpmColor2, t * 2.0)
                : Mix(s.IFlagRpmColor2, s.IFlagRpmColor3, (t - 0.5) * 2.0);
        }
        public static int Mix(int a, int b, double t)
        {
            // Each channel is interpolated linearly and then clamped to 0–255.
            int r = (int)Math.Round(((a >> 16) & 0xFF) + (((b >> 16) & 0xFF) - ((a >> 16) & 0xFF)) * t);
            int g = (int)Math.Round(((a >> 8) & 0xFF) + (((b >> 8) & 0xFF) - ((a >> 8) & 0xFF)) * t);
            int bl = (int)Math.Round((a & 0xFF) + ((b & 0xFF) - (a & 0xFF)) * t);
            return Clamp(r) << 16 | Clamp(g) << 8 | Clamp(bl);
        }
        // 0..1 brightness for the idle wheel sweep.
        public static double Sweep(DateTime started, DateTime now)
        {
            // A 3.5 s cycle: brightness ramps from 0.35 to 1.0 over 2.5 s, then holds at 1.0 for 1
            // s.
            double ms = (now - started).TotalMilliseconds % 3500.0;
            return ms < 2500.0 ? 0.35 + (ms / 2500.0) * 0.65 : 1.0;
        }
        private static int Clamp(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }
    }
}
