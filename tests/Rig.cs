using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using IxteNia.Boards;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

// O SimHub com o plugin (Init, DataUpdate, End) e as placas de mentira num pty: um Glow Disc
// SYNC com cores próprias e um Race Control. As duas são achadas pela procura automática.
public sealed class Rig : IDisposable
{
    public static readonly string Common = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common");
    public readonly Board Lamp = new Board("Glow Disc", Program.GlowDisc.Replace("LAMPC=FF3800", "LAMPC=123456")) { Quiet = true };
    public readonly Board Flag = new Board("Race Control", Program.RaceControl) { Quiet = true };
    public readonly PluginManager Pm = new PluginManager();
    public readonly IxteNiaPlugin Plugin;

    public Rig()
    {
        Clean();
        Directory.CreateDirectory(Common);
        File.WriteAllText(Path.Combine(Common, "IxteNiaPlugin.IxteNiaSettings.json"), "{ \"ShowIFlagTab\": true, \"IFlagStartLights\": false }");
        Plugin = Start(Pm);
        Assert.True(DriveUntil(Out(), () => Plugin.IsConnected && Plugin.IFlagConnected, 40000), "as placas não conectaram: " + Plugin.GetStatusText());
    }

    // Como o SimHub: o PluginManager entra antes do Init.
    public static IxteNiaPlugin Start(PluginManager pm)
    {
        var p = new IxteNiaPlugin { PluginManager = pm };
        p.Init(pm);
        return p;
    }

    public static void Clean()
    {
        if (Directory.Exists(Common)) Directory.Delete(Common, true);
    }

    public static GameData Out() { return new GameData { NewData = new StatusDataBase() }; }

    public static GameData In(double speed = 0, double brake = 0, string gear = "N", int yellow = 0)
    {
        return new GameData { GameRunning = true, NewData = new StatusDataBase { SpeedKmh = speed, SpeedLocal = speed, Brake = brake, Gear = gear, Rpms = 3000, MaxRpm = 8000, Flag_Yellow = yellow } };
    }

    // Como o SimHub: DataUpdate umas 60 vezes por segundo.
    public void Drive(GameData data, int ms) { DriveUntil(data, () => false, ms); }

    public bool DriveUntil(GameData data, Func<bool> done, int ms) { return DriveUntil(Plugin, Pm, data, done, ms); }

    public static bool DriveUntil(IxteNiaPlugin plugin, PluginManager pm, GameData data, Func<bool> done, int ms)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            plugin.DataUpdate(pm, ref data);
            if (done()) return true;
            Thread.Sleep(16);
        }
        return false;
    }

    // As linhas que a placa recebeu depois da marca, só as que começam com o prefixo.
    public static List<string> Since(Board b, int mark, string prefix)
    {
        return b.Lines().Skip(mark).Where(l => l.StartsWith(prefix)).ToList();
    }

    public void Dispose()
    {
        Plugin.End(Pm);
        Lamp.Dispose();
        Flag.Dispose();
        Clean();
    }
}

[CollectionDefinition("Boards")]
public sealed class BoardsCollection : ICollectionFixture<Rig> { }
