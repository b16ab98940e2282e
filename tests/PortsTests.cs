/*
 * Runs the port-search rules against the real port list, where the fake boards appear as USB
 * serial devices. Ports keeps state between calls: ports claimed by another product, silent ports
 * set aside, and a Version that counts changes in the set of ports. A manual port name bypasses
 * the search.
 */
using System.Linq;
using IxteNia.Boards;
using User.IxteNia;
using Xunit;

// As regras da procura sobre a lista real de portas (as placas de mentira aparecem como /dev/ttyUSB<n>).
public class PortsTests
{
    /// <summary>
    /// The manual name and the Bluetooth switch go straight to the blocking search, and only the
    /// names are kept.
    /// </summary>
    static string[] Names(string manual, bool bluetooth) { return Ports.CandidatesBlocking(manual, bluetooth).Select(p => p.Name).ToArray(); }

    [Fact]
    public void CandidatesLeaveOtherProductsAsideButKeepAManualPort()
    {
        using (var mine = new Board("A", Program.GlowDisc) { Quiet = true })
        using (var bar = new Board("B", Program.GlowDisc) { Quiet = true })
        {
            Assert.Contains(mine.Port, Names("", true));
            // A candidate is still found with Bluetooth off because the board is on a USB serial
            // port.
            Assert.True(Ports.HasCandidate("", false));
            Assert.Equal(PortTransport.UsbSerial, Ports.List().Single(p => p.Name == mine.Port).Transport);   // /dev/ttyUSB<n>: cabo USB

            // A port noted as used by another product drops out of the automatic search, but
            // typing it by hand still returns it alone.
            Ports.NoteOther(bar.Port);   // a barra do Horizon segura essa
            Assert.DoesNotContain(bar.Port, Names("", true));
            Assert.Equal(new[] { bar.Port }, Names(bar.Port, false));   // à mão vale só ela
            // A typed port that does not exist is still returned, with Unknown transport.
            var gone = Ports.CandidatesBlocking("COM9", false).Single();
            Assert.Equal("COM9", gone.Name);
            Assert.Equal(PortTransport.Unknown, gone.Transport);
        }
    }

    [Fact]
    public void SilentPortsWaitForProcurarOrAChangedSet()
    {
        using (var a = new Board("A", Program.GlowDisc) { Quiet = true })
        {
            // Refresh first, so Version is read for the current set of ports.
            Ports.List(true);
            int version = Ports.Version;
            Ports.NoteSilent(a.Port);
            Assert.True(Ports.IsParked(a.Port));
            // ForgetSilence releases every parked port at once.
            Ports.ForgetSilence();   // "Procurar"
            Assert.False(Ports.IsParked(a.Port));

            Ports.NoteSilent(a.Port);
            // A refresh with the same ports keeps both the Version and the parking.
            Ports.List(true);
            Assert.Equal(version, Ports.Version);   // nada mudou: segue de lado
            Assert.True(Ports.IsParked(a.Port));
            using (new Board("B", Program.GlowDisc) { Quiet = true })
            {
                // A new port raises Version by one, and that releases the parked port.
                Ports.List(true);
                Assert.Equal(version + 1, Ports.Version);
                Assert.False(Ports.IsParked(a.Port));
            }
        }
    }
}
