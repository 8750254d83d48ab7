/*
 * Stand-in for Windows' event log reader (System.Diagnostics.Eventing.Reader): only the members
 * SystemPowerLogReader and SelfTest.RunPropertyDump call. It reads the events of the file named by
 * the POWERLOG_EVENT_LOG environment variable, in the XML that "wevtutil qe System /f:xml" (or
 * /f:RenderedXml) writes: <Event> elements, with or without an enclosing root, each with
 * System/Provider@Name, System/EventID, System/TimeCreated@SystemTime, optional
 * System/Security@UserID, EventData/Data values and optional RenderingInfo/Message. The query keeps
 * the events whose IDs its XPath names ("EventID=n"; none named: all), oldest first or newest first
 * with ReverseDirection. No variable or no file: EventLogNotFoundException, as Windows gives for a
 * missing log.
 */
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
    FilePath = 2,
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    internal string Path { get; }

    internal string Query { get; }

    public bool ReverseDirection { get; set; }
}

public class EventLogReader : IDisposable
{
    internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
    private readonly Queue<EventLogRecord> _records;

    public EventLogReader(EventLogQuery eventQuery)
    {
        var file = Environment.GetEnvironmentVariable("POWERLOG_EVENT_LOG");
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
            throw new EventLogNotFoundException($"The specified channel could not be found: {eventQuery.Path}");

        var ids = new HashSet<int>(Regex.Matches(eventQuery.Query, @"EventID\s*=\s*(\d+)")
            .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
        var records = Load(file).Where(r => ids.Count == 0 || ids.Contains(r.Id))
            .OrderBy(r => r.TimeCreated ?? DateTime.MinValue).ToList();
        if (eventQuery.ReverseDirection) records.Reverse();
        _records = new Queue<EventLogRecord>(records);
    }

    public EventRecord? ReadEvent() => _records.Count > 0 ? _records.Dequeue() : null;

    public void Dispose()
    {
    }

    private static List<EventLogRecord> Load(string file)
    {
        var records = new List<EventLogRecord>();
        try
        {
            using var xml = XmlReader.Create(file, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            xml.MoveToContent();
            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "Event")
                    records.Add(new EventLogRecord((XElement)XNode.ReadFrom(xml)));
                else
                    xml.Read();
            }
        }
        catch (XmlException ex)
        {
            throw new EventLogException(ex.Message);
        }

        return records;
    }

    internal static XElement? Child(XElement? parent, string name) => parent?.Element(Ns + name);
}

public abstract class EventRecord : IDisposable
{
    public abstract int Id { get; }

    public abstract string? ProviderName { get; }

    public abstract DateTime? TimeCreated { get; }

    public abstract IList<EventProperty> Properties { get; }

    public abstract SecurityIdentifier? UserId { get; }

    public void Dispose()
    {
    }
}

public sealed class EventLogRecord : EventRecord
{
    private readonly string? _message;

    internal EventLogRecord(XElement e)
    {
        var system = EventLogReader.Child(e, "System");
        ProviderName = EventLogReader.Child(system, "Provider")?.Attribute("Name")?.Value;
        Id = int.Parse(EventLogReader.Child(system, "EventID")?.Value ?? "0", CultureInfo.InvariantCulture);
        var time = EventLogReader.Child(system, "TimeCreated")?.Attribute("SystemTime")?.Value;
        TimeCreated = time is null ? null : XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Local);
        var sid = EventLogReader.Child(system, "Security")?.Attribute("UserID")?.Value;
        UserId = sid is null ? null : new SecurityIdentifier(sid);
        var data = EventLogReader.Child(e, "EventData")?.Elements(EventLogReader.Ns + "Data") ?? Enumerable.Empty<XElement>();
        Properties = data.Select(d => new EventProperty(d.Value)).ToList();
        _message = EventLogReader.Child(EventLogReader.Child(e, "RenderingInfo"), "Message")?.Value;
    }

    public override int Id { get; }

    public override string? ProviderName { get; }

    public override DateTime? TimeCreated { get; }

    public override IList<EventProperty> Properties { get; }

    public override SecurityIdentifier? UserId { get; }

    /// <summary>The event's rendered message (RenderingInfo/Message), or null when the file has none.</summary>
    public string? FormatDescription() => _message;
}

public sealed class EventProperty
{
    internal EventProperty(object value) => Value = value;

    public object Value { get; }
}

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message)
    {
    }
}

public class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException(string message) : base(message)
    {
    }
}
