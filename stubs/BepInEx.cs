// 替身：BepInEx 5（插件特性、BaseUnityPlugin、日志与配置文件）。真实的加载器不在此处；
// 日志打印到控制台，配置读写 Paths.ConfigPath 下真实的 .cfg 文件（只支持 string、bool 与枚举）。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here; BepInEx uses them to order and check plugin loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>
    /// ConfigPath can be set here; in BepInEx it is fixed by the loader.
    /// </summary>
    public static class Paths
    {
        // 相对游戏根目录（此处为当前目录）
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) => _name = name;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description) => Description = description;
        public string Description { get; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue.ToString();

        // 文本 → 值（如 MOD SETTINGS 菜单里的输入）；无法转换时抛出异常
        public void SetSerializedValue(string value)
        {
            // Throws on text that does not convert. BepInEx instead catches the conversion error,
            // logs a warning and keeps the old value.
            Type type = BoxedValue.GetType();
            BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public event EventHandler SettingChanged;

        // 值真的变了才保存并通知
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // 读入已保存的值（文件存在时）
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key) ?? throw new KeyNotFoundException($"{section} / {key}");

        // 已保存的值优先，否则用默认值；绑定后写回文件
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            if (_saved.TryGetValue((section, key), out string saved)) entry.SetSerializedValue(saved);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only description and key lines; BepInEx also writes setting type and default
        /// value comment lines.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using var writer = new StreamWriter(_path);
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (ConfigEntryBase entry in group)
                {
                    foreach (string line in entry.Description.Description.Split('\n')) writer.WriteLine("## " + line);
                    writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    writer.WriteLine();
                }
            }
        }
    }
}
