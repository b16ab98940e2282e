/*
 * Turns each telemetry update into a snapshot of display values and then picks a single screen
 * from that snapshot. Poll reads the game data and IFlagReader into the public properties and
 * refreshes the fuel-alert, best-lap and penultimate-lap timers. Build only reads that stored
 * state, so Poll must run first. When the game is not running, Poll resets the state, and Build
 * then returns Idle until data comes back.
 */
using System;
using System.Linq;
using GameReaderCommon;
using SimHub.Plugins;

namespace User.IxteNia
{
    public sealed class IFlagFeed
    {
        /// <summary>
        /// Settings are read on every Poll and Build call, so a changed setting takes effect on the
        /// next call.
        /// </summary>
        private readonly IxteNiaSettings _s;
        private readonly IFlagGearFilter _gearFilter = new IFlagGearFilter();
        /// <summary>
        /// Packed spotter reading with the level in bits 4..7 and the sides in the low 4 bits. For
        /// example, level 2 with both sides (3) gives 0x23. It is replayed until _spotterHoldUntil.
        /// </summary>
        private int _spotterHeld;
        private DateTime _spotterHoldUntil = DateTime.MinValue;
        /// <summary>
        /// -1 means no lap has been seen yet, so the first sample after a reset is not treated as a
        /// lap change.
        /// </summary>
        private int _completedLaps = -1;
        private DateTime _fuelUntil = DateTime.MinValue;
        private bool _fuelWasLow;
        /// <summary>
        /// Previous track fraction, or -1 before the first sample. It is used to detect a crossing
        /// of the middle of the lap.
        /// </summary>
        private double _lastTrackPos = -1.0;
        private TimeSpan _bestLap = TimeSpan.Zero;
        private DateTime _bestLapUntil = DateTime.MinValue;
        /// <summary>
        /// Last laps-remaining value. It is reset to -1, so the penultimate flash fires whenever
        /// the value changes to 1.
        /// </summary>
        private int _lapsAfterThis = -1;
        private DateTime _penultimateUntil = DateTime.MinValue;
        /// <summary>
        /// Durations in seconds: the fuel alert window, the best-lap flash and the penultimate-lap
        /// flag. Fuel mode 1 shows the alert for 1.5 s in every 6 s.
        /// </summary>
        private const double FuelLapSeconds = 2.0, BestLapFlashSeconds = 3.0, PenultimateSeconds = 6.0, FuelEverySeconds = 6.0, FuelShowSeconds = 1.5;

        public bool Running { get; private set; }
        public DateTime StartAt { get; private set; }
        public IFlagKind Flag { get; private set; }
        public int Gear { get; private set; }
        public int Sides { get; private set; }
        public int Level { get; private set; }
        public double Rpm { get; private set; }
        public bool PitLimiter { get; private set; }
        public int Speed { get; private set; }
        public bool PitOver { get; private set; }
        public double PitLimit { get; private set; }
        public double FuelLapsLeft { get; private set; }

