// Stand-in for MelonLoader, the loader that hosts the mod: the mod base class with its lifecycle methods,
// the logger, the [MelonInfo] attribute that the host reads to find and create the mod, and preferences
// saved to UserData/MelonPreferences.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        private MelonInfoAttribute _info;

        public MelonInfoAttribute Info
        {
            get => _info;
            set { _info = value; LoggerInstance = new MelonLogger.Instance(value.Name); MelonLogger.s_name = value.Name; }
        }

        public MelonLogger.Instance LoggerInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        // The name of the loaded mod, which the static calls print with.
        internal static string s_name = "MelonLoader";

        public static void Msg(string text) => new Instance(s_name).Msg(text);
        public static void Warning(string text) => new Instance(s_name).Warning(text);

        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> s_categories = new List<MelonPreferences_Category>();

        internal static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        // Reads the category's saved values from the file, for its entries to take.
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var saved = new Dictionary<string, string>();
            string section = null;
            // Only key = value lines under a [identifier] header are read, with surrounding quotes
            // removed; MelonLoader itself parses this file as TOML.
            if (File.Exists(FilePath))
            {
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (section == identifier && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        saved[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
                    }
                }
            }
            s_categories.RemoveAll(c => c.Identifier == identifier);
            var category = new MelonPreferences_Category(identifier, display_name, saved);
            s_categories.Add(category);
            return category;
        }

        internal static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (MelonPreferences_Category c in s_categories)
            {
                lines.Add($"[{c.Identifier}]");
                lines.AddRange(c.Entries.Select(e => $"{e.Identifier} = {e.Serialize()}"));
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _saved;

        internal MelonPreferences_Category(string identifier, string displayName, Dictionary<string, string> saved)
        {
            Identifier = identifier; DisplayName = displayName; _saved = saved;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        internal List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, display_name, default_value);
            if (_saved.TryGetValue(identifier, out string text))
            {
                try { entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { } // a value that doesn't read keeps the default
                catch (ArgumentException) { }
            }
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// printmsg is ignored in this stub; MelonLoader logs a message after saving when it is
        /// true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }

        public string Identifier { get; }
        public string DisplayName { get; }
        internal abstract string Serialize();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, string displayName, T defaultValue) : base(identifier, displayName)
        {
            DefaultValue = defaultValue; Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        public void ResetToDefault() => Value = DefaultValue;

        internal override string Serialize() => Value switch
        {
            bool b => b ? "true" : "false",
            Enum e => $"\"{e}\"",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => $"\"{Value}\"",
        };
    }
}
