// Stand-in for BepInEx 6 (IL2CPP): plugin attributes and base class, config files read from and saved to
// real .cfg files, logs to the console and BepInEx/LogOutput.log, paths rooted at the host's working
// folder, and the chainloader that finds, orders, creates and loads the plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            // A version string that System.Version cannot parse makes this constructor throw here,
            // while BepInEx does not throw and leaves Version null.
            Version = Version.Parse(version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        /// <summary>
        /// Starts at the process's working folder, while BepInEx takes the game root from where the
        /// game executable lies.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        /// <summary>The host sets the game folder before the chainloader starts.</summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        static readonly object Gate = new();
        /// <summary>Every line logged, for whoever reads the log in-process.</summary>
        public static event Action<LogLevel, string, string> Logged;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            // Lines go straight to the console and to LogOutput.log under one lock, while BepInEx
            // hands each event to its registered log listeners; an IOException on the file drops
            // the line silently.
            lock (Gate)
            {
                Console.WriteLine(line);
                try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
                catch (IOException) { }
            }
            Logged?.Invoke(level, SourceName, data?.ToString());
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) => ValueType = t;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check of the bounds here, while BepInEx throws ArgumentException when min is not
        /// lower than max.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is accepted here, while BepInEx throws when no acceptable value is given.
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) => AcceptableValues = values;
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues.FirstOrDefault();
        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(v => v.Equals(t));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty here, while BepInEx throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public static ConfigDescription Empty { get; } = new("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase setting) => ChangedSetting = setting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// No check that the acceptable values fit the setting type, while BepInEx throws
        /// ArgumentException when they do not.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public string GetSerializedValue() => Convert(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // The failure is dropped silently here, while BepInEx also logs a warning that the
            // value is ignored.
            try { BoxedValue = Parse(text.Trim(), SettingType); }
            catch (Exception) { /* a value that does not parse keeps the current one, as the loader does */ }
        }

        internal static string Convert(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            _ => v.ToString(),
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t").Replace("\\\\", "\\");
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Raise() => ConfigFile.OnSettingChanged(this);
        internal abstract void RaiseOwn();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                var v = (T)ClampValue(value);
                if (Equals(v, _value)) return;
                _value = v;
                RaiseOwn();
                Raise();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void RaiseOwn() => SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        /// <summary>Lines read from the file that no plugin has bound (kept on save, as the loader does).</summary>
        Dictionary<(string, string), string> OrphanedEntries { get; } = new();
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public IEnumerable<ConfigDefinition> Keys => _entries.Values.Select(e => e.Definition);

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var key = (section, line[..eq].Trim());
                var value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(key, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[key] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            var k = (def.Section, def.Key);
            if (_entries.TryGetValue(k, out var existing)) return (ConfigEntry<T>)existing;
            // Any T is accepted and falls back to ToString and Convert.ChangeType, while BepInEx's
            // Bind throws ArgumentException for a type its converter does not support.
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[k] = entry;
            if (OrphanedEntries.Remove(k, out var saved)) entry.SetSerializedValue(saved);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            var sections = _entries.Keys.Select(k => k.Item1).Concat(OrphanedEntries.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine($"[{section}]");
                sb.AppendLine();
                foreach (var e in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (e.Description.Description.Length > 0)
                        foreach (var d in e.Description.Description.Split('\n')) sb.AppendLine("## " + d);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Convert(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    else if (e.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    sb.AppendLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                    sb.AppendLine();
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine($"{o.Key.Item2} = {o.Value}");
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }
        public abstract void Load();
        public virtual bool Unload() => false;

        static global::UnityEngine.GameObject _manager;

        /// <summary>Registers the behaviour with Il2Cpp and adds it to the loader's own persistent object.</summary>
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>()) ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (!_manager) _manager = new global::UnityEngine.GameObject("BepInEx_Manager") { hideFlags = global::UnityEngine.HideFlags.HideAndDontSave };
            return (T)(object)_manager.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<T>());
        }
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
        static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>Finds the plugin classes in the assemblies, orders them so each comes after what it
        /// depends on (a soft dependency only when present), creates each and calls Load.</summary>
        public void Execute(IEnumerable<Assembly> assemblies)
        {
            var found = new Dictionary<string, (Type type, BepInPlugin meta, string[] deps)>();
            foreach (var asm in assemblies)
                foreach (var t in asm.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    // A later class with the same GUID silently replaces an earlier one here,
                    // while BepInEx keeps one copy and logs that it skips the others.
                    found[meta.GUID] = (t, meta, t.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToArray());
                }

            var ordered = new List<string>();
            void Visit(string guid, HashSet<string> path)
            {
                if (ordered.Contains(guid) || !found.ContainsKey(guid) || !path.Add(guid)) return;
                foreach (var d in found[guid].deps) Visit(d, path);
                ordered.Add(guid);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, new HashSet<string>());

            foreach (var guid in ordered)
            {
                var (type, meta, deps) = found[guid];
                var hard = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !Plugins.ContainsKey(d.DependencyGUID)).ToList();
                if (hard.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", hard.Select(h => h.DependencyGUID))}");
                    continue;
                }
                var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                Plugins[guid] = info;
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    var plugin = (BasePlugin)Activator.CreateInstance(type);
                    plugin.Log = new ManualLogSource(meta.Name);
                    plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
                    info.Instance = plugin;
                    plugin.Load();
                }
                catch (Exception e)
                {
                    // The plugin stays in Plugins with a null Instance, so plugins that
                    // hard-depend on it still load; BepInEx removes a plugin that fails to load,
                    // so its dependents are skipped.
                    info.Instance = null;
                    Log.LogError($"Error loading [{meta.Name}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
