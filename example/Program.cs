// O lado do SimHub, e só ele: cria o PluginManager e o plugin, chama Init, repassa um arquivo
// de telemetria pelo DataUpdate umas 60 vezes por segundo, mostra a cada segundo o status do
// plugin e as propriedades IxteNia.*, e chama End.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using User.IxteNia;

namespace IxteNia.Example
{
    public static class Program
    {
        static readonly string[] Shown = { "IxteNia.Heat", "IxteNia.Brightness", "IxteNia.IFlag.Connected", "IxteNia.IFlag.Screen", "IxteNia.IFlag.Value" };

        public static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lap.csv");
            string[] lines = File.ReadAllLines(file);
            string[] header = lines[0].Split(',');

            var pm = new PluginManager();
            var plugin = new IxteNiaPlugin { PluginManager = pm };
            plugin.Init(pm);

            // Cada linha vale a partir do seu Time (segundos) até a próxima.
            var start = DateTime.UtcNow;
            var nextPrint = start;
            var data = new GameData();
            for (int row = 1; row < lines.Length; row++)
            {
                string[] cells = lines[row].Split(',');
                double until = row + 1 < lines.Length ? double.Parse(lines[row + 1].Split(',')[0], CultureInfo.InvariantCulture) : double.Parse(cells[0], CultureInfo.InvariantCulture) + 1;
                data = Moment(header, cells, pm);
                while ((DateTime.UtcNow - start).TotalSeconds < until)
                {
                    plugin.DataUpdate(pm, ref data);
                    if (DateTime.UtcNow >= nextPrint)
                    {
                        nextPrint = nextPrint.AddSeconds(1);
                        Console.WriteLine("---- " + (DateTime.UtcNow - start).TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s");
                        Console.WriteLine(plugin.GetStatusText());
                        var props = new List<string>();
                        foreach (string name in Shown) props.Add(name + " = " + pm.GetPropertyValue("IxteNiaPlugin." + name));
                        Console.WriteLine(string.Join("   ", props.ToArray()));
                    }
                    Thread.Sleep(16);
                }
            }
            plugin.End(pm);
        }

        // Uma linha do arquivo: os campos de GameData e StatusDataBase pelo nome, e as
        // propriedades cruas do jogo pelo nome completo (DataCorePlugin....).
        static GameData Moment(string[] header, string[] cells, PluginManager pm)
        {
            var data = new GameData { NewData = new StatusDataBase() };
            for (int i = 1; i < header.Length && i < cells.Length; i++)
            {
                string name = header[i].Trim(), text = cells[i].Trim();
                if (name.StartsWith("DataCorePlugin.")) { pm.SetPropertyValue(name, text.Length == 0 ? null : text); continue; }
                object target = data;
                PropertyInfo p = typeof(GameData).GetProperty(name);
                if (p == null) { target = data.NewData; p = typeof(StatusDataBase).GetProperty(name); }
                if (p == null) throw new InvalidDataException("campo desconhecido: " + name);
                Type t = p.PropertyType;
                object value = t == typeof(string) ? text
                    : t == typeof(TimeSpan) ? TimeSpan.FromSeconds(double.Parse(text, CultureInfo.InvariantCulture))
                    : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                p.SetValue(target, value);
            }
            return data;
        }
    }
}
