using System;
using System.Collections.Generic;

namespace User.IxteNia
{
    /// <summary>
    /// Decides the device's idle look. When rotation is off this is just the user's chosen
    /// style; when on, it steps through the ticked styles round-robin, holding each for "Each Style For"
    /// seconds (timed from time-of-day, so all devices rotate together).
    /// </summary>
    public static class IFlagIdle
    {
        public static int Current(IxteNiaSettings s)
        {
            if (!s.IFlagIdleRotate) return s.IFlagIdleStyle;

            var set = new List<int>();
            for (int k = 0; k < 7; k++)
                if ((s.IFlagIdleRotateMask & (1 << k)) != 0) set.Add(k);
            if (set.Count == 0) return s.IFlagIdleStyle;

            int secs = Math.Max(5, s.IFlagIdleRotateSeconds);
            long step = (long)(DateTime.Now.TimeOfDay.TotalSeconds / secs);
            return set[(int)(step % set.Count)];
        }
    }
}