        public IFlagFeed(IxteNiaSettings settings)
        {
            _s = settings;
            // -1 is the "no gear shown" value that Build checks.
            Gear = -1;
        }
        public void Poll(PluginManager pm, GameData data)
        {
            DateTime now = DateTime.UtcNow;
            object newData = data != null ? data.NewData : null;
            // The reset path clears every timer and counter so that stale values cannot trigger
            // alerts in the next session. The gear still goes through the filter, with -1 and a
            // zero hold.
            if (newData == null || !data.GameRunning)
            {
                Running = false;
                Rpm = 0; PitLimiter = false; FuelLapsLeft = -1; _bestLap = TimeSpan.Zero;
                _lapsAfterThis = -1; _completedLaps = -1;
                _lastTrackPos = -1.0; _fuelWasLow = false; PitOver = false;
                Flag = IFlagKind.None;
                Gear = _gearFilter.Apply(-1, now, 0);
                Sides = 0;
                Level = 0;
                _spotterHoldUntil = DateTime.MinValue;
                return;
            }
            // StartAt is set only on the change from not running to running and then stays fixed.
            if (!Running)
            {
                StartAt = now;
            }
            Running = true;
            FuelLapsLeft = IFlagReader.FuelLaps(pm);
            try
            {
                GameReaderCommon.StatusDataBase d = data.NewData;
                // The redline falls back from the per-gear value to the car value and then to
                // MaxRpm. Rpm is a fraction: for example, 6300 / 7000 gives 0.9, and it can go
                // above 1.
                double red = d.CarSettings_CurrentGearRedLineRPM;
                if (red <= 0) red = d.CarSettings_RedLineRPM;
                if (red <= 0) red = d.MaxRpm;
                Rpm = red > 0 ? d.Rpms / red : 0;
                PitLimiter = d.PitLimiterOn != 0;
                Speed = (int)Math.Round(Math.Max(0, d.SpeedLocal));
                // The automatic limit comes from session data. If auto is off or the value is
                // unreadable (<= 0), the setting is used instead. PitOver needs more than 1 km/h
                // over the limit: with a 60 limit, 61.5 counts as over and 60.8 does not.
                double limit = _s.IFlagPitLimitAuto ? IFlagReader.PitLimitKmh(pm) : -1;
                if (limit <= 0) limit = _s.IFlagPitLimitKmh;
                PitLimit = limit;
                PitOver = PitLimiter && _s.IFlagPitWarnOver && limit > 0 && d.SpeedKmh > limit + 1.0;

                int laps = d.CompletedLaps;
                // Fuel is low only when the laps are known (> 0) and below the threshold, which is
                // at least 1. The alert window opens when fuel first becomes low and again at each
                // lap change while it stays low. The _completedLaps >= 0 check ignores the first
                // sample.
                bool low = FuelLapsLeft > 0 && FuelLapsLeft < Math.Max(1, _s.IFlagFuelLaps);
                if ((low && !_fuelWasLow) || (low && _completedLaps >= 0 && laps != _completedLaps))
                    _fuelUntil = now.AddSeconds(FuelLapSeconds);
                double pos = d.TrackPositionPercent;
                // Mode 3 also opens the window when one poll moves from [0.3, 0.5) to [0.5, 0.7),
                // for example from 0.48 to 0.52. Wider jumps do not trigger it.
                if (low && _s.IFlagFuelMode == 3 && _lastTrackPos >= 0.3 && _lastTrackPos < 0.5 && pos >= 0.5 && pos < 0.7)
                    _fuelUntil = now.AddSeconds(FuelLapSeconds);
                _lastTrackPos = pos;
                _fuelWasLow = low;
                _completedLaps = laps;

                // The flash fires only when a new best beats a best that was already known. The
                // first best lap is just recorded.
                TimeSpan best = d.BestLapTime;
                if (best > TimeSpan.Zero && _bestLap > TimeSpan.Zero && best < _bestLap)
                    _bestLapUntil = now.AddSeconds(BestLapFlashSeconds);
                if (best > TimeSpan.Zero) _bestLap = best;
            }
            catch
            {
                // Any exception in the block lands here and clears only the RPM and pit values.
                // Values assigned earlier in the block keep what they were given, and the flag,
                // gear and spotter reads below still run.
                Rpm = 0;
                PitLimiter = false; PitOver = false;
            }
            // The penultimate window opens on the change to 1, not on every poll while the value
            // stays 1.
            int lapsAfterThis = IFlagReader.LapsAfterThis(pm);
            if (lapsAfterThis == 1 && _lapsAfterThis != 1)
                _penultimateUntil = now.AddSeconds(PenultimateSeconds);
            _lapsAfterThis = lapsAfterThis;
            Flag = _s.IFlagFlagsEnabled ? IFlagReader.ReadFlag(pm, newData) : IFlagKind.None;
            // A disabled gear display feeds -1 through the filter.
            Gear = _gearFilter.Apply(_s.IFlagGearEnabled ? IFlagReader.ReadGear(pm, newData) : -1, now, _s.IFlagNeutralHoldMs);
            int s = 0;
            int lv = 0;
            // ReadSpotter returns a sides mask (1 left, 2 right, 3 both) and passes the level out
            // through lv.
            if (_s.IFlagSpotterEnabled) s = IFlagReader.ReadSpotter(pm, newData, out lv);
            if (s != 0)
            {
                // A non-zero reading is stored and extends the hold. A zero reading replays the
                // stored pattern until the hold ends, which bridges short dropouts.
                _spotterHeld = (lv << 4) | s;
                _spotterHoldUntil = now.AddMilliseconds(Math.Max(0, _s.IFlagSpotterHoldMs));
            }
            else if (now < _spotterHoldUntil)
            {
                s = _spotterHeld & 0xF;
                lv = (_spotterHeld >> 4) & 0xF;
            }
            Sides = s;
            Level = lv;
        }
        /// <summary>
        /// The single-argument form includes the extra screens.
        /// </summary>
        public IFlagState Build(IFlagUnit unit)
        {
            return Build(unit, true);
        }

