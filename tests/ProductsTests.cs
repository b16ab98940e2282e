/*
 * Checks that the installed product file sets which tabs show, and that this is applied once per
 * stamp, so later changes made by the user survive a restart. Also checks that a port listed in
 * SimHub's own serial dash settings shows up as a warning on the tab using it, and that the file
 * is read again when it changes.
 */
using System.IO;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

// O pacote instalado escolhe as abas; portas que o SimHub também usa viram aviso na aba.
public class ProductsTests
{
    /// <summary>
    /// The product file sits in the plugin folder and is deleted in the finally block, so later
    /// tests start without it.
    /// </summary>
    static readonly string Products = Path.Combine(ProductSelection.PluginFolder(), ProductSelection.FileName);

    [Fact]
    public void AProductFileSwitchesTheTabsOncePerStamp()
    {
        Rig.Clean();
        var pm = new PluginManager();
        try
        {
            // Stamp "a" hides the lamp tab and shows the flag tab.
            File.WriteAllText(Products, "{ \"Lamp\": false, \"IFlag\": true, \"Ambi\": false, \"Stamp\": \"a\" }");
            IxteNiaPlugin p = Rig.Start(pm);
            Assert.False(p.Settings.ShowLampTab);
            Assert.True(p.Settings.ShowIFlagTab);
            p.Settings.ShowLampTab = true;   // o usuário liga de volta
            p.End(pm);

            // The stamp is unchanged, so the file is not applied again and the lamp tab the user
            // switched on (saved by End) stays on.
            p = Rig.Start(pm);   // mesmo carimbo: a escolha do usuário fica
            Assert.True(p.Settings.ShowLampTab);
            p.End(pm);
        }
        finally { File.Delete(Products); Rig.Clean(); }
    }

    [Fact]
    public void APortInSimHubsOwnSettingsIsAConflict()
    {
        Rig.Clean();
        Directory.CreateDirectory(Rig.Common);
        // This is SimHub's own serial dash settings file in the shared data folder.
        string dash = Path.Combine(Rig.Common, "SerialDashPlugin.json");
        var pm = new PluginManager();
        IxteNiaPlugin p = Rig.Start(pm);
        try
        {
            // The lamp uses COM7, which is listed there, so its warning names the port and the
            // file. The flag unit uses COM8, which is not listed, so its warning is empty.
            File.WriteAllText(dash, "{ \"Devices\": [ { \"Name\": \"Painel\", \"Port\": \"COM7\" } ] }");
            p.Settings.PortName = "COM7";
            p.Settings.IFlagUnits[0].PortName = "COM8";
            string w = p.LampConflictWarning();
            Assert.Contains("COM7", w);
            Assert.Contains("SerialDashPlugin", w);
            Assert.Equal("", p.IFlagConflictWarning());

            File.WriteAllText(dash, "{ \"Devices\": [ { \"Port\": \"COM8\" } ] }");   // lido de novo quando muda
            // Pushing the write time forward makes the rewrite count as a change even if it lands
            // within the same timestamp.
            File.SetLastWriteTimeUtc(dash, System.DateTime.UtcNow.AddSeconds(5));
            Assert.Contains("COM8", p.IFlagConflictWarning());
        }
        finally { p.End(pm); Rig.Clean(); }
    }
}
