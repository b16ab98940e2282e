/*
 * Drives one shared plugin and its fake Glow Disc and Race Control boards, all owned by the Rig
 * fixture of the Boards collection, and checks the text frames each board logs. Every test in the
 * collection gets the same Rig instance, so each test puts back what it changes: it ends out of
 * game, clears the car-beside property and restores unit counts. The usual step notes how many
 * lines a board has logged, drives the plugin with in- or out-of-game data, and inspects only the
 * lines after that mark.
 */
using System.Linq;
using IxteNia.Boards;
using User.IxteNia;
using Xunit;

[Collection("Boards")]
public class BoardsTests
{
    readonly Rig _rig;
    public BoardsTests(Rig rig) { _rig = rig; }

    /// <summary>
    /// #00 and #01 open the state frames. #00 carries the in-game level as two hex digits, and
    /// #0100 is sent out of game.
    /// </summary>
    static bool State(string l) { return l.StartsWith("#00") || l.StartsWith("#01"); }

    [Fact]
    public void GlowDiscBrakeLightFollowsBrakeTimesSpeed()
    {
        // A placa SYNC manda: a cor gravada nela vira a do perfil e não é reenviada.
        LampProfile p = _rig.Plugin.EditProfile;
        // The board's stored colour 12,34,56 must show up in the profile being edited.
        Assert.Equal(new[] { 0x12, 0x34, 0x56 }, new[] { p.LampR, p.LampG, p.LampB });
        Assert.DoesNotContain(_rig.Lamp.Lines(), l => l.StartsWith("#02"));

        // Waits until brightness from brake heat falls to 0, so braking from earlier driving
        // cannot raise the levels read below.
        _rig.DriveUntil(Rig.Out(), () => _rig.Plugin.BrightnessFromHeat() == 0, 5000);
        int mark = _rig.Lamp.Lines().Count;
        _rig.Drive(Rig.Out(), 300);
        Assert.StartsWith("#0100", _rig.Lamp.Lines().Skip(mark).Last(State));   // fora do jogo: standby

        mark = _rig.Lamp.Lines().Count;
        _rig.Drive(Rig.In(speed: 0, brake: 100), 500);   // parado o freio não esquenta
        Assert.All(Rig.Since(_rig.Lamp, mark, "#00"), f => Assert.StartsWith("#0000", f));

        mark = _rig.Lamp.Lines().Count;
        _rig.Drive(Rig.In(speed: 150, brake: 100), 1500);
        // Characters 3 and 4 of each #00 frame are the level in hex; the list must never drop and
        // must end at FF = 255.
        var levels = Rig.Since(_rig.Lamp, mark, "#00").Select(f => System.Convert.ToInt32(f.Substring(3, 2), 16)).ToList();
        Assert.Equal(levels.OrderBy(v => v), levels);
        Assert.Equal(255, levels.Last());
        // Leaves the shared rig out of game for the next test.
        _rig.Drive(Rig.Out(), 100);
    }

    [Fact]
    public void RaceControlShowsGearYellowFlagAndCarOnTheLeft()
    {
        int mark = _rig.Flag.Lines().Count;
        _rig.Drive(Rig.In(gear: "3"), 300);
        // Gear 3 with no flag ends in a frame starting #000203.
        Assert.StartsWith("#000203", Rig.Since(_rig.Flag, mark, "#00").Last());

        mark = _rig.Flag.Lines().Count;
        _rig.Drive(Rig.In(gear: "3", yellow: 1), 300);
        Assert.StartsWith("#000102", Rig.Since(_rig.Flag, mark, "#00").Last());

        mark = _rig.Flag.Lines().Count;
        // Sets the car-beside property to 2 and resets it to null right after, so later tests see
        // no car.
        _rig.Pm.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.CarLeftRight", 2);
        _rig.Drive(Rig.In(gear: "3", yellow: 1), 300);
        _rig.Pm.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.CarLeftRight", null);
        Assert.StartsWith("#000311", Rig.Since(_rig.Flag, mark, "#00").Last());
        _rig.Drive(Rig.Out(), 500);
    }

