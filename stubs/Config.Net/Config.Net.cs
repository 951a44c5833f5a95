/*
 * Stand-in for the Config.Net package (not served by NuGet), compiled into Peldera.Infra.
 * Only the surface 062's ConfigurationProvider, ConfigurationOptionsAttribute and
 * EnvironmentVariablesConfigStore call: ConfigurationBuilder<T> builds a proxy of a settings
 * interface whose property getters read the key (property name, or Alias; nested interface
 * properties become sections "Parent.Child") from the stores in order, fall back to the
 * attribute's DefaultValue, then to the type's default. Arrays are flat keys: "Key.$l" holds the
 * length and "Key[i]" an element; a store holding "Key" as a comma-separated list serves both.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Config.Net
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public string Alias { get; set; }

        public object DefaultValue { get; set; }
    }

    public interface IConfigStore : IDisposable
    {
        bool CanRead { get; }

        bool CanWrite { get; }

        string Read(string key);

        void Write(string key, string value);
    }

    public interface ITypeParser
    {
        IEnumerable<Type> SupportedTypes { get; }

        bool TryParse(string value, Type t, out object result);
    }

    public class ConfigurationBuilder<T> where T : class
    {
        private readonly List<IConfigStore> _stores = new List<IConfigStore>();
        private readonly List<ITypeParser> _parsers = new List<ITypeParser>();

        public ConfigurationBuilder<T> UseConfigStore(IConfigStore store)
        {
            _stores.Add(store);
            return this;
        }

        public ConfigurationBuilder<T> UseTypeParser(ITypeParser parser)
        {
            _parsers.Add(parser);
            return this;
        }

        public T Build() => (T)ConfigProxy.Create(typeof(T), null, _stores, _parsers);
    }

    public class ConfigProxy : DispatchProxy
    {
        private readonly Dictionary<string, object> _written = new Dictionary<string, object>();
        private string _section;
        private IReadOnlyList<IConfigStore> _stores;
        private IReadOnlyList<ITypeParser> _parsers;

        internal static object Create(Type type, string section, IReadOnlyList<IConfigStore> stores, IReadOnlyList<ITypeParser> parsers)
        {
            var proxy = (ConfigProxy)DispatchProxy.Create(type, typeof(ConfigProxy));
            proxy._section = section;
            proxy._stores = stores;
            proxy._parsers = parsers;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var property = targetMethod.DeclaringType.GetProperties()
                .First(p => p.GetMethod == targetMethod || p.SetMethod == targetMethod);
            if (targetMethod == property.SetMethod)
            {
                // A set value stays only in this proxy's own dictionary and shadows the stores on
                // later reads of that property. No store's Write is called, whereas Config.Net
                // passes a set value on to its writable stores.
                _written[property.Name] = args[0];
                return null;
            }
            return _written.TryGetValue(property.Name, out var value) ? value : ReadProperty(property);
        }

        private object ReadProperty(PropertyInfo property)
        {
            var option = property.GetCustomAttribute<OptionAttribute>();
            var key = _section is null ? option?.Alias ?? property.Name : $"{_section}.{option?.Alias ?? property.Name}";
            var type = property.PropertyType;
            if (type.IsInterface && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                return Create(type, key, _stores, _parsers);
            }
            var elementType = type == typeof(string) ? null : type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
            if (elementType != null && typeof(IEnumerable).IsAssignableFrom(type))
            {
                var length = Read($"{key}.$l");
                if (length is null)
                {
                    return option?.DefaultValue;
                }
                var array = Array.CreateInstance(elementType, int.Parse(length, CultureInfo.InvariantCulture));
                for (var i = 0; i < array.Length; i++)
                {
                    array.SetValue(Parse(Read($"{key}[{i}]"), elementType), i);
                }
                return array;
            }
            var value = Read(key);
            if (value != null)
            {
                return Parse(value, type);
            }
            if (option?.DefaultValue is null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return type.IsInstanceOfType(option.DefaultValue) ? option.DefaultValue : Parse(Convert.ToString(option.DefaultValue, CultureInfo.InvariantCulture), type);
        }

        private string Read(string key) =>
            _stores.Where(store => store.CanRead).Select(store => store.Read(key)).FirstOrDefault(value => value != null);

        private object Parse(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            foreach (var parser in _parsers.Where(parser => parser.SupportedTypes.Contains(type)))
            {
                if (parser.TryParse(value, type, out var result))
                {
                    return result;
                }
            }
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return new Uri(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace Config.Net.Core
{
    public static class FlatArrays
    {
        /// <summary>"Key.$l": the number of comma-separated items the store holds under "Key".</summary>
        public static bool IsArrayLength(string key, Func<string, string> getValue, out int length)
        {
            length = 0;
            if (!key.EndsWith(".$l", StringComparison.OrdinalIgnoreCase) || getValue(key[..^3]) is not { } list)
            {
                return false;
            }
            length = Split(list).Length;
            return true;
        }

        /// <summary>"Key[i]": item i of the comma-separated list the store holds under "Key".</summary>
        public static bool IsArrayElement(string key, Func<string, string> getValue, out string value)
        {
            value = null;
            var open = key.LastIndexOf('[');
            if (open < 0 || !key.EndsWith(']') || !int.TryParse(key[(open + 1)..^1], out var index)
                || getValue(key[..open]) is not { } list || index >= Split(list).Length)
            {
                return false;
            }
            value = Split(list)[index];
            return true;
        }

        private static string[] Split(string list) =>
            list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}

namespace Config.Net.Json.Stores
{
    using System.Globalization;

    /// <summary>Reads dotted keys ("Parent.Child") from a JSON file; read-only.</summary>
    public sealed class JsonFileConfigStore : IConfigStore
    {
        private readonly JObject _json;

        public JsonFileConfigStore(string path, bool isFilePath)
        {
            _json = JObject.Parse(isFilePath ? File.ReadAllText(path) : path);
        }

        public bool CanRead => true;

        public bool CanWrite => false;

        public string Read(string key) =>
            Core.FlatArrays.IsArrayLength(key, Lookup, out var length) ? length.ToString(CultureInfo.InvariantCulture)
            : Core.FlatArrays.IsArrayElement(key, Lookup, out var element) ? element
            : Lookup(key);

        private string Lookup(string key) =>
            _json.SelectToken(key) switch
            {
                null => null,
                JArray array => string.Join(",", array),
                var token => token.ToString()
            };

        public void Write(string key, string value) => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }
}
