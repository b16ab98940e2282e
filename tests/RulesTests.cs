/*
 * Tests the pure rules behind the plugin without boards. They cover parsing of the identity line,
 * normalizing of the lamp animation hex, what IFlagFeed picks for the screen, the neutral-hold
 * gear filter, shift colours and blinking, the idle brightness hour window, and how IFlagReader
 * reads gear, spotter, flags and the pit limit from SimHub properties. Property values are set on
 * a fresh PluginManager, and game data is passed as StatusDataBase.
 */
using System;
using GameReaderCommon;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

public class RulesTests
{
    // ---- DeviceIdentity ----
    [Fact]
    public void Identity_SyncLine()
    {
        DeviceIdentity id;
        // Text before the marker is skipped and the kind is case-insensitive. Hex colours are read
        // either case, the ID comes back upper-cased, the trailing CRLF is ignored and an unknown
        // key such as NEW does no harm.
        Assert.True(DeviceIdentity.TryParse("xx @IXTENIA,lamp,PROTO=2,FW=1.3.5,CAPS=SYNC|ANIM,LAMPC=ff3800,LOGOC=FFFFFF,"
            + "DISCB=200,LOGOB=128,FLAGS=5,LEDS=24,MAXMA=800,ID=ab12,NEW=1\r\n", out id));
        Assert.Equal(DeviceKind.Lamp, id.KindOf());
        Assert.Equal(2, id.Protocol);
        Assert.Equal("1.3.5", id.Firmware);
        Assert.Equal(new[] { 0xFF3800, 0xFFFFFF, 200, 128, 5, 24, 800 },
            new[] { id.LampColor, id.LogoColor, id.DiscBright, id.LogoBright, id.Flags, id.DiscLeds, id.MaxMilliamps });
        Assert.Equal("AB12", id.DeviceId);
        Assert.True(id.HasSync);
    }

    [Fact]
    public void Identity_BadValuesAreMinusOne()
    {
        DeviceIdentity id;
        // Each bad field becomes -1 on its own: a short or non-hex colour, 300 brightness, a
        // negative or empty number. A non-numeric PROTO gives 0 and an over-short ANIM gives "".
        Assert.True(DeviceIdentity.TryParse("@IXTENIA,IFLAG,PROTO=x,LAMPC=FF38,LOGOC=GGGGGG,DISCB=300,LOGOB=x,FLAGS=-1,LEDS=,ANIM=12,CAPS=SYNC", out id));
        Assert.Equal(DeviceKind.IFlag, id.KindOf());
        Assert.Equal(0, id.Protocol);
        Assert.Equal(new[] { -1, -1, -1, -1, -1, -1 }, new[] { id.LampColor, id.LogoColor, id.DiscBright, id.LogoBright, id.Flags, id.DiscLeds });
        Assert.Equal("", id.Anim);
        Assert.False(id.HasSync);
    }

    [Theory]
    [InlineData("OK 115200")]
    [InlineData("")]
    [InlineData("@IXTENIA,")]
    public void Identity_ForeignLine(string line)
    {
        DeviceIdentity id;
        // A line without the marker, an empty line, or the marker with no kind is not an identity.
        Assert.False(DeviceIdentity.TryParse(line, out id));
    }

    // ---- LampAnim ----
    [Theory]
    [InlineData("0080c806195000010A00FF02", LampAnim.Default)]                        // 24: completa com o padrão
    [InlineData("0380C806195000010A00FF03", "03B27B98C799FCF66450596755573D14056E")]
    [InlineData("0780C8006050000800F1FF09FFA000FF0000", LampAnim.Default)]            // cada byte fora volta ao padrão
    [InlineData("0280C806195000010A00FF02FFA000FF0000", "0169554A37A515C9D28693252F37D583DA18")] // volta rápida vira freadas
    [InlineData("0080C8", LampAnim.Default)]
    public void LampAnim_Normalize(string hex, string expected)
    {
        // A 24-character input is completed with the default's tail, as row 2 shows with
        // FFA000FF0000. Any byte out of range returns the whole default, and input that is too
        // short does the same.
        Assert.Equal(expected, LampAnim.Normalize(hex));
    }

    // ---- IFlagFeed: o que a tela mostra ----
    static IFlagState Show(IxteNiaSettings s, StatusDataBase d, PluginManager pm, IFlagUnit unit = null, bool extras = true)
    {
        // A fresh feed per call, so nothing carries over. One Poll reads the data, then Build
        // picks the screen for the unit, null meaning none.
        var feed = new IFlagFeed(s);
        feed.Poll(pm ?? new PluginManager(), new GameData { GameRunning = true, NewData = d });
        return feed.Build(unit, extras);
    }

