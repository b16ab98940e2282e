// Stand-in do SimHub, o programa que carrega o plugin (não é o SDK dele, que nenhum registro
// serve): só os tipos e membros que o plugin IxteNia chama. As configurações são arquivos JSON
// de verdade em PluginsData/Common, os logs vão para a saída padrão.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using GameReaderCommon;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    // Só uma marca: um membro com tipo do WPF faria o Mono recusar a classe do plugin.
    public interface IWPFSettingsV2 { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string text) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string text) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute { public PluginNameAttribute(string text) { } }

    // As propriedades que os plugins publicam e as que o jogo entrega, pelo nome completo.
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> _props = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase);

        public object GetPropertyValue(string name)
        {
            Func<object> get;
            lock (_props) if (!_props.TryGetValue(name ?? "", out get)) return null;
            return get();
        }

        // O lado do programa: os valores crus do jogo (DataCorePlugin....).
        public void SetPropertyValue(string name, object value)
        {
            lock (_props) _props[name] = () => value;
        }

        internal void Attach(string name, Func<object> get)
        {
            lock (_props) _props[name] = get;
        }
    }

    public static class PluginExtensions
    {
        // PluginsData/Common/<classe do plugin>.<chave>.json, na pasta de onde o programa roda.
        private static string SettingsFile(IPlugin plugin, string key)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", plugin.GetType().Name + "." + key + ".json");
        }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> defaultValue)
        {
            string file = SettingsFile(plugin, key);
            try
            {
                if (File.Exists(file))
                {
                    T read = JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
                    if (read != null) return read;
                }
            }
            catch (Exception e) { Logging.Current.Warn("SimHub: " + file + " ilegível (" + e.Message + ")"); }
            return defaultValue();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            string file = SettingsFile(plugin, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> value)
        {
            plugin.PluginManager.Attach(plugin.GetType().Name + "." + name, () => value());
        }
    }
}

namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(string message) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " INFO " + message); }
        public static void Warn(string message) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " WARN " + message); }
    }
}

namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    // Os campos da telemetria que o plugin lê (direto ou pelo nome).
    public class StatusDataBase
    {
        public double SpeedKmh { get; set; }
        public double SpeedLocal { get; set; }
        public double MaxSpeedKmh { get; set; }
        public double Brake { get; set; }
        public double Throttle { get; set; }
        public double Rpms { get; set; }
        public double MaxRpm { get; set; }
        public double CarSettings_CurrentGearRedLineRPM { get; set; }
        public double CarSettings_RedLineRPM { get; set; }
        public int PitLimiterOn { get; set; }
        public int CompletedLaps { get; set; }
        public double TrackPositionPercent { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public string Gear { get; set; }
        public string Flag_Name { get; set; }
        public int Flag_Red { get; set; }
        public int Flag_BlackOrange { get; set; }
        public int Flag_Meatball { get; set; }
        public int Flag_Repair { get; set; }
        public int Flag_Disqualify { get; set; }
        public int Flag_Black { get; set; }
        public int Flag_Checkered { get; set; }
        public int Flag_Blue { get; set; }
        public int Flag_Yellow { get; set; }
        public int Flag_Caution { get; set; }
        public int Flag_White { get; set; }
        public int Flag_Green { get; set; }
        public int Flag_Orange { get; set; }
        public int Flag_Debris { get; set; }
    }
}
