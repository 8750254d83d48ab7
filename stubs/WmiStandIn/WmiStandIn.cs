/*
 * Stand-in for Windows' WMI (System.Management): only the members FingerprintProvider calls.
 * It answers "SELECT <property> FROM <class> [WHERE <property> = <value>]" from the data file
 * named by the POWERLOG_WMI environment variable. Each line of that file is one object:
 *   Win32_NetworkAdapterConfiguration | MACAddress=00:15:5D:01:02:03 | IPEnabled=TRUE
 * Blank lines and lines starting with # are skipped. No variable or no file: no objects, as a
 * machine with nothing to report.
 */
using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>
/// Only queries naming one property and one class, with at most one equality test, are accepted.
/// Any other WQL, such as a list of properties or a WHERE clause with AND, makes Get throw
/// ManagementException here, whereas WMI would run it.
/// </summary>
public sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex QueryPattern = new(
        @"^\s*SELECT\s+(?<prop>\w+)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<wprop>\w+)\s*=\s*(?<wval>\S+))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public ManagementObjectCollection Get()
    {
        var m = QueryPattern.Match(_query);
        if (!m.Success) throw new ManagementException("Invalid query: " + _query);
        var objects = new List<ManagementObject>();
        var path = Environment.GetEnvironmentVariable("POWERLOG_WMI");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new ManagementObjectCollection(objects);
        var property = m.Groups["prop"].Value;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            var fields = line.Split('|').Select(f => f.Trim()).ToArray();
            if (!string.Equals(fields[0], m.Groups["cls"].Value, StringComparison.OrdinalIgnoreCase)) continue;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields.Skip(1))
            {
                var eq = field.IndexOf('=');
                if (eq > 0) values[field.Substring(0, eq).Trim()] = field.Substring(eq + 1).Trim();
            }

            if (m.Groups["wprop"].Success
                && !(values.TryGetValue(m.Groups["wprop"].Value, out var actual)
                     && string.Equals(actual, m.Groups["wval"].Value.Trim('\'', '"'), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Every value is the string from the file, or null when the line lacks the property.
            // WMI gives typed values instead, such as a Boolean for IPEnabled.
            objects.Add(new ManagementObject(new PropertyData(values.TryGetValue(property, out var v) ? v : null)));
        }

        return new ManagementObjectCollection(objects);
    }

    public void Dispose()
    {
    }
}

public sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
{
    private readonly List<ManagementObject> _items;

    internal ManagementObjectCollection(List<ManagementObject> items) => _items = items;

    public IEnumerator<ManagementObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public sealed class ManagementObject : IDisposable
{
    internal ManagementObject(params PropertyData[] properties) => Properties = new PropertyDataCollection(properties);

    public PropertyDataCollection Properties { get; }

    public void Dispose()
    {
    }
}

public sealed class PropertyDataCollection : IEnumerable
{
    private readonly PropertyData[] _items;

    internal PropertyDataCollection(PropertyData[] items) => _items = items;

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public sealed class PropertyData
{
    internal PropertyData(object? value) => Value = value;

    public object? Value { get; }
}

public sealed class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}
