/*
 * Runs the plugin's Init and End as SimHub would, against the settings files in the shared data
 * folder. Init fills in defaults, adopts the older Horizon settings file under the new name, and
 * clamps out-of-range values. End writes both the main and the Horizon files. Each test deletes
 * the three files first and asserts that no product file is present, since one would change which
 * tabs show.
 */
using System;
using System.IO;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

// O plugin como o SimHub o roda: Init lê/ajusta as configurações, End as grava.
public class StartStopTests : IDisposable
{
    static readonly string Dir = Rig.Common;
    static readonly string Main = Path.Combine(Dir, "IxteNiaPlugin.IxteNiaSettings.json");
    static readonly string AmbiNew = Path.Combine(Dir, "IxteNiaPlugin.IxteNiaAmbiSettings.json");
    /// <summary>
    /// This is the older file name, read only so it can be adopted.
    /// </summary>
    static readonly string AmbiOld = Path.Combine(Dir, "AmbiPlugin.IxteNiaAmbiSettings.json");

    public StartStopTests() { Clean(); Directory.CreateDirectory(Dir); }
    public void Dispose() { Clean(); }

    static void Clean()
    {
        foreach (string f in new[] { Main, AmbiNew, AmbiOld }) File.Delete(f);
        // A product file left behind by another test would override the tab defaults checked here.
        Assert.False(File.Exists(Path.Combine(ProductSelection.PluginFolder(), ProductSelection.FileName)));
    }

    [Fact]
    public void NoSettingsFile_DefaultsPropertiesAndBothFilesOnEnd()
    {
        var pm = new PluginManager();
        var p = Rig.Start(pm);
        // Defaults are one flag unit watching both sides (3), and the published properties start
        // at zero, disconnected and idle.
        Assert.True(p.Settings.ShowLampTab);
        Assert.False(p.Settings.ShowAmbiTab);
        Assert.Single(p.Settings.IFlagUnits);
        Assert.Equal(3, p.Settings.IFlagUnits[0].SpotterSide);
        Assert.Equal(0.0, pm.GetPropertyValue("IxteNiaPlugin.IxteNia.Heat"));
        Assert.Equal(0, pm.GetPropertyValue("IxteNiaPlugin.IxteNia.Brightness"));
        Assert.Equal(false, pm.GetPropertyValue("IxteNiaPlugin.IxteNia.IFlag.Connected"));
        Assert.Equal((int)IFlagScreen.Idle, pm.GetPropertyValue("IxteNiaPlugin.IxteNia.IFlag.Screen"));
        // End writes both files even though nothing was changed.
        p.End(pm);
        Assert.True(File.Exists(Main));
        Assert.True(File.Exists(AmbiNew));
    }

    [Fact]
    public void OldHorizonSettings_AdoptedAndTabShown()
    {
        // Only the old file exists, so its zones and scene come across, the new file is created
        // and the bar tab shows.
        File.WriteAllText(AmbiOld, "{\"Zones\": 40, \"LampScene\": 4}");
        var pm = new PluginManager();
        var p = Rig.Start(pm);
        try
        {
            Assert.True(File.Exists(AmbiNew));
            Assert.True(p.Settings.ShowAmbiTab);
            Assert.Equal(40, p.Ambi.Settings.Zones);
            Assert.Equal(4, p.Ambi.Settings.LampScene);
        }
        finally { p.End(pm); }
    }

    [Fact]
    public void OutOfRangeSettings_MadeSane()
    {
        File.WriteAllText(Main, "{\"IFlagRotate\": 7, \"IFlagFont\": 9, \"IFlagBrightness\": 300, \"IFlagUnits\": null,"
            + " \"IFlagPortName\": \"COM7\", \"IFlagGearR\": 400, \"IFlagSpotterG\": -5, \"LampR\": 0, \"LampG\": 0, \"LampB\": 0,"
            + " \"ShowLampTab\": false, \"ShowIFlagTab\": false, \"ShowAmbiTab\": false, \"DeveloperMode\": true}");
        var pm = new PluginManager();
        var p = Rig.Start(pm);
        try
        {
            IxteNiaSettings s = p.Settings;
            // Each bad value is clamped: 7 and 9 go to 0, 300 to 100, 400 to 255 and -5 to 0. An
            // all-zero lamp colour goes back to 255,56,0.
            Assert.Equal(0, s.IFlagRotate);
            Assert.Equal(0, s.IFlagFont);
            Assert.Equal(100, s.IFlagBrightness);
            Assert.Equal(255, s.IFlagGearR);
            Assert.Equal(0, s.IFlagSpotterG);
            Assert.Equal(new[] { 255, 56, 0 }, new[] { s.LampR, s.LampG, s.LampB });
            // With every tab off and no product file, the lamp tab comes back, and developer mode
            // is cleared.
            Assert.True(s.ShowLampTab);          // nenhum produto: o Glow Disc volta
            Assert.False(s.DeveloperMode);
            // Null units become one unit that takes the old single port name COM7, with rotation 0
            // and a new non-empty id.
            IFlagUnit u = Assert.Single(s.IFlagUnits);
            Assert.Equal("COM7", u.PortName);
            Assert.Equal(0, u.Rotate);
            Assert.False(string.IsNullOrEmpty(u.Id));
        }
        finally { p.End(pm); }
    }
}
