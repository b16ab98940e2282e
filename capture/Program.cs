using System;
using System.Diagnostics;
using System.Threading;

namespace User.IxteNia
{
    // IxteNiaAmbiCapture.exe <pid do plugin>: a captura de 64 bits, iniciada pelo CaptureClient.
    // Lê os pedidos do plugin na memória compartilhada (AmbiShared) e devolve as zonas no ritmo
    // pedido; termina com Stop, quando o plugin some ou quando o Heartbeat para por 3 s.
    static class Program
    {
        static int Main(string[] args)
        {
            int parent;
            if (args.Length < 1 || !int.TryParse(args[0], out parent))
            {
                Console.Error.WriteLine("uso: IxteNiaAmbiCapture.exe <pid do plugin>");
                return 2;
            }
            var mem = AmbiShared.Open();
            if (mem == null) { Console.Error.WriteLine("memória compartilhada ausente: " + AmbiShared.Name); return 1; }

            var band = new ScreenBand();
            var rgb = new byte[AmbiShared.MaxZones * 3];
            var watch = new Stopwatch();
            int beat = mem.Heartbeat, beatAt = Environment.TickCount, aliveAt = beatAt, openAt = beatAt;
            int monitor = -1;
            try
            {
                while (!mem.Stop)
                {
                    int now = Environment.TickCount;
                    if (mem.Heartbeat != beat) { beat = mem.Heartbeat; beatAt = now; }
                    else if (now - beatAt > 3000) break;
                    if (now - aliveAt >= 1000) { aliveAt = now; if (!Alive(parent)) break; }

                    // abre (de novo) quando o monitor muda ou a captura se perdeu; falhas, uma vez por segundo
                    if (band.IsOpen && mem.Monitor != monitor) band.Close();
                    if (!band.IsOpen && now - openAt >= 0)
                    {
                        monitor = mem.Monitor;
                        openAt = now + 1000;
                        if (band.Open(monitor)) mem.SetScreen(band.Width, band.Height);
                        else mem.SetError(band.LastError);
                    }
                    if (band.IsOpen)
                    {
                        int zones = Math.Max(1, Math.Min(mem.Zones, AmbiShared.MaxZones));
                        watch.Restart();
                        var grab = band.Read(mem.Center, mem.Height, zones, rgb);
                        if (grab == ScreenBand.Grab.Lost) { mem.SetError(band.LastError); band.Close(); }
                        // tela parada (Unchanged): as últimas zonas de novo, para o Seq andar
                        else mem.WriteZones(rgb, zones, (float)watch.Elapsed.TotalMilliseconds);
                    }
                    int wait = 1000 / Math.Max(1, Math.Min(mem.Fps, 240)) - (Environment.TickCount - now);
                    Thread.Sleep(Math.Max(1, wait));
                }
            }
            finally { band.Dispose(); mem.Dispose(); }
            return 0;
        }

        static bool Alive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
            catch { return true; }
        }
    }
}