    [Fact]
    public void Feed_SpotterOverFlags_OnTheUnitsSide()
    {
        var pm = new PluginManager();
        pm.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.CarLeftRight", 2);
        var d = new StatusDataBase { Flag_Yellow = 1, Gear = "3" };
        var s = new IxteNiaSettings();
        // CarLeftRight 2 gives side 1 at level 1 (0x11), which outranks the yellow flag. A unit
        // watching only side 2 shows the flag, and so does turning the spotter off.
        Assert.Equal(new IFlagState(IFlagScreen.Spotter, 0x11), Show(s, d, pm));
        Assert.Equal(new IFlagState(IFlagScreen.Flag, (int)IFlagKind.Yellow), Show(s, d, pm, new IFlagUnit { SpotterSide = 2 }));
        s.IFlagSpotterEnabled = false;
        Assert.Equal(IFlagScreen.Flag, Show(s, d, pm).Screen);
    }

    [Fact]
    public void Feed_ExtrasOnlyWhenAsked()
    {
        var pm = new PluginManager();
        pm.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.SessionFlags", 0x4000);
        pm.SetPropertyValue("DataCorePlugin.GameRawData.SessionData.WeekendInfo.TrackPitSpeedLimit", "45 mph");
        var s = new IxteNiaSettings();
        var d = new StatusDataBase { Gear = "2" };
        // Session bit 0x4000 shows as safety car with extras on and as plain yellow with them off.
        Assert.Equal(new IFlagState(IFlagScreen.Flag, (int)IFlagKind.SafetyCar), Show(s, d, pm));
        Assert.Equal(new IFlagState(IFlagScreen.Flag, (int)IFlagKind.Yellow), Show(s, d, pm, null, false));
        pm.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.SessionFlags", 0);
        // 45 mph is 72.42 km/h, and 80 km/h is over it, so the screen shows the local speed 50
        // with bit 7 set. Without extras the gear shows instead.
        d.PitLimiterOn = 1; d.SpeedLocal = 50; d.SpeedKmh = 80;   // limite 72,4 km/h: acima
        Assert.Equal(new IFlagState(IFlagScreen.Pit, 50 | 0x80), Show(s, d, pm));
        Assert.Equal(new IFlagState(IFlagScreen.Gear, 2), Show(s, d, pm, null, false));
    }

    [Theory]
    [InlineData(true, "", IFlagScreen.Flag)]
    [InlineData(false, "", IFlagScreen.Idle)]
    [InlineData(true, "4", IFlagScreen.Gear)]
    public void Feed_GreenOnlyWhenAsked(bool showGreen, string gear, IFlagScreen expected)
    {
        var s = new IxteNiaSettings { IFlagShowGreen = showGreen };
        // Green shows only when IFlagShowGreen is set. Otherwise an empty gear leaves the idle
        // screen, and a real gear beats green.
        Assert.Equal(expected, Show(s, new StatusDataBase { Flag_Green = 1, Gear = gear }, null).Screen);
    }

    // ---- IFlagGearFilter: o N segura a marcha anterior um instante ----
    [Fact]
    public void GearFilter_NeutralHold()
    {
        var g = new IFlagGearFilter();
        DateTime t = new DateTime(2026, 1, 1);
        // Trace: N right after 3 keeps showing 3 until 500 ms after the first N. At 650 ms it is
        // 0, and reverse (100) is held the same way.
        Assert.Equal(0, g.Apply(0, t, 500));               // sem marcha antes: N na hora
        Assert.Equal(3, g.Apply(3, t, 500));
        Assert.Equal(3, g.Apply(0, t.AddMilliseconds(100), 500));
        Assert.Equal(3, g.Apply(0, t.AddMilliseconds(550), 500));   // conta do primeiro N
        Assert.Equal(0, g.Apply(0, t.AddMilliseconds(650), 500));
        Assert.Equal(100, g.Apply(100, t.AddMilliseconds(700), 500));
        Assert.Equal(100, g.Apply(0, t.AddMilliseconds(800), 500));
    }

    // ---- IFlagShift.Look ----
    [Theory]
    [InlineData(false, 60, 0.5, 0xDCEBFF, false)]
    [InlineData(false, 60, 0.97, 0xDCEBFF, true)]
    [InlineData(true, 60, 0.6, 0x00C800, false)]
    [InlineData(true, 60, 0.785, 0xFFC800, false)]
    [InlineData(true, 60, 0.99, 0xFF0000, true)]
    [InlineData(true, 99, 0.945, 0xFFC800, false)]   // início acima da troca: fica 5% antes dela
    public void Shift_Look(bool colors, int start, double rpm, int color, bool blink)
    {
        var s = new IxteNiaSettings { IFlagRpmColors = colors, IFlagRpmStart = start };
        int c; bool b;
        // Without colours the light is fixed at 0xDCEBFF and blinks only near the top of the
        // range. With colours, start 60 goes green, amber, then blinking red. A start of 99 is
        // pulled back to 5% below the shift point, so 0.945 is already amber.
        IFlagShift.Look(s, rpm, out c, out b);
        Assert.Equal(color.ToString("X6"), c.ToString("X6"));
        Assert.Equal(blink, b);
    }

