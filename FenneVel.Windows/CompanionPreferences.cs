using System.Text.Json;
using System.Text.Json.Serialization;
using FenneVel.Agent;

namespace FenneVel.Windows;

/// <summary>
/// The user's settings, kept as JSON in the data folder (the process current directory). The
/// names in ControlTools.SettingNames are public settable properties because update_settings sets
/// them by reflection; StartupEnabled is not one of them (it is the autostart file).
/// </summary>
internal sealed class CompanionPreferences
{
    internal const string FileName = "preferences.json";
    /// <summary>Index = SpeechRangeIndex; SpeechMinMinutes holds the Minimum of the chosen pair.</summary>
    public static readonly (int Minimum, int Maximum)[] SpeechRanges = [(2, 3), (3, 5), (5, 8), (10, 16), (15, 23), (20, 30)];
    /// <summary>Seconds per BubbleDurationIndex; 0 keeps the bubble until the next text.</summary>
    public static readonly int[] BubbleDurations = [5, 10, 15, 30, 60, 120, 180, 0];
    public static readonly string[] BubbleDurationLabels = ["5 秒", "10 秒", "15 秒", "30 秒", "1 分钟", "2 分钟", "3 分钟", "直到下一句"];

    private string path = FileName;

    public bool ModelEnabled { get; set; } = true;
    public bool GpuEnabled { get; set; } = true;
    public bool PublicInfo { get; set; } = true;
    public bool ForegroundEnabled { get; set; }
    public bool StopModelOnBattery { get; set; } = true;
    public bool HideOnFullscreen { get; set; } = true;
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public string WeatherRegionCode { get; set; } = CompanionRegions.DefaultCode;
    public double Scale { get; set; } = 1;
    public double BubbleScale { get; set; } = 1;
    public int SpeechMinMinutes { get; set; } = 5;
    public int BubbleDurationIndex { get; set; } = 2;
    public int AnimationIntervalSeconds { get; set; } = 40;
    public int BreakfastHour { get; set; } = 8;
    public int LunchHour { get; set; } = 12;
    public int DinnerHour { get; set; } = 18;
    /// <summary>Window position in screen pixels; null places the pet at the bottom right.</summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    /// <summary>yyyy-MM-dd of the last night the teeth-brushing action played.</summary>
    public string? LastBrushDate { get; set; }
    public bool PuppetMode { get; set; }
    public bool AgentDailySpeech { get; set; }
    public bool AgentRespondToClick { get; set; }
    public bool AgentRespondToDrag { get; set; }
    /// <summary>Set only by the user in the settings (privacy consent); read-only for MCP.</summary>
    public bool AgentEnabled { get; set; }
    public bool McpChatEnabled { get; set; } = true;
    public string AgentHarnessId { get; set; } = "";

    /// <summary>
    /// The pair whose Minimum is the largest one not above SpeechMinMinutes, so 4 (which MCP
    /// accepts as lying inside 3–5) selects 3–5.
    /// </summary>
    [JsonIgnore]
    public int SpeechRangeIndex => Math.Max(0, Array.FindLastIndex(SpeechRanges, range => range.Minimum <= SpeechMinMinutes));

    /// <summary>A random delay inside the selected range, e.g. 5–8 minutes.</summary>
    public TimeSpan NextSpeechDelay(Random random)
    {
        var (minimum, maximum) = SpeechRanges[SpeechRangeIndex];
        return TimeSpan.FromMinutes(minimum + random.NextDouble() * (maximum - minimum));
    }

    /// <summary>Puppet mode requires daily speech: turning daily speech off also turns puppet mode off.</summary>
    public void SetAgentDaily(bool value) => (AgentDailySpeech, PuppetMode) = (value, value && PuppetMode);
    public void SetAgentEnabled(bool value) => AgentEnabled = value;
    /// <summary>Turning puppet mode on also turns daily speech on, keeping the same rule.</summary>
    public void SetPuppet(bool value) => (PuppetMode, AgentDailySpeech) = (value, value || AgentDailySpeech);

    /// <summary>Loads the file, or defaults when it is missing or not valid JSON.</summary>
    public static CompanionPreferences Read(string path = FileName)
    {
        CompanionPreferences? preferences = null;
        try { if (File.Exists(path)) preferences = JsonSerializer.Deserialize<CompanionPreferences>(File.ReadAllText(path)); }
        catch (JsonException) { }
        preferences ??= new CompanionPreferences();
        preferences.path = path;
        return preferences;
    }

    public void Save() => AtomicText.Write(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