    [Fact]
    public void PanelActionsEndOnTheWire()
    {
        int mark = _rig.Lamp.Lines().Count;
        // 200 is C8 in hex, which the state frame during the test must carry.
        _rig.Plugin.SendTestValue(200);
        _rig.Plugin.TestStartLights();
        _rig.Drive(Rig.Out(), 200);
        Assert.StartsWith("#00C8", _rig.Lamp.Lines().Skip(mark).Last(State));   // teste: modo jogo, brilho fixo
        Assert.Contains("#0A01000000", _rig.Lamp.Lines().Skip(mark));
        _rig.Plugin.StopTest();
        mark = _rig.Lamp.Lines().Count;
        _rig.Drive(Rig.Out(), 200);
        // After StopTest the disc falls back to a #01 frame.
        Assert.StartsWith("#01", _rig.Lamp.Lines().Skip(mark).Last(State));

        mark = _rig.Flag.Lines().Count;
        _rig.Plugin.IFlagSendTest(IFlagScreen.Flag, (int)IFlagKind.Checkered);
        _rig.Drive(Rig.Out(), 200);
        Assert.StartsWith("#000106", Rig.Since(_rig.Flag, mark, "#00").Last());
        _rig.Plugin.IFlagStopTest();

        // Uma segunda unidade na porta escolhida: conecta, recebe o visual e a tela; removida, para.
        using (var extra = new Board("Race Control 2", Program.RaceControl.Replace("ID=RC01", "ID=RC02")) { Quiet = true })
        {
            IFlagUnit unit = _rig.Plugin.IFlagAddUnit();
            // Points the added unit at the second board's port.
            unit.PortName = extra.Port;
            // A connection alone does not pass: a #00 frame must also reach the new board, within
            // 10 s.
            Assert.True(_rig.DriveUntil(Rig.Out(), () => _rig.Plugin.IFlagUnitConnected(unit) && extra.Lines().Any(l => l.StartsWith("#00")), 10000));
            Assert.Contains("#T01", extra.Lines());
            _rig.Plugin.IFlagRemoveUnit(unit);
            // A short drive lets the removal take effect before the count; the next 300 ms must
            // then add no lines.
            _rig.Drive(Rig.Out(), 100);
            int count = extra.Lines().Count;
            _rig.Drive(Rig.Out(), 300);
            Assert.Equal(count, extra.Lines().Count);
            // Exactly one unit is left in the settings.
            Assert.Single(_rig.Plugin.Settings.IFlagUnits);
        }
    }

    [Fact]
    public void SeveralGlowDiscsKeepTheirBoardsAndShareTheProfile()
    {
        using (var second = new Board("Glow Disc 2", Program.GlowDisc.Replace("ID=GD01", "ID=GD02")) { Quiet = true })
        {
            _rig.Plugin.Settings.LampUnits = 2;
            Assert.True(_rig.DriveUntil(Rig.Out(), () => _rig.Plugin.LampConnectedCount == 2, 30000), _rig.Plugin.GetStatusText());
            _rig.Drive(Rig.Out(), 1200);   // o gerenciador anota as placas no seu tique
            // Board IDs are joined with ';', and LampPortBoards pairs each port with its ID as
            // port=ID.
            Assert.Equal("GD01;GD02", _rig.Plugin.Settings.LampBoardIds);
            Assert.Contains(_rig.Lamp.Port + "=GD01", _rig.Plugin.Settings.LampPortBoards);
            Assert.Contains(second.Port + "=GD02", _rig.Plugin.Settings.LampPortBoards);

            int a = _rig.Lamp.Lines().Count, b = second.Lines().Count;
            // Edits the second unit's profile; CopyProfileToAll must push its colour to both
            // boards.
            _rig.Plugin.EditIndex = 1;
            LampProfile p = _rig.Plugin.EditProfile;
            p.LampR = 0x40; p.LampG = 0x80; p.LampB = 0xC0;
            _rig.Plugin.CopyProfileToAll();
            _rig.Drive(Rig.Out(), 200);
            // #02 followed by 00 and the colour 40 80 C0.
            Assert.Contains("#02004080C0", _rig.Lamp.Lines().Skip(a));
            Assert.Contains("#02004080C0", second.Lines().Skip(b));

            // Restores edit index 0 and one unit so the shared rig matches what the other tests
            // expect; 1200 ms gives the manager a tick to act on the change.
            _rig.Plugin.EditIndex = 0;
            _rig.Plugin.Settings.LampUnits = 1;
            _rig.Drive(Rig.Out(), 1200);
        }
    }
}
