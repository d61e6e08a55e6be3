// Stand-in for MelonLoader, the mod loader (not served). It loads a mod assembly as the loader does and keeps the
// preferences that UserData/MelonPreferences.cfg (TOML) holds under the working folder; nothing is saved.
namespace MelonLoader
{
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using Tomlyn;
    using Tomlyn.Model;

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; private set; } = null!;

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }

        /// <summary>
        /// Creates the mod that the assembly's MelonInfo names, applies every [HarmonyPatch] class of the
        /// assembly, then initializes the mod.
        /// </summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new BadImageFormatException("No MelonInfo: " + assembly.FullName);
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            new Harmony(info.Author + "." + info.Name).PatchAll(assembly);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static TomlTable? file;

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = GetCategory(identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier));
            return category;
        }

        public static MelonPreferences_Category? GetCategory(string identifier) => Categories.Find(category => category.Identifier == identifier);

        public static MelonPreferences_Entry<T>? GetEntry<T>(string category, string identifier) =>
            GetCategory(category)?.Entries.Find(entry => entry.Identifier == identifier) as MelonPreferences_Entry<T>;

        /// <summary>
        /// The file is read once, at the first entry created.
        /// </summary>
        internal static object? Stored(string category, string identifier)
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");
            file ??= File.Exists(path) ? TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(path)) : new TomlTable();
            return file.TryGetValue(category, out var section) && section is TomlTable table && table.TryGetValue(identifier, out var value) ? value : null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? description = null)
        {
            var stored = MelonPreferences.Stored(Identifier, identifier);
            var entry = new MelonPreferences_Entry<T>(identifier, default_value,
                stored == null ? default_value : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture));
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        public string Identifier { get; }
        public abstract object? BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T value;

        internal MelonPreferences_Entry(string identifier, T defaultValue, T value) : base(identifier)
        {
            DefaultValue = defaultValue;
            this.value = value;
        }

        public T DefaultValue { get; }
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();
        public override object? BoxedValue => value;

        public T Value
        {
            get => value;
            set
            {
                var old = this.value;
                this.value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }
    }

    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> handlers = new();

        public void Subscribe(Action<T1, T2> action) => handlers.Add(action);

        internal void Invoke(T1 first, T2 second)
        {
            foreach (var handler in handlers.ToArray()) handler(first, second);
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);
        public static void Error(string text, Exception exception) => Console.WriteLine("[ERROR] " + text + " " + exception);
    }
}
