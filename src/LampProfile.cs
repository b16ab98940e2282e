/*
 * Keeps a named snapshot of the lamp and logo subset of IxteNiaSettings. From builds a profile
 * from current settings, CopyTo(IxteNiaSettings) writes it back, and CopyTo(LampProfile)
 * overwrites another profile with the same fields.
 */
using System;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace User.IxteNia
{
    /// <summary>A saved set of lamp and logo settings.</summary>
    public sealed class LampProfile
    {
        /// <summary>
        /// Field defaults equal the matching IxteNiaSettings defaults, so a new profile copied onto
        /// untouched settings changes nothing.
        /// </summary>
        public int LampR = 255;
        public int LampG = 56;
        public int LampB;
        public int LogoR = 255;
        public int LogoG = 255;
        public int LogoB = 255;
        public int DiscBrightness = 100;
        public int LogoBrightness = 100;
        public bool LampOnly;
        public bool GameOnly;
        public bool GameOnlyLogo;
        public bool LogoEnabled = true;
        public int LampMaxMa = 800;
        public string Anim = "0080C806195000010A00FF02";

        /// <summary>
        /// Only this direction passes the animation through LampAnim.Normalize; neither CopyTo
        /// overload normalizes Anim.
        /// </summary>
        public static LampProfile From(IxteNiaSettings s) => new LampProfile
        {
            LampR = s.LampR, LampG = s.LampG, LampB = s.LampB,
            LogoR = s.LogoR, LogoG = s.LogoG, LogoB = s.LogoB,
            DiscBrightness = s.DiscBrightness, LogoBrightness = s.LogoBrightness,
            LampOnly = s.LampOnly, GameOnly = s.GameOnly,
            GameOnlyLogo = s.GameOnlyLogo, LogoEnabled = s.LogoEnabled,
            LampMaxMa = s.LampMaxMa, Anim = LampAnim.Normalize(s.LampAnim),
        };

        /// <summary>
        /// Leaves every non-lamp setting of s untouched.
        /// </summary>
        public void CopyTo(IxteNiaSettings s)
        {
            s.LampR = LampR; s.LampG = LampG; s.LampB = LampB;
            s.LogoR = LogoR; s.LogoG = LogoG; s.LogoB = LogoB;
            s.DiscBrightness = DiscBrightness; s.LogoBrightness = LogoBrightness;
            s.LampOnly = LampOnly; s.GameOnly = GameOnly;
            s.GameOnlyLogo = GameOnlyLogo; s.LogoEnabled = LogoEnabled;
            s.LampMaxMa = LampMaxMa; s.LampAnim = Anim;
        }

        /// <summary>
        /// Mutates the given profile in place; every field is overwritten.
        /// </summary>
        public void CopyTo(LampProfile p)
        {
            p.LampR = LampR; p.LampG = LampG; p.LampB = LampB;
            p.LogoR = LogoR; p.LogoG = LogoG; p.LogoB = LogoB;
            p.DiscBrightness = DiscBrightness; p.LogoBrightness = LogoBrightness;
            p.LampOnly = LampOnly; p.GameOnly = GameOnly;
            p.GameOnlyLogo = GameOnlyLogo; p.LogoEnabled = LogoEnabled;
            p.LampMaxMa = LampMaxMa; p.Anim = Anim;
        }
    }
}
