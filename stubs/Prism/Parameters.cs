// Stand-in for Prism's parameter bag (Prism.Common.ParametersBase): key/value pairs, read from a query
// string such as "message=Save?&title=Confirm" (values unescaped).
using System.Collections;

namespace Prism.Common;

public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
{
    private readonly List<KeyValuePair<string, object>> entries = new();

    protected ParametersBase() { }

    protected ParametersBase(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return;
        foreach (var part in query.TrimStart('?').Split('&'))
        {
            if (part.Length == 0) continue;
            var eq = part.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
            var value = eq < 0 ? string.Empty : Uri.UnescapeDataString(part.Substring(eq + 1));
            Add(key, value);
        }
    }

    public object this[string key] => entries.FirstOrDefault(e => e.Key == key).Value;
    public int Count => entries.Count;
    public IEnumerable<string> Keys => entries.Select(e => e.Key);

    public void Add(string key, object value) => entries.Add(new(key, value));
    public bool ContainsKey(string key) => entries.Any(e => e.Key == key);

    public T GetValue<T>(string key) => TryGetValue<T>(key, out var v) ? v : default;

    public IEnumerable<T> GetValues<T>(string key) => entries.Where(e => e.Key == key).Select(e => ConvertValue<T>(e.Value));

    public bool TryGetValue<T>(string key, out T value)
    {
        foreach (var e in entries)
        {
            if (e.Key != key) continue;
            value = ConvertValue<T>(e.Value);
            return true;
        }
        value = default;
        return false;
    }

    private static T ConvertValue<T>(object value)
    {
        if (value == null) return default;
        if (value is T t) return t;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (target.IsEnum) return (T)Enum.Parse(target, value.ToString());
        return (T)Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
