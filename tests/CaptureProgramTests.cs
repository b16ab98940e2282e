using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using User.IxteNia;
using Xunit;

// O IxteNiaAmbiCapture.exe iniciado como o motor o inicia (CaptureClient): aqui não há DXGI,
// então ele informa o erro pela memória compartilhada e termina sozinho com o Stop do Dispose.
public class CaptureProgramTests
{
    [Fact]
    public void ReportsItsErrorAndEndsOnStop()
    {
        var cap = new CaptureClient();
        var rgb = new byte[AmbiShared.MaxZones * 3];
        string error = "";
        Process proc = null;
        try
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (error != "nenhum monitor encontrado" && DateTime.UtcNow < until)
            {
                Assert.False(cap.Get(new AmbiSettings(), rgb, 24, out error));
                Thread.Sleep(50);
            }
            Assert.Equal("nenhum monitor encontrado", error);
            proc = (Process)typeof(CaptureClient).GetField("_proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cap);
            Assert.False(proc.HasExited);
        }
        finally { cap.Dispose(); }

        // o Dispose espera 800 ms antes de matar: código 0 quer dizer que ele saiu pelo Stop
        Assert.True(proc.WaitForExit(2000));
        Assert.Equal(0, proc.ExitCode);
    }
}
