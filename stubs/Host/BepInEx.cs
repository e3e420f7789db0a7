// Stand-in for BepInEx 6 with its IL2CPP loader, which can't be had here: the plug-in attribute
// and base class, the settings file, the log source and the native detour, with the members that
// the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; } = value;
    }

    /// <summary>
    /// A settings file that a user can edit: a bound entry takes the value that the file held
    /// when it was opened, if any, and every bind writes the file back with all entries bound.
    /// </summary>
    public sealed class ConfigFile(string path)
    {
        private readonly Dictionary<(string, string), string> saved = Read(path);
        private readonly List<(string Section, string Key, string Description, object Value)> entries = [];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = saved.TryGetValue((section, key), out string? text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            entries.Add((section, key, description, value!));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, entries.GroupBy(entry => entry.Section).SelectMany(group =>
                group.SelectMany(entry => new[]
                {
                    "## " + entry.Description,
                    entry.Key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture),
                    "",
                }).Prepend("[" + group.Key + "]")));
            return new ConfigEntry<T>(value);
        }

        private static Dictionary<(string, string), string> Read(string path)
        {
            Dictionary<(string, string), string> values = [];
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith('[') && text.EndsWith(']'))
                {
                    section = text[1..^1];
                }
                else if (!text.StartsWith('#') && equals > 0)
                {
                    values[(section, text[..equals].Trim())] = text[(equals + 1)..].Trim();
                }
            }
            return values;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    public interface INativeDetour : IDisposable
    {
        /// <summary>
        /// Points the native entry <paramref name="from"/> at <paramref name="to"/> and gives the
        /// entry's previous target as <paramref name="original"/>. The stand-in's entries are
        /// pointer cells (see the game stand-in's DamageCalculation): the cell is rewritten where
        /// a real detour rewrites machine code.
        /// </summary>
        public static unsafe INativeDetour CreateAndApply<T>(nint from, T to, out T original)
            where T : Delegate?
        {
            nint previous = *(nint*)from;
            original = Marshal.GetDelegateForFunctionPointer<T>(previous);
            *(nint*)from = Marshal.GetFunctionPointerForDelegate<Delegate>(to!);
            return new EntryDetour(from, previous);
        }
    }

    internal sealed class EntryDetour(nint entry, nint previous) : INativeDetour
    {
        public unsafe void Dispose() => *(nint*)entry = previous;
    }
}
