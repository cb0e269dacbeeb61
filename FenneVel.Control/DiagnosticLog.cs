using System.Globalization;
using System.Reflection;
using System.Text;

namespace FenneVel.Diagnostics;

public enum DiagnosticEvent
{
    ApplicationStart,
    ApplicationExit,
    AppStopped,
    AnimationStart,
    AnimationFinish,
    AnimationFailed,
    VideoPlaybackFailed,
    BubbleShow,
    CaptureFallback,
    ControlToolCall,
    LogExported,
    LogExportFailed,
    LogLevelChanged,
    ManualSpeechDispatched,
    ManualSpeechFailed,
    ModelSpeechBlocked,
    ModelSpeechStarted,
    SettingsOpened,
    SettingChanged,
    UiEvent
}

/// <summary>
/// One log line. WARN marks entries that carry an error. The other fields appear only when set,
/// always in the same order.
/// </summary>
public sealed class DiagnosticEntry
{
    public DateTime Time { get; init; }
    public DiagnosticEvent Kind { get; init; }
    public string? Source { get; init; }
    public string? Status { get; init; }
    public string? Tool { get; init; }
    public string? Animation { get; init; }
    public int? Characters { get; init; }
    public string? WorkingDirectory { get; init; }
    public string? Error { get; init; }

    public override string ToString()
    {
        // Time is local time, not UTC, because Write records DateTime.Now.
        StringBuilder line = new($"{Time:yyyy-MM-dd HH:mm:ss.fff} {(Error is null ? "INFO" : "WARN")} {Kind}");
        if (Source is not null) line.Append(" source=").Append(Source);
        if (Status is not null) line.Append(" status=").Append(Status);
        if (Tool is not null) line.Append(" tool=").Append(Tool);
        if (Animation is not null) line.Append(" animation=").Append(Animation);
        if (Characters is int characters) line.Append(" characters=").Append(characters);
        if (WorkingDirectory is not null) line.Append(" cwd=").Append(WorkingDirectory);
        if (Error is not null) line.Append(" error=").Append(Error);
        return line.ToString();
    }
}

/// <summary>
/// Process-wide ring buffer of the troubleshooting log. Directories are anonymised before an
/// entry is stored, so an export holds no user names or install paths.
/// </summary>
public static class DiagnosticLog
{
    /// <summary>
    /// Once this many entries are held, each new entry drops the oldest one.
    /// </summary>
    public const int Capacity = 32768;
    private static readonly Queue<DiagnosticEntry> entries = new();
    private static readonly object gate = new();
    /// <summary>
    /// The values seen by the last ObserveSettings call. It starts empty, so the first call logs
    /// every property.
    /// </summary>
    private static Dictionary<string, string?> settings = [];
    private static (string Path, string Name)[] directories = HomeOnly();
    /// <summary>
    /// Raised by every Write and by ClearAll, so a changed number means the contents changed.
    /// </summary>
    private static long revision;

    public static long Revision => Interlocked.Read(ref revision);

    /// <summary>
    /// Only entries written after this call use the new replacements. Stored entries keep their
    /// text.
    /// </summary>
    public static void ConfigureDirectories(string baseDirectory, string workingDirectory)
    {
        List<(string, string)> known = [];
        foreach ((string path, string name) in new[] { (baseDirectory, "<app>"), (workingDirectory, "<data>") })
        {
            // Trailing separators are trimmed so the path also matches where a file name follows
            // it. A path made only of separators trims to empty and is dropped.
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar);
            if (trimmed.Length > 0) known.Add((trimmed, name));
        }
        known.AddRange(HomeOnly());
        // The longest path goes first, so a data folder inside the home folder keeps its own name.
        lock (gate) directories = [.. known.OrderByDescending(d => d.Item1.Length)];
    }

    public static void Write(DiagnosticEvent kind, string? source = null, string? status = null, string? tool = null,
        string? animation = null, int? characters = null, string? workingDirectory = null, Exception? exception = null)
    {
        lock (gate)
        {
            // Tool and Animation are stored as given. Only source, status, working directory and
            // error text are anonymised.
            entries.Enqueue(new DiagnosticEntry
            {
                Time = DateTime.Now,
                Kind = kind,
                Source = Anonymise(source),
                Status = Anonymise(status),
                Tool = tool,
                Animation = animation,
                Characters = characters,
                WorkingDirectory = Anonymise(workingDirectory),
                Error = exception is null ? null : Anonymise($"{exception.GetType().Name}: {exception.Message}")
            });
            while (entries.Count > Capacity) entries.Dequeue();
            revision++;
        }
    }

    /// <summary>
    /// Records each public property of <paramref name="value"/> whose value changed since the last call.
    /// </summary>
    public static void ObserveSettings(object value)
    {
        // Values are compared as invariant-culture strings. Indexers are excluded, and a getter
        // that throws makes this call throw.
        Dictionary<string, string?> current = value.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .ToDictionary(p => p.Name, p => Convert.ToString(p.GetValue(value), CultureInfo.InvariantCulture));
        Dictionary<string, string?> previous;
        lock (gate) (previous, settings) = (settings, current);
        foreach ((string name, string? text) in current)
            if (!previous.TryGetValue(name, out string? old) || old != text)
                Write(DiagnosticEvent.SettingChanged, name, text is { Length: > 80 } ? text[..80] + "…" : text);
    }

    public static DiagnosticEntry[] Snapshot()
    {
        // A copy, so callers can enumerate it while Write keeps adding entries.
        lock (gate) return [.. entries];
    }

    public static string ExportText()
        => string.Join(Environment.NewLine, Snapshot().Select(entry => entry.ToString()));

    public static void ClearAll()
    {
        lock (gate)
        {
            entries.Clear();
            // Clearing also raises revision, so an emptied log counts as a change.
            revision++;
        }
    }

    private static string? Anonymise(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Replacements follow the order of directories, longest path first.
        foreach ((string path, string name) in directories)
            text = text.Replace(path, name, StringComparison.Ordinal);
        return text;
    }

    private static (string, string)[] HomeOnly()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A profile path of one char or less, such as "/", is skipped so it cannot replace every
        // separator.
        return home.Length > 1 ? [(home, "~")] : [];
    }
}

public static class FenneVelDiagnostics
{
    public static void Event(string name, string source) => DiagnosticLog.Write(DiagnosticEvent.UiEvent, source, name);
}
