using System;
using System.IO;
using Newtonsoft.Json;

namespace User.IxteNia
{
    /// <summary>
    /// Quais produtos vieram no pacote instalado: o instalador deixa o arquivo
    /// IxteNiaProducts.json ao lado do plugin, por exemplo
    /// {"Lamp": true, "IFlag": true, "Ambi": false, "Stamp": "2026-12-01"}.
    /// </summary>
    public static class ProductSelection
    {
        public const string FileName = "IxteNiaProducts.json";

        public sealed class Selection
        {
            public bool Lamp;
            public bool IFlag;
            public bool Ambi;
            public string Stamp = "";
        }

        /// <summary>A pasta do SimHub de onde o plugin roda (a pasta da dll do plugin).</summary>
        public static string PluginFolder()
        {
            return Path.GetDirectoryName(typeof(ProductSelection).Assembly.Location) ?? "";
        }

        /// <summary>A escolha do pacote instalado; null sem o arquivo ou quando ele não dá para ler.</summary>
        public static Selection ReadFromPluginFolder()
        {
            try
            {
                string file = Path.Combine(PluginFolder(), FileName);
                if (!File.Exists(file)) return null;
                Selection sel = JsonConvert.DeserializeObject<Selection>(File.ReadAllText(file));
                if (sel != null && sel.Stamp == null) sel.Stamp = "";
                return sel;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn("IxteNia: " + FileName + " ilegível (" + ex.Message + ")");
                return null;
            }
        }
    }
}
