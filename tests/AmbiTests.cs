/*
 * Checks the Horizon bar in two layers. The pure tests call AmbiTelemetry.Render with a hand-built
 * AmbiGameState, a zone count and a tick, and read the result as 3 bytes per zone;
 * AmbiEngine.Process, Slice and Frame are checked on fixed bytes with exact outputs. The last test
 * runs the whole plugin against a fake bar on a pseudo-terminal. It writes the settings JSON
 * before Rig.Start so the plugin loads them, then reads the lines the bar logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameReaderCommon;
using IxteNia.Boards;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

// Horizon: o fundo da telemetria e o caminho de um quadro até a barra.
public class AmbiTests
{
    /// <summary>
    /// R,G,B triples compared against one zone of Render's output; Off is what an unlit zone holds.
    /// </summary>
    static readonly byte[] Off = { 0, 0, 0 }, Red = { 255, 0, 0 }, Green = { 0, 255, 40 }, Amber = { 255, 150, 0 };

    /// <summary>
    /// Zone z is bytes z*3 to z*3+2, so zone 2 of a 10-zone buffer is bytes 6 to 8.
    /// </summary>
    static byte[] Zone(byte[] o, int z) { return o.Skip(z * 3).Take(3).ToArray(); }
    /// <summary>
    /// A zone counts as lit if any of its three bytes is nonzero, so dim colours still count.
    /// </summary>
    static int LitCount(byte[] o) { return Enumerable.Range(0, o.Length / 3).Count(z => Zone(o, z).Any(b => b != 0)); }

    /// <summary>
    /// Turns off the flag and spotter layers so only the chosen gauge reaches the output, RPM
    /// unless another Show value is passed.
    /// </summary>
    static AmbiSettings Quiet(int show = AmbiTelemetry.ShowRpm)
    {
        return new AmbiSettings { TelemetryShow = show, TelemetryFlags = false, TelemetrySpotter = false };
    }

    [Theory]
    [InlineData(0.5, 0, 0)]       // abaixo do início: nada aceso
    [InlineData(0.77, 0, 5)]      // 45% do caminho entre 60% e a troca: 5 zonas
    [InlineData(0.99, 0, 10)]     // limitador: tudo vermelho...
    [InlineData(0.99, 125, 0)]    // ...piscando
    public void Rpm_FillAndShiftBlink(double rpm, int tick, int lit)
    {
        // Ten zones; at the limiter, tick 125 against tick 0 shows the blink turning the whole bar
        // dark on that tick.
        byte[] o = AmbiTelemetry.Render(new AmbiGameState { Rpm = rpm }, Quiet(), 10, tick);
        Assert.Equal(lit, LitCount(o));
        // Zone 0 fills first, so its colour tells the stage: red from 0.98 up, green below.
        if (lit > 0) Assert.Equal(rpm >= 0.98 ? Red : Green, Zone(o, 0));
        // With 5 lit, zone 0 lit and zone 5 dark, the fill runs from zone 0 without gaps.
        if (lit == 5) Assert.Equal(Off, Zone(o, 5));
    }

    [Fact]
    public void Rpm_FromCenter_GrowsBothWays()
    {
        var s = Quiet(); s.TelemetryFromCenter = true;
        // From the centre of 10 zones the same 0.77 fill lights 6 zones, 2 to 7: three on each
        // side of the gap between zones 4 and 5.
        byte[] o = AmbiTelemetry.Render(new AmbiGameState { Rpm = 0.77 }, s, 10, 0);
        Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, Enumerable.Range(0, 10).Where(z => Zone(o, z).Any(b => b != 0)));
    }

    [Fact]
    public void Pedals_BrakeLeftThrottleRight_SpeedAll()
    {
        // With 11 zones, zone 5 is the centre and stays dark. Half brake lights three red zones to
        // its left (2 to 4), and even 1% throttle lights one green zone to its right.
        byte[] o = AmbiTelemetry.Render(new AmbiGameState { Brake = 0.5, Throttle = 0.01 }, Quiet(AmbiTelemetry.ShowPedals), 11, 0);
        Assert.Equal(new[] { 2, 3, 4, 6 }, Enumerable.Range(0, 11).Where(z => Zone(o, z).Any(b => b != 0)));
        Assert.Equal(Red, Zone(o, 2));
        Assert.Equal(Green, Zone(o, 6));
        // Speed above 1.0 still lights exactly the 8 zones there are.
        o = AmbiTelemetry.Render(new AmbiGameState { Speed = 1.2 }, Quiet(AmbiTelemetry.ShowSpeed), 8, 0);
        Assert.Equal(8, LitCount(o));
    }

    [Fact]
    public void Flags_BlinkOverAll_OnlyFromPriorityTwo()
    {
        var s = Quiet(); s.TelemetryFlags = true;
        var g = new AmbiGameState { Rpm = 0.77, Flag = IFlagKind.Yellow };
        // A yellow flag covers the RPM fill: every zone turns 255,200,0 at tick 0, and all go dark
        // at tick 125.
        Assert.True(Enumerable.Range(0, 10).All(z => Zone(AmbiTelemetry.Render(g, s, 10, 0), z).SequenceEqual(new byte[] { 255, 200, 0 })));
        Assert.Equal(0, LitCount(AmbiTelemetry.Render(g, s, 10, 125)));
        g.Flag = IFlagKind.Checkered;
        // Checkered lights zones in pairs with two-zone gaps: 0,1 then 4,5 then 8,9.
        Assert.Equal(new[] { 0, 1, 4, 5, 8, 9 }, Enumerable.Range(0, 10).Where(z => Zone(AmbiTelemetry.Render(g, s, 10, 0), z).Any(b => b != 0)));
        g.Flag = IFlagKind.Green;   // prioridade 1: fica o RPM
        Assert.Equal(5, LitCount(AmbiTelemetry.Render(g, s, 10, 125)));
    }

    [Fact]
    public void Spotter_FarEndOfEachSide_AndMirror()
    {
        var s = Quiet(); s.TelemetrySpotter = true;
        // On 20 zones, one car on side 1 at level 1 lights 3 zones, with zone 2 amber.
        byte[] left = AmbiTelemetry.Render(new AmbiGameState { Sides = 1, Level = 1 }, s, 20, 0);
        Assert.Equal(3, LitCount(left));
        Assert.Equal(Amber, Zone(left, 2));
        // Sides = 3 lights both ends, zone 0 and zone 19, for 6 zones in all, and level 2 makes
        // them red.
        byte[] both = AmbiTelemetry.Render(new AmbiGameState { Sides = 3, Level = 2 }, s, 20, 0);
        Assert.Equal(Red, Zone(both, 0));
        Assert.Equal(Red, Zone(both, 19));
        Assert.Equal(6, LitCount(both));
        s.Reverse = true;   // espelhado: o carro à esquerda acende a outra ponta
        byte[] m = AmbiTelemetry.Render(new AmbiGameState { Sides = 1, Level = 1 }, s, 20, 0);
        Assert.Equal(Amber, Zone(m, 19));
        Assert.Equal(Off, Zone(m, 0));
    }

    [Fact]
    public void Process_BlackCutSaturationGammaReverse()
    {
        // BlackCut 12 turns 11,10,10 into 0,0,0 because every channel is below it. Grey 128 stays
        // grey at 74, so saturation leaves equal channels equal. 200,100,0 becomes 195,47,0.
        var s = new AmbiSettings { BlackCut = 12, Saturation = 1.2 };
        byte[] raw = { 11, 10, 10, 128, 128, 128, 200, 100, 0 };
        Assert.Equal(new byte[] { 0, 0, 0, 74, 74, 74, 195, 47, 0 }, AmbiEngine.Process(raw, 3, s));
        // Reverse swaps whole pixels, not bytes: 195,47,0 moves to the front with its channels in
        // their order.
        s.Reverse = true;
        Assert.Equal(new byte[] { 195, 47, 0, 74, 74, 74, 0, 0, 0 }, AmbiEngine.Process(raw, 3, s));
    }

    [Fact]
    public void Slice_EachBarItsOwnHalf()
    {
        // 2 barras: a captura dobra; o carro à esquerda cai na barra da esquerda (lado 2).
        var s = Quiet(); s.TelemetrySpotter = true;
        // Rendered at 20 zones for two bars of 10 each.
        byte[] full = AmbiTelemetry.Render(new AmbiGameState { Sides = 1, Level = 1 }, s, 20, 0);
        // Side 2 takes the half holding zone 0, where the amber car is; side 1 takes the other,
        // dark half.
        byte[] leftBar = AmbiEngine.Slice(full, 20, 10, 2), rightBar = AmbiEngine.Slice(full, 20, 10, 1);
        Assert.Equal(Amber, Zone(leftBar, 0));
        Assert.Equal(0, LitCount(rightBar));
        byte[] pairs = { 10, 20, 30, 11, 21, 31, 0, 0, 0, 255, 255, 255 };
        // Side 0 squeezes 4 zones into 2 by averaging neighbours, with halves rounded up:
        // (10+11)/2 = 10.5 gives 11, and (0+255)/2 = 127.5 gives 128.
        Assert.Equal(new byte[] { 11, 21, 31, 128, 128, 128 }, AmbiEngine.Slice(pairs, 4, 2, 0));
        // When the source and target counts match, side 1 returns the bytes unchanged.
        Assert.Equal(pairs, AmbiEngine.Slice(pairs, 4, 4, 1));
    }

    [Fact]
    public void Frame_HeaderLengthAndXor()
    {
        byte[] rgb = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        byte[] f = AmbiEngine.Frame(7, rgb);
        // 305 = 4 header bytes (marker, sequence, length low, length high) + 300 payload bytes + 1
        // check byte.
        Assert.Equal(305, f.Length);
        // 300 splits as 44 in the low byte and 1 in the high byte (1*256 + 44).
        Assert.Equal(new byte[] { 0xA5, 7, 300 & 0xFF, 1 }, f.Take(4).ToArray());
        Assert.Equal(rgb, f.Skip(4).Take(300).ToArray());
        // Skipping only 0xA5 shows that the check byte covers the sequence, length and payload but
        // not the marker.
        Assert.Equal(0, f.Skip(1).Aggregate(0, (x, b) => x ^ b));   // seq..xor somam zero
    }

    // O plugin com o Horizon ligado e a barra de mentira num /dev/ttyUSB<n>: a procura do motor a
    // acha, fora do jogo vai o abajur, no jogo os quadros da telemetria, e a barra confirma cada um.
    [Fact]
    public void Bar_FoundByTheScan_LampOutOfGame_RpmFramesInGame_AcksCounted()
    {
        // Removes leftover settings so the two files written next are the only ones the plugin
        // reads.
        Rig.Clean();
        Directory.CreateDirectory(Rig.Common);
        // Names follow PluginsData/Common/<plugin class>.<key>.json; only the Horizon tab is left
        // on.
        File.WriteAllText(Path.Combine(Rig.Common, "IxteNiaPlugin.IxteNiaSettings.json"), "{ \"ShowLampTab\": false, \"ShowIFlagTab\": false, \"ShowAmbiTab\": true }");
        File.WriteAllText(Path.Combine(Rig.Common, "IxteNiaPlugin.IxteNiaAmbiSettings.json"), "{ \"GameMode\": 1, \"LampScene\": 4, \"TelemetryFlags\": false, \"TelemetrySpotter\": false }");
        var pm = new PluginManager();
        // The using block wraps the try, so the plugin ends before the bar is disposed.
        using (var bar = new Board("Horizon", Program.Horizon) { Quiet = true })
        {
            var p = Rig.Start(pm);
            try
            {
                var outOfGame = new GameData { NewData = new StatusDataBase() };
                // Out of game, with GameMode 1 and LampScene 4, the plugin must find the bar by
                // its own port scan and send #I4 within 15 s; Status becomes the failure message.
                Assert.True(Rig.DriveUntil(p, pm, outOfGame, () => bar.Lines().Contains("#I4"), 15000), p.Ambi.Status);
                Assert.StartsWith("Conectado em " + bar.Port, p.Ambi.BarStatus(0));
                Assert.Contains(bar.Lines(), l => l.StartsWith("#C"));
                Assert.Contains("#A128", bar.Lines());
                Assert.Contains("#V5", bar.Lines());

                // Baseline, so the later check counts only acks that arrive during the in-game
                // frames.
                long acks = p.Ambi.AckOk;
                var lit = new List<int>();
                foreach (double rpm in new[] { 4000, 6000, 7500 })
                {
                    // Against MaxRpm 8000, the three steps are 0.5, 0.75 and 0.9375 of the range.
                    var inGame = new GameData { GameRunning = true, NewData = new StatusDataBase { Rpms = rpm, MaxRpm = 8000 } };
                    int mark = bar.Lines().Count;
                    // The condition never holds, so DriveUntil just drives for the full 600 ms.
                    Rig.DriveUntil(p, pm, inGame, () => false, 600);
                    string last = Rig.Since(bar, mark, "A5 ").Last();
                    // In the last frame line the bar logged, counts the hex colours after ':' that
                    // are not 000000, which are the lit zones.
                    lit.Add(last.Substring(last.IndexOf(':') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Count(c => c != "000000"));
                }
                Assert.Equal(0, lit[0]);   // abaixo do início (60%): apagada
                Assert.True(lit[1] > 0 && lit[2] > lit[1], string.Join(",", lit));
                Assert.True(p.Ambi.AckOk > acks);
                Assert.Equal(0, p.Ambi.AckBad);
            }
            finally { p.End(pm); Rig.Clean(); }
        }
    }
}
