using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace User.IxteNia
{
    /// <summary>
    /// Updates a board over its own cable, through avrdude and the Arduino
    /// bootloader. Everything needed sits in the firmware folder:
    /// avrdude.exe, avrdude.conf and the hex file.
    /// </summary>
    public static class FirmwareUpdater
    {
        /// <summary>Firmware names inside the plugin folder.</summary>
        public const string IFlagHex = "iflag.hex";
        /// <summary>Arquivo pequeno cujo conteudo e a versao embutida.</summary>
        public const string IFlagVersionFile = "iflag-versao.txt";
        /// <summary>Firmware of the Glow Disc (ring light).</summary>
        public const string LampHex = "glowdisc.hex";
        /// <summary>Arquivo pequeno da versao do Glow Disc embutida.</summary>
        public const string LampVersionFile = "glowdisc-versao.txt";
        /// <summary>Firmware of the Horizon ambient lighting.</summary>
        public const string AmbiHex = "horizon.hex";
        /// <summary>Arquivo pequeno da versao do Horizon embutida.</summary>
        public const string AmbiVersionFile = "horizon-versao.txt";

        private const int TimeoutMs = 90000;

        public static bool IsAvailable(out string reason)
        {
            return IsAvailable(IFlagHex, out reason);
        }

        public static bool IsAvailable(string HexName, out string reason)
        {
            string folder = FirmwareFolder();
            if (string.IsNullOrEmpty(folder))
            {
                reason = "pasta do firmware nao encontrada";
                return false;
            }
            if (!File.Exists(Path.Combine(folder, AvrdudeName())))
            {
                reason = "avrdude.exe nao encontrado em " + folder;
                return false;
            }
            if (!File.Exists(Path.Combine(folder, "avrdude.conf")))
            {
                reason = "avrdude.conf nao encontrado em " + folder;
                return false;
            }
            if (!File.Exists(Path.Combine(folder, HexName)))
            {
                reason = HexName + " nao encontrado em " + folder;
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Versao embutida no plugin, lida do arquivo ao lado do firmware.
        /// Vazio quando o arquivo nao existe.
        /// </summary>
        public static string EmbeddedVersion()
        {
            return EmbeddedVersion(IFlagVersionFile);
        }

        public static string EmbeddedVersion(string versionFile)
        {
            try
            {
                string folder = FirmwareFolder();
                if (string.IsNullOrEmpty(folder)) return "";
                string path = Path.Combine(folder, versionFile);
                if (!File.Exists(path)) return "";
                string text = File.ReadAllText(path).Trim();
                // So uma versao curta vale: um arquivo errado devolve vazio.
                return text.Length <= 24 ? text : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Flashes the board at the port that was given. Raises an exception
        /// if it fails.
        /// </summary>
        public static string Update(string portName, int baud, Action<string> progress)
        {
            return Update(portName, baud, progress, IFlagHex);
        }

        /// <summary>
        /// Erros de abertura da porta: outro processo segurou a porta por um
        /// instante. A tentativa seguinte costuma passar.
        /// </summary>
        private static bool IsPortBusy(string error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            string lower = error.ToLowerInvariant();
            return lower.Contains("can't open")
                || lower.Contains("cannot open")
                || lower.Contains("ser_open")
                || lower.Contains("access")
                || lower.Contains("acesso")
                || lower.Contains("busy")
                || lower.Contains("in use")
                || lower.Contains("em uso");
        }

        public static string Update(string portName, int baud, Action<string> progress, string HexName)
        {
            if (string.IsNullOrWhiteSpace(portName)) throw new InvalidOperationException("porta serial vazia");
            string reason;
            if (!IsAvailable(HexName, out reason)) throw new InvalidOperationException(reason);

            string folder = FirmwareFolder();
            string exe = Path.Combine(folder, AvrdudeName());
            if (baud <= 0) baud = 115200;

            // The given baud is tried first; after a failed attempt on the
            // wrong rate, the usual rates are tried once.
            List<int> rates = new List<int>();
            foreach (int candidate in new int[] { baud, 57600, 115200 })
            {
                if (!rates.Contains(candidate)) rates.Add(candidate);
            }

            string lastError = "";
            int busyRetries = 0;
            for (int i = 0; i < rates.Count; i++)
            {
                if (i > 0) SafeReport(progress, "Bootloader em " + rates[i] + " baud… tentando de novo.");
                string error;
                int code = RunAvrdude(exe, folder, portName.Trim(), rates[i], HexName, progress, out error);
                if (code == 0)
                {
                    SafeReport(progress, "Firmware gravado. Reconectando…");
                    return "Firmware atualizado com sucesso.";
                }
                if (busyRetries < 3 && IsPortBusy(error))
                {
                    // Uma nova abertura apos uma pausa costuma passar. Repete
                    // o mesmo baud: o problema nao e o baud.
                    busyRetries++;
                    SafeReport(progress, "Porta ocupada, tentando de novo (" + busyRetries + " de 3)…");
                    Thread.Sleep(2000);
                    i--;
                    continue;
                }
                lastError = error;
                // Only worth retrying with another baud when it was about the
                // baud. Anything else fails the same way again.
                if (error.IndexOf("sync", StringComparison.OrdinalIgnoreCase) < 0
                    && error.IndexOf("respond", StringComparison.OrdinalIgnoreCase) < 0) break;
            }
            SafeReport(progress, "Falhou: " + lastError);
            throw new InvalidOperationException("avrdude falhou: " + lastError);
        }

        private static int RunAvrdude(string exe, string dir, string portName, int baud, string HexName,
                                      Action<string> progress, out string error)
        {
            List<string> args = new List<string>();
            args.Add("-C"); args.Add("avrdude.conf");
            args.Add("-p"); args.Add("m328p");
            args.Add("-c"); args.Add("arduino");
            args.Add("-P"); args.Add(portName);
            args.Add("-b"); args.Add(baud.ToString());
            args.Add("-U"); args.Add("flash:w:" + HexName + ":i");

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = exe;
            start.Arguments = JoinArgs(args);
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;

            StringBuilder output = new StringBuilder();
            string last = "";
            bool writing = false;
            // If sync never happens there is no reason to wait out the whole
            // timeout over and over: the board will not come back by itself.
            bool abort = false;

            // The line handler refers to the process, so it is attached after
            // the process is created and before it is started.
            using (Process process = new Process())
            {
                process.StartInfo = start;
                DataReceivedEventHandler handler = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    output.AppendLine(e.Data);
                    // So a ultima linha util fica guardada para a mensagem de erro.
                    string line = e.Data.Trim();
                    if (line.Length == 0 || line.IndexOf("Thank you", StringComparison.OrdinalIgnoreCase) >= 0) return;
                    last = line;
                    if (last.IndexOf("writing flash", StringComparison.OrdinalIgnoreCase) >= 0) writing = true;
                    // Before writing starts, lost sync means the bootloader
                    // never answered: stop instead of waiting.
                    if (!writing && !abort &&
                        (last.IndexOf("not in sync", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         last.IndexOf("not responding", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        abort = true;
                        try { process.Kill(); } catch { }
                    }
                };
                process.OutputDataReceived += handler;
                process.ErrorDataReceived += handler;

                SafeReport(progress, "Gravando… nao desconecte o cabo.");

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (!process.WaitForExit(TimeoutMs))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("o avrdude nao terminou em " + (TimeoutMs / 1000) + " s");
                }
                // Waits out the output readout; without it the last line can
                // be lost.
                try { process.WaitForExit(); } catch { }
                error = string.IsNullOrEmpty(last) ? "codigo " + process.ExitCode : "codigo " + process.ExitCode + " (" + last + ")";
                return process.ExitCode;
            }
        }

        /// <summary>Where the firmware files are.</summary>
        public static string FirmwareFolder()
        {
            // A pasta firmware fica ao lado do plugin ou numa subpasta IxteNia.
            List<string> candidates = new List<string>();
            try
            {
                string dir = ProductSelection.PluginFolder();
                if (!string.IsNullOrEmpty(dir))
                {
                    candidates.Add(Path.Combine(dir, "firmware"));
                    candidates.Add(Path.Combine(Path.Combine(dir, "IxteNia"), "firmware"));
                }
            }
            catch { }
            foreach (string c in candidates)
            {
                try { if (Directory.Exists(c)) return c; } catch { }
            }
            return candidates.Count > 0 ? candidates[0] : "";
        }

        private static string AvrdudeName()
        {
            return "avrdude.exe";
        }

        private static string JoinArgs(List<string> args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string arg in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(Quote(arg));
            }
            return sb.ToString();
        }

        private static string Quote(string value)
        {
            if (value.IndexOf(' ') < 0 && value.IndexOf('\t') < 0) return value;
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static void SafeReport(Action<string> progress, string message)
        {
            if (progress == null) return;
            try { progress(message); }
            catch { }
        }
    }
}
