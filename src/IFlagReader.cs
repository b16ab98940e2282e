/*
 * Reads raw telemetry by property name and converts it into a flag kind, gear number, spotter
 * sides, pit limit, fuel laps and laps remaining. Each lookup goes through GetValue: first the
 * PluginManager properties in the order given, then reflection on the game data object using the
 * last name segment. A missing or unparsable value gives a sentinel: -1, 0 or IFlagKind.None.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using SimHub.Plugins;

namespace User.IxteNia
{
    internal static class IFlagReader
    {
        /// <summary>
        /// The order matters, because ReadFlag returns the first rule whose boolean is true. Red is
        /// checked first, and the specific black variants come before plain Black. The session-bit
        /// checks run at the Checkered entry, so they outrank Checkered and every rule after it.
        /// </summary>
        private static readonly FlagRule[] FlagRules = { new FlagRule("Flag_Red", IFlagKind.Red), new FlagRule("Flag_BlackOrange", IFlagKind.BlackOrange), new FlagRule("Flag_Meatball", IFlagKind.Meatball), new FlagRule("Flag_Repair", IFlagKind.Repair), new FlagRule("Flag_Disqualify", IFlagKind.Disqualify), new FlagRule("Flag_Black", IFlagKind.Black), new FlagRule("Flag_Checkered", IFlagKind.Checkered), new FlagRule("Flag_Blue", IFlagKind.Blue), new FlagRule("Flag_Yellow", IFlagKind.Yellow), new FlagRule("Flag_Caution", IFlagKind.Yellow), new FlagRule("Flag_White", IFlagKind.White), new FlagRule("Flag_Green", IFlagKind.Green), new FlagRule("Flag_Orange", IFlagKind.BlackOrange) };

        // iRacing SessionFlags bits: local danger outranks a yellow somewhere else.
        private const long IRacingDebris = 0x00000040;
        private const long IRacingYellowWaving = 0x00000100;
        private const long IRacingCaution = 0x00004000;
        private const long IRacingCautionWaving = 0x00008000;

        /// <summary>
        /// The caution bit gives SafetyCar, yellow waving gives DoubleYellow, and the debris bit or
        /// Flag_Debris gives RedYellow. If no boolean is set, the flag name string is parsed with
        /// FromName.
        /// </summary>
        public static IFlagKind ReadFlag(PluginManager pm, object newData)
        {
            long flags = SessionFlags(pm);
            foreach (FlagRule rule in FlagRules)
            {
                if (rule.Kind == IFlagKind.Checkered)
                {
                    if ((flags & (IRacingCaution | IRacingCautionWaving)) != 0) return IFlagKind.SafetyCar;
                    if ((flags & IRacingYellowWaving) != 0) return IFlagKind.DoubleYellow;
                    if ((flags & IRacingDebris) != 0 || TryBool(pm, newData, "Flag_Debris")) return IFlagKind.RedYellow;
                }
                if (TryBool(pm, newData, rule.Name))
                {
                    return rule.Kind;
                }
            }
            string flagName = AsString(GetValue(pm, newData, "DataCorePlugin.GameData.Flag_Name", "DataCorePlugin.GameData.NewData.Flag_Name", "DataCorePlugin.GameData.Flag"));
            if (!string.IsNullOrEmpty(flagName))
            {
                IFlagKind named = FromName(flagName);
                if (named != IFlagKind.None)
                {
                    return named;
                }
            }
            return IFlagKind.None;
        }
        private static long SessionFlags(PluginManager pm)
        {
            // A missing value gives 0, meaning no session bits are set.
            object raw = GetValue(pm, null, "DataCorePlugin.GameRawData.Telemetry.SessionFlags");
            if (raw == null)
            {
                return 0;
            }
            try
            {
                // A non-numeric value goes to the catch branch and is scanned as text. For
                // example, "Caution YellowWaving" sets both the caution and yellow-waving bits,
                // giving 0x4100.
                return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Some games expose the names instead of the bit field.
                string text = AsString(raw).ToLowerInvariant();
                long bits = 0;
                if (text.Contains("debris"))
                {
                    bits |= IRacingDebris;
                }
                if (text.Contains("yellowwaving"))
                {
                    bits |= IRacingYellowWaving;
                }
                if (text.Contains("caution"))
                {
                    bits |= IRacingCaution;
                }
                return bits;
            }
        }

        public static int LapsAfterThis(PluginManager pm)
        {
            // Gives -1 when the value is missing or not numeric. Poll treats 1 as the penultimate
            // lap.
            object raw = GetValue(pm, null, "DataCorePlugin.GameRawData.Telemetry.SessionLapsRemainEx");
            if (raw == null)
            {
                return -1;
            }
            try
            {
                return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }
        public static double PitLimitKmh(PluginManager pm)
        {
            // Takes the first run of digits, dots and commas, with commas read as dots. "72.00
            // kph" gives 72. "45 mph" is converted: 45 * 1.609344 is about 72.42.
            string text = AsString(GetValue(pm, null, "DataCorePlugin.GameRawData.SessionData.WeekendInfo.TrackPitSpeedLimit")).Trim().ToLowerInvariant();
            if (text.Length == 0) return -1;
            System.Text.StringBuilder num = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                // Leading text is skipped, and the scan stops at the first non-number character
                // once a number has started.
                if (char.IsDigit(c) || c == '.' || c == ',') num.Append(c == ',' ? '.' : c);
                else if (num.Length > 0) break;
            }
            double value;
            if (!double.TryParse(num.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value <= 0) return -1;
            return text.Contains("mph") ? value * 1.609344 : value;
        }
        public static double FuelLaps(PluginManager pm)
        {
            // -1 means unknown, which Poll never treats as low fuel.
            object raw = GetValue(pm, null, "DataCorePlugin.Computed.Fuel_RemainingLaps");
            if (raw == null) return -1;
            try { return Convert.ToDouble(raw, CultureInfo.InvariantCulture); } catch { return -1; }
        }
        /// <summary>
        /// The cache is keyed by runtime type name and property leaf. A null lookup result is
        /// cached as well, so a missing property is never searched for again. The lock covers
        /// concurrent callers.
        /// </summary>
        private static readonly object PropSync = new object();
        private static readonly Dictionary<string, PropertyInfo> PropCache = new Dictionary<string, PropertyInfo>();

        // 0 neutral, 1..n forward, 100 reverse, -1 unknown/hidden.
        public static int ReadGear(PluginManager pm, object newData)
        {
            // Examples: "N" gives 0, "R" or "R1" gives 100, "3" gives 3, "2.0" gives 2 through the
            // double path, and "-" or an empty string gives -1.
            string text = AsString(GetValue(pm, newData, "DataCorePlugin.GameData.Gear", "DataCorePlugin.GameData.NewData.Gear")).Trim();
            if (string.IsNullOrEmpty(text) || text == "-")
            {
                return -1;
            }
            if (text.Equals("N", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (text.StartsWith("R", StringComparison.OrdinalIgnoreCase))
            {
                return 100;
            }
            int n;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                return ClampGear(n);
            }
            double d;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return ClampGear((int)Math.Round(d));
            }
            return -1;
        }
        /// <summary>
        /// Negative numbers map to reverse (100), and values above 99 give -1.
        /// </summary>
        private static int ClampGear(int n)
        {
            if (n == 0) return 0;
            if (n >= 1 && n <= 99) return n;
            if (n < 0) return 100;
            return -1;
        }
        public static int ReadSpotter(PluginManager pm, object newData, out int level)
        {
            level = 0;
            // The raw value can be a number or text. Text keywords map to the same codes: both
            // sides 4, left 2, right 3, and clear or off 1.
            object raw = GetValue(pm, newData, "DataCorePlugin.GameRawData.Telemetry.CarLeftRight", "DataCorePlugin.GameData.CarLeftRight", "DataCorePlugin.GameData.NewData.CarLeftRight");
            int iracing = -1;
            if (raw != null)
            {
                if (raw is int) iracing = (int)raw;
                else
                {
                    string text = AsString(raw).Trim();
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out iracing))
                    {
                        iracing = -1;
                        string lower = text.ToLowerInvariant();
                        if (lower.Contains("left") && lower.Contains("right")) iracing = 4;
                        else if (lower.Contains("left")) iracing = 2;
                        else if (lower.Contains("right")) iracing = 3;
                        else if (lower.Contains("clear") || lower.Contains("off")) iracing = 1;
                    }
                }
            }
            if (iracing < 0)
            {
                // If no usable code was found, the generic Spotter text is matched the same way.
                string generic = AsString(GetValue(pm, newData, "DataCorePlugin.GameData.Spotter", "DataCorePlugin.GameData.NewData.Spotter")).Trim().ToLowerInvariant();
                if (generic.Contains("left") && generic.Contains("right")) iracing = 4;
                else if (generic.Contains("left")) iracing = 2;
                else if (generic.Contains("right")) iracing = 3;
                else if (generic.Contains("clear") || generic.Contains("off")) iracing = 1;
            }
            int side;
            // The code becomes a side mask, 1 left, 2 right or 3 both. Codes 2 and 3 get level 1,
            // and 4, 5 and 6 get level 2. Any other code, including 1, gives no sides.
            switch (iracing)
            {
                case 2: side = 1; level = 1; break;
                case 3: side = 2; level = 1; break;
                case 5: side = 1; level = 2; break;
                case 6: side = 2; level = 2; break;
                case 4: side = 3; level = 2; break;
                default: side = 0; level = 0; break;
            }
            return side;
        }
        private static IFlagKind FromName(string name)
        {
            // Combined and specific checks must come first. "black orange" must not stop at Black,
            // and "checkered" contains "red", so it is tested before plain red.
            string text = name.Trim().ToLowerInvariant();
            if (text.Contains("green") && text.Contains("white"))
            {
                return IFlagKind.GreenWhite;
            }
            if (text.Contains("black") && text.Contains("orange"))
            {
                return IFlagKind.BlackOrange;
            }
            if (text.Contains("red") && text.Contains("yellow"))
            {
                return IFlagKind.RedYellow;
            }
            if (text.Contains("debris") || text.Contains("surface") || text.Contains("slipp"))
            {
                return IFlagKind.RedYellow;
            }
            if (text.Contains("safety") || text == "sc" || text.Contains("full course"))
            {
                return IFlagKind.SafetyCar;
            }
            if (text.Contains("blue") && text.Contains("yellow"))
            {
                return IFlagKind.BlueYellow;
            }
            if (text.Contains("checkered") || text.Contains("chequered"))
            {
                return IFlagKind.Checkered;
            }
            if (text.Contains("meatball"))
            {
                return IFlagKind.Meatball;
            }
            if (text.Contains("repair"))
            {
                return IFlagKind.Repair;
            }
            if (text.Contains("disqual"))
            {
                return IFlagKind.Disqualify;
            }
            if (text.Contains("red"))
            {
                return IFlagKind.Red;
            }
            if (text.Contains("black"))
            {
                return IFlagKind.Black;
            }
            if (text.Contains("blue"))
            {
                return IFlagKind.Blue;
            }
            if (text.Contains("yellow") || text.Contains("caution"))
            {
                return IFlagKind.Yellow;
            }
            if (text.Contains("white"))
            {
                return IFlagKind.White;
            }
            if (text.Contains("green"))
            {
                return IFlagKind.Green;
            }
            if (text.Contains("orange"))
            {
                return IFlagKind.BlackOrange;
            }
            return IFlagKind.None;
        }
        private static bool TryBool(PluginManager pm, object newData, string name)
        {
            // The NewData-prefixed name is tried first. A bool is used as it is. Text counts as
            // true only for "1", "true", "yes" or "on" (case-insensitive), and anything else is
            // false.
            object raw = GetValue(pm, newData, "DataCorePlugin.GameData.NewData." + name, "DataCorePlugin.GameData." + name);
            if (raw == null)
            {
                return false;
            }
            if (raw is bool)
            {
                return (bool)raw;
            }
            string text = AsString(raw).Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase) || text.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A null result or an exception from one property name moves on to the next name.
        /// Reflection on newData is tried only after every PluginManager lookup has failed.
        /// </summary>
        private static object GetValue(PluginManager pm, object newData, params string[] names)
        {
            if (pm != null)
            {
                foreach (string name in names)
                {
                    try
                    {
                        object value = pm.GetPropertyValue(name);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                    catch
                    {
                        // Not available right now, keep trying the other names.
                    }
                }
            }
            foreach (string name in names)
            {
                object value = GetMember(newData, name);
                if (value != null)
                {
                    return value;
                }
            }
            return null;
        }
        private static object GetMember(object data, string name)
        {
            if (data == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            int cut = name.LastIndexOf('.');
            // Only the segment after the last dot is used, and it matches case-insensitively. For
            // example, "DataCorePlugin.GameData.NewData.Gear" looks up Gear.
            string leaf = cut >= 0 ? name.Substring(cut + 1) : name;
            string key = data.GetType().FullName + "." + leaf;
            PropertyInfo found;
            lock (PropSync)
            {
                if (!PropCache.TryGetValue(key, out found))
                {
                    found = data.GetType().GetProperty(leaf, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    PropCache[key] = found;
                }
            }
            if (found == null)
            {
                return null;
            }
            try
            {
                // An exception from the getter gives null, the same as a missing property.
                return found.GetValue(data, null);
            }
            catch
            {
                return null;
            }
        }
        private static string AsString(object value)
        {
            if (value == null)
            {
                return "";
            }
            // Invariant culture keeps decimals with a dot, which the invariant parsers in this
            // class expect.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Name is the property suffix that TryBool appends to both of its prefixes.
        /// </summary>
        private sealed class FlagRule
        {
            public string Name;
            public IFlagKind Kind;
            public FlagRule(string name, IFlagKind kind)
            {
                Name = name;
                Kind = kind;
            }
        }
    }
}