    // ---- IFlagController.IdleOwnBrightNow ----
    [Theory]
    [InlineData(true, true, 19, 7, 23, true)]
    [InlineData(true, true, 19, 7, 3, true)]
    [InlineData(true, true, 19, 7, 7, false)]
    [InlineData(true, true, 19, 7, 12, false)]
    [InlineData(true, true, -5, 31, 20, true)]    // -5 = 19h, 31 = 7h
    [InlineData(true, true, 8, 8, 12, true)]
    [InlineData(true, true, 8, 17, 17, false)]
    [InlineData(true, false, 19, 7, 12, true)]
    [InlineData(false, false, 19, 7, 12, false)]
    public void IdleOwnBright_Window(bool own, bool schedule, int from, int to, int hour, bool expected)
    {
        var s = new IxteNiaSettings { IFlagIdleOwnBright = own, IFlagIdleBrightSchedule = schedule, IFlagIdleBrightFrom = from, IFlagIdleBrightTo = to };
        // From 19 to 7 wraps past midnight: 23 and 3 are inside, 7 and 12 outside, so the end hour
        // is excluded. -5 and 31 wrap to 19 and 7. Equal hours mean the whole day. Schedule off
        // means always on, and own brightness off means never.
        Assert.Equal(expected, IFlagController.IdleOwnBrightNow(s, new DateTime(2026, 3, 1, hour, 30, 0)));
    }

    // ---- IFlagReader ----
    static PluginManager With(string name, object value)
    {
        var pm = new PluginManager();
        pm.SetPropertyValue(name, value);
        return pm;
    }

    [Theory]
    [InlineData("N", 0)]
    [InlineData("R", 100)]
    [InlineData("-1", 100)]
    [InlineData(" 3 ", 3)]
    [InlineData("4.0", 4)]
    [InlineData("-", -1)]
    [InlineData("120", -1)]
    public void Reader_Gear(string text, int gear)
    {
        // N is 0, R and -1 are 100, text is trimmed and 4.0 reads as 4. "-" and 120 are -1.
        Assert.Equal(gear, IFlagReader.ReadGear(With("DataCorePlugin.GameData.Gear", text), null));
    }

    [Theory]
    [InlineData(1, 0, 0)]
    [InlineData(2, 1, 1)]
    [InlineData(3, 2, 1)]
    [InlineData(4, 3, 2)]
    [InlineData(5, 1, 2)]
    [InlineData(6, 2, 2)]
    [InlineData("CarRight", 2, 1)]
    public void Reader_Spotter(object code, int sides, int level)
    {
        int lv;
        // The return value holds side bits (1 left, 2 right, 3 both) and lv the level. Code 1
        // gives nothing, 4 gives both sides at level 2, and the name CarRight gives right at level
        // 1.
        Assert.Equal(sides, IFlagReader.ReadSpotter(With("DataCorePlugin.GameRawData.Telemetry.CarLeftRight", code), null, out lv));
        Assert.Equal(level, lv);
    }

    [Theory]
    [InlineData(0x4000, null, IFlagKind.SafetyCar)]
    [InlineData(0x100, null, IFlagKind.DoubleYellow)]
    [InlineData(0x40, null, IFlagKind.RedYellow)]
    [InlineData("yellowWaving", null, IFlagKind.DoubleYellow)]
    [InlineData(0, "Chequered", IFlagKind.Checkered)]
    [InlineData(0, "Green/White", IFlagKind.GreenWhite)]
    [InlineData(0, "Full Course Yellow", IFlagKind.SafetyCar)]
    [InlineData(0, "", IFlagKind.None)]
    public void Reader_FlagFromBitsAndName(object sessionFlags, string name, IFlagKind expected)
    {
        var pm = With("DataCorePlugin.GameRawData.Telemetry.SessionFlags", sessionFlags);
        // Session bits decide first. A text such as yellowWaving also counts, and with no bits the
        // flag name is used. An empty name gives None.
        Assert.Equal(expected, IFlagReader.ReadFlag(pm, new StatusDataBase { Flag_Name = name }));
    }

    [Fact]
    public void Reader_LocalFlagsOutrankCaution()
    {
        var pm = With("DataCorePlugin.GameRawData.Telemetry.SessionFlags", 0x4000);
        // A local red flag beats the safety-car bit, but a local blue flag does not.
        Assert.Equal(IFlagKind.Red, IFlagReader.ReadFlag(pm, new StatusDataBase { Flag_Red = 1 }));
        Assert.Equal(IFlagKind.SafetyCar, IFlagReader.ReadFlag(pm, new StatusDataBase { Flag_Blue = 1 }));
    }

    [Theory]
    [InlineData("45 mph", 72.42048)]
    [InlineData("72.00 kph", 72.0)]
    [InlineData("80,5 km/h", 80.5)]
    [InlineData("", -1.0)]
    public void Reader_PitLimitKmh(string text, double kmh)
    {
        // 45 mph × 1.609344 = 72.42048. kph and km/h with a comma decimal are also read, and empty
        // text gives -1. The values are compared to 4 decimals.
        Assert.Equal(kmh, IFlagReader.PitLimitKmh(With("DataCorePlugin.GameRawData.SessionData.WeekendInfo.TrackPitSpeedLimit", text)), 4);
    }
}
