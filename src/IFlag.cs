/*
 * Holds the plugin's persisted configuration: IxteNiaSettings is a flat bag of public fields with
 * inline defaults for the lamp, dash profile, IFlag display, spotter, idle and gear views, and
 * IFlagUnit describes one IFlag strip. Each unit gets a hyphen-free GUID identifier from Create
 * and decides through a bit-mask test whether a spotter event concerns it. Settings keep their
 * units in IFlagUnits, which stays null until something assigns a list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GameReaderCommon;
using SimHub.Plugins;

namespace User.IxteNia
{
    // One IFlag strip. Each unit owns a rotation, a mirror setting and the
    // spotter sides it listens to.
    public class IFlagUnit
    {
        /// <summary>
        /// Stays empty for units built with new; only Create fills it, using the GUID "N" format of
        /// 32 hex digits with no hyphens.
        /// </summary>
        public string Id = "";
        public string PortName = "";
        public string LastPort = "";
        /// <summary>
        /// Bit mask of spotter sides; the default 3 sets the two lowest bits, so the unit answers
        /// ListensTo(1), ListensTo(2) and ListensTo(3).
        /// </summary>
        public int    SpotterSide = 3;
        public int Rotate;
        public bool Mirror;

        public static IFlagUnit Create()
        {
            return new IFlagUnit { Id = Guid.NewGuid().ToString("N") };
        }

        /// <summary>
        /// True when any bit is shared: with SpotterSide 2, ListensTo(3) is true and ListensTo(1)
        /// is false; a mask of 0 on either side always gives false.
        /// </summary>
        public bool ListensTo(int sides) { return (SpotterSide & sides) != 0; }
    }

    public class IxteNiaSettings
    {
        public string PortName = "";
        public string LampLastPort = "";
        /// <summary>
        /// Three separate baud fields with their own defaults; changing one does not affect the
        /// others.
        /// </summary>
        public int BaudRate = 9600;
        public int UsbBaudRate = 115200;
        public int FirmwareBaud = 115200;
        public bool ShowIFlagTab;
        public bool ShowAmbiTab;
        public bool ShowLampTab = true;
        public bool DeveloperMode;
        public string ProductsStamp = "";

        // Lamp power/lighting defaults
        public int LampMaxMa = 800;
        /// <summary>
        /// Same default string as LampProfile.Anim, so a fresh profile and fresh settings describe
        /// the same animation.
        /// </summary>
        public string LampAnim = "0080C806195000010A00FF02";
        public bool LampOnly;
        public bool GameOnly;
        public bool GameOnlyLogo;
        /// <summary>
        /// No initializer, so blue starts at 0, matching LampProfile.LampB.
        /// </summary>
        public int LampB;
        public int LampUnits = 1;
        public string LampExtraPorts = "";
        public string LampBoardIds = "";
        public string LampPortBoards = "";

        // Dash profile
        public bool TestMode;
        public double TestBrake;
        public bool TestIgnoreSpeed = true;
        public double TestFrameHoldSeconds = 8.0;
        public int DiscBrightness = 100;
        public int LogoBrightness = 100;
        public double HeatGain = 1.6;
        public double CoolRate = 0.45;
        public double GlowThreshold = 0.15;
        public double SpeedRefKmh = 150;
        public int SendIntervalMs = 33;
        public bool LogoEnabled = true;
        public int LogoR = 255;
        public int LogoG = 255;
        public int LogoB = 255;
        public int LampR = 255;
        public int LampG = 56;

        // IFlag display tab
        public string IFlagPortName = "";
        public bool IFlagFlagsEnabled = true;
        public bool IFlagGearEnabled = true;
        public bool IFlagSpotterEnabled = true;
        public bool IFlagShowGreen = true;
        public int IFlagBrightness = 60;
        public int IFlagSendIntervalMs = 33;
        public double IFlagTestHoldSeconds = 8.0;
        public int IFlagRotate;
        public bool IFlagMirror;
        public int IFlagFont;

        // Spotter mode
        public int IFlagSpotterHoldMs = 350;
        public int IFlagNeutralHoldMs = 500;
        public int IFlagSpotterAnim = 3;

        // Idle mode
        public int IFlagIdleColor = 0xFF8A00;
        public int IFlagIdleBrightness = 5;
        public bool IFlagIdleBrightSchedule = true;
        public int IFlagIdleBrightFrom = 19;
        public int IFlagIdleBrightTo = 7;
        public int IFlagIdleRotateSeconds = 30;
        public int IFlagIdleRotateMask = 0x7F;
        public int IFlagIdleStyle = 0;
        public bool IFlagIdleOwnBright = false;
        public int IFlagIdleOffMinutes = 0;
        public bool IFlagIdleRotate;
        public int IFlagSpotterB;

        // Gear / RPM display
        public bool IFlagStartLights = true;
        public int IFlagGearR = 220;
        public int IFlagGearG = 235;
        public int IFlagGearB = 255;
        public int IFlagShiftPoint = 97;
        public bool IFlagShiftBlink = true;
        public bool IFlagPitLimiter = true;
        public bool IFlagPitWarnOver = true;
        public bool IFlagPitLimitAuto = true;
        public int IFlagPitLimitKmh = 60;
        public bool IFlagFuelAlert = true;
        public int IFlagFuelLaps = 2;
        public int IFlagFuelMode = 0;
        public bool IFlagBestLap = true;
        public bool IFlagExtraFlags = true;
        public bool IFlagRpmColors;
        public int IFlagRpmColor1 = 0x00C800;
        public int IFlagRpmColor2 = 0xFFC800;
        public int IFlagRpmColor3 = 0xFF0000;
        public int IFlagSpotterR = 255;
        public int IFlagSpotterG = 140;
        public int IFlagRpmStart = 60;

        // Per-flag flash styles / colors.
        public int[] IFlagFlagStyle = new int[19];
        public int[] IFlagFlagColor = new int[19];

        /// <summary>
        /// Has no initializer and is null on a new instance; code reading it must check for null
        /// before iterating.
        /// </summary>
        public List<IFlagUnit> IFlagUnits;
    }
}