        /// <summary>
        /// Priority order: spotter, then a flag ranked 2 or higher, penultimate lap, pit limiter,
        /// best lap, fuel, gear, and finally a lower-ranked flag. With extras false, the pit,
        /// best-lap and fuel screens are skipped and the extra flag kinds are reduced.
        /// </summary>
        public IFlagState Build(IFlagUnit unit, bool extras)
        {
            if (!Running)
            {
                return IFlagState.Idle;
            }
            DateTime now = DateTime.UtcNow;
            // The unit's SpotterSide mask filters the sides. A mask of 1 shows only left warnings,
            // and if nothing is left after filtering, the spotter screen is skipped.
            int sides = unit != null ? (Sides & unit.SpotterSide) : Sides;
            if (_s.IFlagSpotterEnabled && sides != 0)
            {
                // The value packs the level and sides: level 1 on the left gives 0x11.
                return new IFlagState(IFlagScreen.Spotter, (Level << 4) | sides);
            }
            IFlagKind flag = Flag;
            bool extraOn = extras && _s.IFlagExtraFlags;
            // Without extras, double yellow and safety car are shown as a plain yellow.
            if (!extraOn) { if (flag == IFlagKind.DoubleYellow || flag == IFlagKind.SafetyCar) flag = IFlagKind.Yellow; }
            if (_s.IFlagFlagsEnabled && flag != IFlagKind.None && FlagPriority(flag) >= 2)
            {
                return new IFlagState(IFlagScreen.Flag, (int)flag);
            }
            if (extraOn && _s.IFlagFlagsEnabled && (now < _penultimateUntil))
            {
                return new IFlagState(IFlagScreen.Flag, (int)IFlagKind.PenultimateLap);
            }
            if (extras)
            {
                if (_s.IFlagPitLimiter && PitLimiter)
                {
                    // The speed is capped at 99 and placed in the low bits, with bit 7 marking
                    // over the limit. For example, 45 km/h over the limit gives 45 | 0x80 = 173.
                    return new IFlagState(IFlagScreen.Pit, Math.Min(99, Speed) | (PitOver ? 0x80 : 0));
                }
                if (_s.IFlagBestLap && now < _bestLapUntil)
                {
                    return new IFlagState(IFlagScreen.BestLap, 0);
                }
                if (_s.IFlagFuelAlert && FuelLapsLeft > 0 && FuelLapsLeft < Math.Max(1, _s.IFlagFuelLaps))
                {
                    bool show;
                    switch (_s.IFlagFuelMode)
                    {
                        // Mode 1 follows the wall clock and mode 2 shows the alert the whole time
                        // fuel is low. Any other mode uses the window that Poll opened.
                        case 1: show = (now.TimeOfDay.TotalSeconds % FuelEverySeconds) < FuelShowSeconds; break;
                        case 2: show = true; break;
                        default: show = now < _fuelUntil; break;
                    }
                    if (show)
                        return new IFlagState(IFlagScreen.Fuel, (int)Math.Floor(FuelLapsLeft));
                }
            }
            // The gear outranks low-priority flags.
            if (_s.IFlagGearEnabled && Gear >= 0)
            {
                return new IFlagState(IFlagScreen.Gear, Gear);
            }
            // Lower priority flag (green, warnings) shows when neither gear nor higher rank needs space.
            if (_s.IFlagFlagsEnabled && flag != IFlagKind.None && (_s.IFlagShowGreen || FlagPriority(flag) >= 2))
            {
                return new IFlagState(IFlagScreen.Flag, (int)flag);
            }
            return IFlagState.Idle;
        }

        /// <summary>
        /// Rank 3 is the most serious, 2 is caution or race information, 1 is low, and 0 is None or
        /// an unlisted kind. Build shows ranks 2 and 3 ahead of every other screen except the
        /// spotter. Rank 1 is shown only after the gear, and only when ShowGreen is set.
        /// </summary>
        public static int FlagPriority(IFlagKind kind)
        {
            switch (kind)
            {
                case IFlagKind.Red:
                case IFlagKind.Black:
                case IFlagKind.BlackOrange:
                case IFlagKind.Meatball:
                case IFlagKind.Repair:
                case IFlagKind.Disqualify:
                    return 3;
                case IFlagKind.Yellow:
                case IFlagKind.Blue:
                case IFlagKind.White:
                case IFlagKind.Checkered:
                case IFlagKind.RedYellow:
                case IFlagKind.DoubleYellow:
                case IFlagKind.SafetyCar:
				case IFlagKind.PenultimateLap:
                    return 2;
                case IFlagKind.Green:
                case IFlagKind.Warning:
                case IFlagKind.GreenWhite:
                case IFlagKind.BlueYellow:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
