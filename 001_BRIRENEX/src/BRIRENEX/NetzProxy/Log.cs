using System.Text.RegularExpressions;

namespace BRIRENEX.NetzProxy;

/// <summary>
/// Ein Eintrag im Log des Proxys.
/// </summary>
public class ProxyKartenterminalLog
{
    public DateTime Timestamp { get; set; }
    public string Severity { get; set; } = "";
    public string Id { get; set; } = "";
    public string Log { get; set; } = "";
}

/// <summary>
/// Log des Proxys im Speicher. Die Log-Seite liest die neuesten Einträge und wird über OnNewLog
/// benachrichtigt. Jeder Eintrag geht zusätzlich auf die Konsole.
/// </summary>
public static class Log
{
    /// <summary>
    /// Die Log-Seite zeigt höchstens 1000 Zeilen, ältere Einträge werden verworfen.
    /// </summary>
    private const int _maxEntries = 1000;
    private static readonly LinkedList<ProxyKartenterminalLog> _entries = new();
    private static readonly object _lock = new();

    public static event Action? OnNewLog;

    public static void Info(string id, string text) => Add("Info", id, text);
    public static void Warning(string id, string text) => Add("Warning", id, text);
    public static void Error(string id, string text) => Add("Error", id, text);

    private static void Add(string severity, string id, string text)
    {
        var entry = new ProxyKartenterminalLog { Timestamp = DateTime.Now, Severity = severity, Id = id, Log = text };
        lock (_lock)
        {
            _entries.AddLast(entry);
            if (_entries.Count > _maxEntries)
                _entries.RemoveFirst();
        }
        Console.WriteLine($"{entry.Timestamp:[dd.MM.yyyy HH:mm:ss.ff]} | {severity} | {id} | {text}");
        OnNewLog?.Invoke();
    }

    /// <summary>
    /// Die neuesten count Einträge, ältester zuerst. Filter: "Alle"; "TCP", "UDP", "WireGuard" in
    /// der Id; "Info", "Warning", "Error" als Schweregrad; sonst die IP eines Kartenterminals oder
    /// Konnektors als ganze Adresse im Text (10.0.0.2 trifft 10.0.0.2:443, nicht 10.0.0.20).
    /// </summary>
    public static List<ProxyKartenterminalLog> GetLastLog(string filter, int count)
    {
        Func<ProxyKartenterminalLog, bool> match = filter switch
        {
            "Alle" => e => true,
            "TCP" or "UDP" or "WireGuard" => e => e.Id.Contains(filter),
            "Info" or "Warning" or "Error" => e => e.Severity == filter,
            _ => e => Regex.IsMatch(e.Log, $@"(?<!\d){Regex.Escape(filter)}(?!\d)")
        };
        lock (_lock)
        {
            return _entries.Where(match).TakeLast(count).ToList();
        }
    }
}
