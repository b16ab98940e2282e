/*
 * Checks firmware flashing without hardware: what each tab reports when no board is connected, how
 * missing tool files are reported, how the embedded version file is read, and how Update retries
 * avrdude. A shell script stands in for avrdude.exe. It logs the baud of every call and fails with
 * the matching line of errors.txt, so the log shows exactly which bauds were tried. Every test
 * starts and ends by deleting the firmware folder and both settings files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SimHub.Plugins;
using User.IxteNia;
using Xunit;

// Gravação de firmware: o que as abas mostram sem placa e as novas tentativas do avrdude.
public class FirmwareTests : IDisposable
{
    /// <summary>
    /// The firmware folder sits under the plugin folder. Deleting it recursively removes the fake
    /// tool, hex, logs and errors from the previous test.
    /// </summary>
    static readonly string Folder = Path.Combine(ProductSelection.PluginFolder(), "firmware");
    static readonly string Settings = Rig.Common;

    /// <summary>
    /// Cleaning both before and after means a test that failed halfway leaves no files for the next
    /// one.
    /// </summary>
    public FirmwareTests() { Clean(); }
    public void Dispose() { Clean(); }

    static void Clean()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        // Removing both settings files makes Rig.Start begin from default settings.
        foreach (string k in new[] { "IxteNiaSettings", "IxteNiaAmbiSettings" })
            File.Delete(Path.Combine(Settings, "IxteNiaPlugin." + k + ".json"));
    }

    [Fact]
    public void NoBoard_EachTabSaysConnectFirst()
    {
        // No board is plugged in, so each update call only sets its tab's status text.
        var pm = new PluginManager();
        var p = Rig.Start(pm);
        try
        {
            p.UpdateIFlagFirmware();
            p.UpdateLampFirmware();
            p.UpdateAmbiFirmware();
            Assert.Equal("Conecte o Race Control antes de atualizar.", p.FirmwareUpdateStatus);
            Assert.Equal("Conecte o Glow Disc pelo cabo USB antes de atualizar.", p.LampFirmwareStatus);
            Assert.Equal("Conecte a barra do Horizon pelo cabo USB antes de atualizar.", p.AmbiFirmwareStatus);
            // None of the three calls got as far as flashing, so the updating flag stays off.
            Assert.False(p.FirmwareUpdating);
        }
        finally { p.End(pm); }
    }

    [Fact]
    public void NoAvrdude_NotAvailable()
    {
        string why;
        // With an empty folder, the first missing piece reported is avrdude.exe, together with the
        // folder searched.
        Assert.False(FirmwareUpdater.IsAvailable(out why));
        Assert.Equal("avrdude.exe nao encontrado em " + Folder, why);
        // Empty files are enough to get past the tool check, so from here on the reason names the
        // missing hex instead.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "avrdude.exe"), "");
        File.WriteAllText(Path.Combine(Folder, "avrdude.conf"), "");
        Assert.False(FirmwareUpdater.IsAvailable("horizon.hex", out why));
        Assert.Equal("horizon.hex nao encontrado em " + Folder, why);
    }

    /// <summary>
    /// No file gives "", trimmed text gives the version, and 25 characters count as a wrong file
    /// and also give "".
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData(" 1.4.2\r\n", "1.4.2")]
    [InlineData("1234567890123456789012345", "")]   // 25 caracteres: arquivo errado
    public void EmbeddedVersion_ShortTextOnly(string content, string expected)
    {
        Directory.CreateDirectory(Folder);
        // A null content writes no file, so the missing-file case is covered too.
        if (content != null) File.WriteAllText(Path.Combine(Folder, "horizon-versao.txt"), content);
        Assert.Equal(expected, FirmwareUpdater.EmbeddedVersion("horizon-versao.txt"));
    }

    // avrdude de mentira: anota o baud (-b) e, na chamada n, falha com a linha n de errors.txt.
    const string Script = "#!/bin/sh\n"
        + "while [ $# -gt 0 ]; do if [ \"$1\" = \"-b\" ]; then echo \"$2\" >> bauds.log; fi; shift; done\n"
        + "line=$(sed -n \"$(wc -l < bauds.log)p\" errors.txt)\n"
        + "if [ -n \"$line\" ]; then echo \"avrdude: $line\" >&2; exit 1; fi\n"
        + "echo \"avrdude: 1024 bytes of flash verified\" >&2\n";

    /// <summary>
    /// Update's failure message is added to the progress list. The baud log is returned
    /// space-separated, for example "19200 57600 115200".
    /// </summary>
    static string Run(int baud, string errors, List<string> progress)
    {
        Directory.CreateDirectory(Folder);
        // Empty conf and hex files only need to exist for Update to go as far as running the tool.
        foreach (string f in new[] { "avrdude.conf", "iflag.hex" }) File.WriteAllText(Path.Combine(Folder, f), "");
        // Line n fails call n, and a call past the last line succeeds. With two error lines, calls
        // 1 and 2 fail and call 3 flashes.
        File.WriteAllText(Path.Combine(Folder, "errors.txt"), errors);
        string exe = Path.Combine(Folder, "avrdude.exe");
        File.WriteAllText(exe, Script);
        // The script runs through its shebang, so it must be made executable. This relies on a
        // Unix host with chmod and /bin/sh.
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        // Only InvalidOperationException is caught, so its message becomes the last progress
        // entry.
        try { FirmwareUpdater.Update("/dev/ttyUSB9", baud, progress.Add); }
        catch (InvalidOperationException ex) { progress.Add(ex.Message); }
        return File.ReadAllText(Path.Combine(Folder, "bauds.log")).Replace("\n", " ").Trim();
    }

    [Fact]
    public void NotInSync_TriesTheOtherBauds()
    {
        var progress = new List<string>();
        // "Not in sync" at 19200 moves on to 57600. "Not responding" there moves on to 115200, and
        // the third call succeeds.
        string bauds = Run(19200, "stk500_getsync() attempt 1 of 10: not in sync: resp=0x00\n"
            + "stk500_recv(): programmer is not responding\n", progress);
        Assert.Equal("19200 57600 115200", bauds);
        Assert.Contains("Bootloader em 115200 baud… tentando de novo.", progress);
        Assert.Equal("Firmware gravado. Reconectando…", progress[progress.Count - 1]);
    }

    [Fact]
    public void PortBusy_SameBaudAgain()
    {
        var progress = new List<string>();
        // An access-denied open retries at the same baud. The second call has no error line, so
        // one retry is enough.
        Assert.Equal("115200 115200", Run(115200, "ser_open(): can't open device \"COM3\": Access is denied\n", progress));
        Assert.Contains("Porta ocupada, tentando de novo (1 de 3)…", progress);
    }

    [Fact]
    public void OtherError_NoRetry()
    {
        var progress = new List<string>();
        // Any other error stops after the first call. The message carries the exit code and the
        // tool's stderr text.
        Assert.Equal("115200", Run(115200, "verification error, first mismatch at byte 0x0000\n", progress));
        Assert.StartsWith("avrdude falhou: codigo 1 (avrdude: verification error", progress[progress.Count - 1]);
    }
}
