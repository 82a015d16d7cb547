// Stand-in for MelonLoader: MelonMod with its logger, the MelonInfo and MelonGame attributes,
// and MelonPreferences saved as TOML in UserData/MelonPreferences.cfg. The host that loads the
// mod plays the loader's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped; MelonLoader's attribute keeps them.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, while MelonLoader keeps them as the attribute's developer
        /// and name.
        /// </summary>
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            MelonInfoAttribute info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger.Instance(info?.Name ?? GetType().Name);
        }

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        // One line per message on standard output, tagged with the mod's name.
        public class Instance
        {
            private readonly string name; // the tag of each line

            public Instance(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// Writes to standard output only, with no timestamp and no log file, unlike
            /// MelonLoader's logger.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine("[" + name + "] " + txt);
            public void Warning(string txt) => Console.WriteLine("[" + name + "] [Warning] " + txt);
            public void Error(string txt) => Console.WriteLine("[" + name + "] [Error] " + txt);
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // A category takes its saved table from the file, read anew as at a game start.
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            TomlTable saved = null;
            if (File.Exists(FilePath))
            {
                TomlDocument doc = TomlParser.ParseFile(FilePath);
                if (doc.ContainsKey(identifier)) saved = doc.GetSubTable(identifier);
            }
            categories.RemoveAll(c => c.Identifier == identifier);
            var cat = new MelonPreferences_Category(identifier, saved);
            categories.Add(cat);
            return cat;
        }

        // Writes every entry of every category.
        public static void Save()
        {
            TomlDocument doc = TomlDocument.CreateEmpty();
            foreach (MelonPreferences_Category cat in categories)
            {
                var table = new TomlTable();
                foreach (MelonPreferences_Entry e in cat.entries) table.PutValue(e.Identifier, e.ToToml());
                doc.PutValue(cat.Identifier, table);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();
        private readonly TomlTable saved; // the category's table in the file, or null

        internal MelonPreferences_Category(string identifier, TomlTable saved)
        {
            Identifier = identifier;
            this.saved = saved;
        }

        public string Identifier { get; }

        /// <summary>
        /// display_name and description are ignored; MelonLoader keeps them on the entry.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            T value = default_value;
            if (saved != null && saved.ContainsKey(identifier)) value = TomletMain.To<T>(saved.GetValue(identifier));
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = value };
            entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }

        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override TomlValue ToToml() => TomletMain.ValueFrom(Value);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Lies under the working directory here; in MelonLoader it lies under the game's folder.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
