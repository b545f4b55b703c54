// Stand-in for the Dalledor framework (outside code): string localisation.
// Locales are read from embedded resources named "*.<culture>.strings" (UTF-8 lines "id=text").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dalledor.Localization
{
    /// <summary>
    /// Marks an enum with the localisation scope of its [StringId] members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class LocalizationScopeAttribute : Attribute
    {
        public LocalizationScopeAttribute(string scope)
        {
            Scope = scope;
        }

        public string Scope { get; }
    }

    /// <summary>
    /// Marks an enum member with its string id inside the scope.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StringIdAttribute : Attribute
    {
        public StringIdAttribute(string stringId)
        {
            StringId = stringId;
        }

        public string StringId { get; }
    }

    /// <summary>
    /// String id prefix: <c>scope + "Id"</c> gives <c>"scope.Id"</c>.
    /// </summary>
    public sealed class LocalizationScope
    {
        private readonly string _scope;

        public LocalizationScope(string scope)
        {
            Verify.Argument.IsNotNull(scope, nameof(scope));
            _scope = scope;
        }

        public static string operator +(LocalizationScope scope, string stringId)
        {
            return scope._scope + "." + stringId;
        }

        public override string ToString()
        {
            return _scope;
        }
    }

    public interface ILocale
    {
        CultureInfo Culture { get; }

        string GetString(string stringId);

        string GetString(string stringId, string defaultValue);
    }

    /// <summary>
    /// Access to the current UI locale.
    /// </summary>
    public static class Locale
    {
        /// <summary>
        /// The loaded locale of the UI culture (or of its parent), else English, else the first loaded one.
        /// </summary>
        public static ILocale Current
        {
            get
            {
                var known = Locales.Known.ToArray();
                for (var culture = CultureInfo.CurrentUICulture; ; culture = culture.Parent)
                {
                    var locale = known.FirstOrDefault(l => l.Culture.Equals(culture));
                    if (locale != null || culture.Equals(CultureInfo.InvariantCulture))
                        return locale
                               ?? known.FirstOrDefault(l => l.Culture.TwoLetterISOLanguageName == "en")
                               ?? known.FirstOrDefault()
                               ?? StringTable.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Registry of the loaded locales.
    /// </summary>
    public static class Locales
    {
        private const string Extension = ".strings";
        private static readonly object Sync = new object();
        private static readonly HashSet<Assembly> LoadedAssemblies = new HashSet<Assembly>();
        private static readonly List<StringTable> LoadedLocales = new List<StringTable>();

        public static IEnumerable<ILocale> Known
        {
            get
            {
                lock (Sync)
                    return LoadedLocales.ToArray();
            }
        }

        /// <summary>
        /// Loads the string tables embedded in the assembly (once per assembly).
        /// </summary>
        public static void LoadFromAssembly(Assembly assembly)
        {
            Verify.Argument.IsNotNull(assembly, nameof(assembly));
            lock (Sync)
            {
                if (!LoadedAssemblies.Add(assembly))
                    return;

                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(Extension, StringComparison.Ordinal)))
                {
                    var stem = name.Substring(0, name.Length - Extension.Length);
                    var culture = CultureInfo.GetCultureInfo(stem.Substring(stem.LastIndexOf('.') + 1));
                    var locale = LoadedLocales.FirstOrDefault(l => l.Culture.Equals(culture));
                    if (locale == null)
                    {
                        locale = new StringTable(culture);
                        LoadedLocales.Add(locale);
                    }

                    using (var reader = new StreamReader(assembly.GetManifestResourceStream(name), Encoding.UTF8))
                        locale.Read(reader);
                }
            }
        }
    }

    /// <summary>
    /// Localised display names of enum values.
    /// </summary>
    public static class EnumLocalization
    {
        /// <summary>
        /// The string of the member's [StringId] (else its name) in its enum's [LocalizationScope]; no string without a scope.
        /// </summary>
        public static LocalizedString GetDisplayName<T>(T value)
        {
            var type = typeof(T);
            var scope = type.GetCustomAttribute<LocalizationScopeAttribute>();
            var name = Enum.GetName(type, value);
            var stringId = name == null ? null : type.GetField(name).GetCustomAttribute<StringIdAttribute>()?.StringId ?? name;
            return new LocalizedString(scope == null || stringId == null ? null : scope.Scope + "." + stringId);
        }
    }

    public sealed class LocalizedString
    {
        private readonly string _stringId;

        internal LocalizedString(string stringId)
        {
            _stringId = stringId;
        }

        /// <summary>
        /// The string in the given locale (<see cref="Locale.Current"/> when <see langword="null"/>), or <see langword="null"/>.
        /// </summary>
        public string GetValueForLocale(ILocale locale)
        {
            return _stringId == null ? null : (locale ?? Locale.Current).GetString(_stringId, null);
        }
    }

    /// <summary>
    /// A string that is the same in every locale.
    /// </summary>
    public sealed class ConstantString
    {
        public ConstantString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }

    internal sealed class StringTable : ILocale
    {
        public static readonly StringTable Empty = new StringTable(CultureInfo.InvariantCulture);

        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public StringTable(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; }

        public string GetString(string stringId)
        {
            return GetString(stringId, null);
        }

        public string GetString(string stringId, string defaultValue)
        {
            string value;
            lock (_strings)
                return stringId != null && _strings.TryGetValue(stringId, out value) ? value : defaultValue;
        }

        public void Read(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var separator = line.IndexOf('=');
                if (separator <= 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                lock (_strings)
                    _strings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1);
            }
        }
    }
}
