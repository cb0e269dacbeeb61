using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow
{
    /// <summary>The update feed: plain text with the latest version, or JSON {"version": "…"}.</summary>
    internal const string UpdateFeedVariable = "FENNEVEL_UPDATE_URL";
    private const string DefaultUpdateFeed = "https://fennevel.example/update/latest.json";

    // The settings page being shown (LinuxPetWindow.SettingsPages.cs): OpenSettings points these at its window.
    private StackPanel body = null!;
    private ScrollViewer scroll = null!;
    private Action selectedPage = null!;
    private ConfigValueRow? ConfigWorkspace, ConfigPermission;

    /// <summary>The agent drives the pet's care timer and actions.</summary>
    private bool Puppet => Preferences.AgentEnabled && Preferences.PuppetMode;
    /// <summary>The agent writes the daily care speech.</summary>
    private bool AgentDailyActive => Preferences.AgentEnabled && Preferences.AgentDailySpeech;
    /// <summary>Sprite height in DIPs; 360 at scale 1 (the window is 640×360 then).</summary>
    private double SpriteSize => 360 * Preferences.Scale;
    private string VersionLabel => typeof(LinuxPetWindow).Assembly.GetName().Version!.ToString(3);

    private DateTime NextEvent() => DateTime.UtcNow.AddSeconds(Preferences.AnimationIntervalSeconds);

    /// <summary>After the agent switches change who drives speech and actions: reschedule, re-layout, save.</summary>
    private void TickAndAreaUpdate() => ApplySettings();

    private void SettingsBody(Window window)
    {
        if (window is not null && window == settings) RefreshPage();
    }

    private void Heading(string text)
    {
        disposeLogConsole?.Invoke();
        disposeLogConsole = null;
        body.Children.Clear();
        body.Children.Add(new TextBlock { Text = text, FontSize = 23, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
    }

    /// <summary>A numeric setting value (boxed int or double) inside [minimum, maximum].</summary>
    private static bool Range(object? value, double minimum, double maximum) => value switch
    {
        int number => number >= minimum && number <= maximum,
        double number => number >= minimum && number <= maximum,
        _ => false
    };

    /// <summary>
    /// Compares this build's version with the feed's. A newer version is always told in the
    /// bubble; a manual check also tells when there is none, or why the check failed.
    /// </summary>
    private async Task CheckUpdates(bool manual)
    {
        if (updateChecking) return;
        updateChecking = true;
        try
        {
            string feed = Environment.GetEnvironmentVariable(UpdateFeedVariable) is { Length: > 0 } url ? url : DefaultUpdateFeed;
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            string text = (await http.GetStringAsync(feed)).Trim();
            string latest = text.StartsWith('{') ? JsonDocument.Parse(text).RootElement.GetProperty("version").GetString() ?? "" : text;
            if (!Version.TryParse(latest.TrimStart('v', 'V'), out Version? available))
                throw new FormatException("更新信息中没有有效的版本号。");
            Version current = typeof(LinuxPetWindow).Assembly.GetName().Version!;
            if (closed) return;
            if (available > current)
                ShowText($"主人，蓝色大肥鱼有新版本 {latest.TrimStart('v', 'V')} 啦（当前版本 {VersionLabel}）。");
            else if (manual)
                ShowText($"主人，当前版本 {VersionLabel} 已是最新版本哦。");
        }
        catch (Exception error)
        {
            if (manual && !closed) ShowText("主人，检查更新失败：" + error.Message);
        }
        finally { updateChecking = false; }
    }
}
