// Stand-in das placas IxteNia: abre um Glow Disc (LAMP), um Race Control (IFLAG) e uma barra do
// Horizon (AMBI) em pseudo-terminais e mostra o que cada um recebe. Uso:
//   IxteNiaBoards.exe [LAMP[=<linha de identidade>]] [IFLAG[=<linha>]] [AMBI[=<linha>]] [BLE[=<linha>]] [-- programa args...]
// BLE é um Glow Disc só pelo Bluetooth LE: o pty dele não vira /dev/ttyUSB<n> e vai para o
// programa em IXTENIA_BLE_PORT (o stand-in do Bluetooth LE o mostra como aparelho pareado).
// Com "--" roda o programa e termina junto com ele; sem, até o Enter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace IxteNia.Boards
{
    public static class Program
    {
        public const string GlowDisc = "@IXTENIA,LAMP,PROTO=2,FW=1.5.0,HW=1,CAPS=SYNC|ANIM,MAXMA=800,ID=GD01,"
            + "LAMPC=FF3800,LOGOC=FFFFFF,DISCB=255,LOGOB=204,FLAGS=0,LEDS=38,ANIM=0080C806195000010A00FF02FFA000FF0000";
        public const string RaceControl = "@IXTENIA,IFLAG,PROTO=2,FW=2.1.0,HW=1,CAPS=SYNC|EXTRA|IDLE2|LIVE|PITOVER,ID=RC01,"
            + "GEARC=DCEBFF,SPOTC=FF8C00,IDLEC=FF8A00,FONT=1,SANIM=3,IDLES=0,ROT=0,MIRROR=0";
        public const string Horizon = "@IXTENIA,AMBI,PROTO=1,FW=1.2.0,HW=1,ID=HZ01,LEDS=36,ZONES=48,LAMP=1";

        public static int Main(string[] args)
        {
            int cut = Array.IndexOf(args, "--");
            string[] mine = cut < 0 ? args : args.Take(cut).ToArray();
            if (mine.Length == 0) mine = new[] { "LAMP", "IFLAG", "AMBI" };
            var kinds = new Dictionary<string, string[]> { { "LAMP", new[] { "Glow Disc", GlowDisc } }, { "IFLAG", new[] { "Race Control", RaceControl } }, { "AMBI", new[] { "Horizon", Horizon } }, { "BLE", new[] { "Glow Disc BLE", GlowDisc } } };
            string blePort = null;
            var boards = new List<Board>();
            try
            {
                foreach (string a in mine)
                {
                    int eq = a.IndexOf('=');
                    string kind = (eq < 0 ? a : a.Substring(0, eq)).ToUpperInvariant();
                    if (!kinds.ContainsKey(kind)) { Console.Error.WriteLine("placa desconhecida: " + a); return 2; }
                    var b = new Board(kinds[kind][0], eq < 0 ? kinds[kind][1] : a.Substring(eq + 1), kind != "BLE");
                    boards.Add(b);
                    if (kind == "BLE") blePort = b.Port;
                    Console.WriteLine("[" + b.Name + "] em " + b.Port + (kind == "BLE" ? " (IXTENIA_BLE_PORT: só pelo Bluetooth LE)" : b.Port.StartsWith("/dev/pts/") ? " (escolha essa porta à mão nos ajustes)" : "") + ": " + b.Identity);
                }
                if (cut < 0)
                {
                    Console.WriteLine("Enter para desligar as placas.");
                    Console.ReadLine();
                    return 0;
                }
                var start = new ProcessStartInfo(args[cut + 1], string.Join(" ", args.Skip(cut + 2).Select(Quote))) { UseShellExecute = false };
                if (blePort != null) start.EnvironmentVariables["IXTENIA_BLE_PORT"] = blePort;
                var p = Process.Start(start);
                p.WaitForExit();
                return p.ExitCode;
            }
            finally { foreach (var b in boards) b.Dispose(); }
        }

        static string Quote(string s) { return s.IndexOf(' ') < 0 ? s : "\"" + s + "\""; }
    }
}
