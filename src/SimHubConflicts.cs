using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace User.IxteNia
{
    /// <summary>
    /// Portas do plugin que o próprio SimHub também usa: os aparelhos do SimHub guardam as
    /// configurações em JSON em PluginsData/Common; uma porta que aparece como valor num desses
    /// arquivos (fora os da IxteNia) é conflito. Cada arquivo só é lido de novo quando muda.
    /// </summary>
    public static class SimHubConflicts
    {
        private sealed class Read
        {
            public DateTime WrittenAt;
            public long Length;
            public HashSet<string> Values;
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Read> Files = new Dictionary<string, Read>(StringComparer.OrdinalIgnoreCase);

        /// <summary>"" sem conflito; senão uma frase para a aba do produto.</summary>
        public static string Warning(string product, IEnumerable<string> ports)
        {
            try
            {
                string dir = Path.Combine(ProductSelection.PluginFolder(), "PluginsData", "Common");
                if (!Directory.Exists(dir)) return "";
                string[] files = Directory.GetFiles(dir, "*.json");
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                lock (Sync)
                {
                    foreach (string file in files)
                    {
                        string name = Path.GetFileNameWithoutExtension(file);
                        if (name.IndexOf("IxteNia", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        HashSet<string> values = ValuesOf(file);
                        foreach (string port in ports)
                            if (!string.IsNullOrEmpty(port) && values.Contains(port))
                                return "A porta " + port + " do " + product + " também está nas configurações do SimHub ("
                                    + name + "): libere-a lá para o " + product + " funcionar.";
                    }
                }
            }
            catch { }
            return "";
        }

        // Os textos de um arquivo, lidos de novo só quando ele muda.
        private static HashSet<string> ValuesOf(string file)
        {
            var info = new FileInfo(file);
            Read r;
            if (Files.TryGetValue(file, out r) && r.WrittenAt == info.LastWriteTimeUtc && r.Length == info.Length) return r.Values;
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                JToken root = JToken.Parse(File.ReadAllText(file));
                var all = root as JContainer;
                foreach (JToken t in all != null ? all.DescendantsAndSelf() : new[] { root })
                    if (t.Type == JTokenType.String) values.Add(((string)t).Trim());
            }
            catch { }
            Files[file] = new Read { WrittenAt = info.LastWriteTimeUtc, Length = info.Length, Values = values };
            return values;
        }
    }
}
