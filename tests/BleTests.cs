using System;
using System.IO;
using System.Linq;
using IxteNia.Boards;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

// Um Glow Disc só pelo Bluetooth LE: o pty dele não é /dev/ttyUSB<n>, o stand-in do Bluetooth LE o
// mostra como aparelho pareado (IXTENIA_BLE_PORT) e o BlePort conversa com ele pela FFE1.
public class BleTests
{
    [Fact]
    public void GlowDiscOverBluetoothLE_FoundAdoptedAndDriven()
    {
        Rig.Clean();
        Directory.CreateDirectory(Rig.Common);
        File.WriteAllText(Path.Combine(Rig.Common, "IxteNiaPlugin.IxteNiaSettings.json"), "{ \"ShowIFlagTab\": false, \"ShowAmbiTab\": false }");
        var pm = new PluginManager();
        using (var disc = new Board("Glow Disc BLE", Program.GlowDisc.Replace("LAMPC=FF3800", "LAMPC=123456"), false) { Quiet = true })
        {
            Environment.SetEnvironmentVariable("IXTENIA_BLE_PORT", disc.Port);
            var p = Rig.Start(pm);
            try
            {
                Assert.True(Rig.DriveUntil(p, pm, Rig.Out(), () => p.IsConnected, 40000), p.GetStatusText());
                Assert.Matches("^BLE:[0-9A-F]{12}$", p.ResolvedPort);
                Func<int[]> lamp = () => new[] { p.EditProfile.LampR, p.EditProfile.LampG, p.EditProfile.LampB };
                Rig.DriveUntil(p, pm, Rig.Out(), () => lamp()[0] == 0x12, 3000);   // a placa SYNC manda na cor
                Assert.Equal(new[] { 0x12, 0x34, 0x56 }, lamp());

                int mark = disc.Lines().Count;
                Rig.DriveUntil(p, pm, Rig.In(speed: 150, brake: 100), () => Rig.Since(disc, mark, "#00").Any(f => f.StartsWith("#00FF")), 5000);
                Assert.Contains(Rig.Since(disc, mark, "#00"), f => f.StartsWith("#00FF"));   // freio no fundo a 150 km/h: brilho máximo
            }
            finally
            {
                p.End(pm);
                Environment.SetEnvironmentVariable("IXTENIA_BLE_PORT", null);
                Rig.Clean();
            }
        }
    }
}
