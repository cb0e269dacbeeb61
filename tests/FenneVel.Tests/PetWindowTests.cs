using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FenneVel.Diagnostics;
using FenneVel.Windows;
using static FenneVel.Tests.McpToolTests;

namespace FenneVel.Tests;

/// <summary>
/// The pet: the program's start, animation, pointer, close, the settings
/// window, autostart, update check, log page and test mode, on the X display in $DISPLAY.
/// </summary>
[Collection("Pet")]
public sealed class PetWindowTests : IDisposable
{
    private readonly PetFixture pet;

    public PetWindowTests(PetFixture pet)
    {
        this.pet = pet;
        // Runs the cleanup before each test too, so a test starts clean even after a failed or
        // interrupted one.
        Dispose();
    }

    /// <summary>Each test starts, and leaves the pet, shown and idle without open windows.</summary>
    public void Dispose()
    {
        pet.Ui(w =>
        {
            pet.Get<Window?>("settings")?.Close();
            pet.Get<Window?>("mcpInput")?.Close();
            pet.Set("externalActions", new Queue<string>());
        }).Wait();
        // RestorePet is called only when the pet is hidden.
        if (!pet.Ui(w => w.IsVisible).Result) pet.Call("RestorePet").Wait();
    }

    private string Phase => pet.Get<string>("phase");
    private string Bubble => pet.Get<string>("fullText");
    private Window Settings => pet.Get<Window>("settings");
    private IEnumerable<ILogical> Page => Settings.GetLogicalDescendants();
    /// <summary>
    /// Read from disk on every use, so assertions see what was saved, not what is in memory.
    /// </summary>
    private JsonElement Saved => JsonDocument.Parse(File.ReadAllText(Path.Combine(pet.DataFolder, CompanionPreferences.FileName))).RootElement;

    /// <summary>
    /// The program runs once per session: setsid gives the first start its own session, while a
    /// start without it shares the session of the fixture's pet.
    /// </summary>
    private static Process Start(string folder, bool ownSession)
    {
        ProcessStartInfo info = new(ownSession ? "setsid" : "dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        if (ownSession) info.ArgumentList.Add("dotnet");
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FenneVel.Linux.dll"));
        info.ArgumentList.Add("--test-mode");
        return Process.Start(info)!;
    }

    private static JsonElement? Status(string folder)
    {
        // Null while the file is missing or only partly written, so a caller's Until keeps
        // polling.
        try { return JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "test-status.json"))).RootElement; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// xdotool moves the real X pointer, so clicks pass through the window's input shape like a
    /// user's.
    /// </summary>
    private static void Xdo(string arguments) => Process.Start("xdotool", arguments).WaitForExit();

    /// <summary>A point of the window in screen pixels, given in 640×360 units.</summary>
    private Task<PixelPoint> At(double x, double y) => pet.Ui(w =>
        new PixelPoint(w.Position.X + (int)(x * w.Width / 640 * w.DesktopScaling), w.Position.Y + (int)(y * w.Height / 360 * w.DesktopScaling)));

    private async Task OpenPage(string page)
    {
        if (await pet.Ui(_ => pet.Get<Window?>("settings") is null)) await pet.Call("OpenSettings");
        await pet.Ui(_ => Press(Settings, page));
    }

    /// <summary>
    /// The first T after the TextBlock whose text starts with the label; if no label matches, the
    /// index is −1 and the search starts at the first control.
    /// </summary>
    private T After<T>(string label) where T : Avalonia.Controls.Control
    {
        Avalonia.Controls.Control[] controls = pet.Get<StackPanel>("body").Children.ToArray();
        int at = Array.FindIndex(controls, c => c is TextBlock text && text.Text?.StartsWith(label) == true);
        return controls.Skip(at + 1).OfType<T>().First();
    }

    private CheckBox Box(string content) => Page.OfType<CheckBox>().First(box => box.Content as string == content);

    /// <summary>
    /// Setting IsChecked in code raises no Click, so the event is raised here the way a user's
    /// click would raise it.
    /// </summary>
    private static void Toggle(CheckBox box)
    {
        box.IsChecked = !box.IsChecked;
        box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [Fact]
    public async Task Start_GreetsInTheBubble_ShowsTheTray_AndRunsOncePerSession()
    {
        // A folder of its own keeps this pet's status and preferences apart from the fixture's.
        string folder = Directory.CreateTempSubdirectory("fennevel-start-").FullName;
        using Process started = Start(folder, ownSession: true);
        try
        {
            // Up to 60 s to allow for a cold start of a second process.
            await pet.Until(() => Status(folder) is { } s && s.GetProperty("petIsVisible").GetBoolean() && s.GetProperty("bubbleIsVisible").GetBoolean()
                && s.GetProperty("phase").GetString() == "Startup", "the started pet greets", 60);
            Assert.Matches("^主人(早上|中午|下午|晚上)好，鱼鱼给主人请安啦~$", Status(folder)!.Value.GetProperty("text").GetString());

            // A second start in the session of the fixture's pet ends at once, without a window.
            string second = Directory.CreateTempSubdirectory("fennevel-second-").FullName;
            using Process again = Start(second, ownSession: false);
            // The second start must exit by itself with code 0 and must never write a status file.
            Assert.True(again.WaitForExit(30_000));
            Assert.Equal(0, again.ExitCode);
            Assert.False(File.Exists(Path.Combine(second, "test-status.json")));

            // The exit command must end the process cleanly and save the position as a number.
            File.WriteAllText(Path.Combine(folder, "test-command.txt"), "exit");
            await started.WaitForExitAsync(new CancellationTokenSource(20_000).Token);
            Assert.Equal(0, started.ExitCode);
            Assert.Equal(JsonValueKind.Number, JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, CompanionPreferences.FileName))).RootElement.GetProperty("Left").ValueKind);
        }
        finally { if (!started.HasExited) started.Kill(true); }

        string[] tray = await pet.Ui(_ => pet.Get<TrayIcon>("tray") is { IsVisible: true, Menu: { } menu }
            ? menu.Items.OfType<NativeMenuItem>().Select(item => item.Header ?? "").ToArray() : []);
        Assert.Equal(["显示桌宠", "设置", "天气", "吐字测试", "关闭桌宠"], tray);
    }

    [Fact]
    public async Task Animation_ClipsPlay_EventsComeFromTheEventPool_InputShapeFollowsTheFish()
    {
        LinuxVideoPlayer player = pet.Get<LinuxVideoPlayer>("player");
        long frames = await pet.Ui(_ => player.Frames);
        // More than ten new frames shows that playback goes on, not just that one frame was drawn.
        await pet.Until(() => player.Frames > frames + 10 && pet.Get<Image>("sprite").Source is { Size.Width: > 0 }, "frames reach the sprite");

        // A finished clip past the event deadline plays an event (a move goes out and comes back).
        await pet.Ui(w =>
        {
            w.Preferences.LastBrushDate = DateTime.Now.ToString("yyyy-MM-dd");
            // A deadline in the past makes the finished clip choose an event.
            pet.Set("nextEvent", DateTime.MinValue);
            pet.Set("phase", "Idle");
        });
        await pet.Call("Finished");
        Assert.Contains(await pet.Ui(_ => Phase), new[] { "Event", "Outbound" });
        Assert.Contains(await pet.Ui(_ => pet.Get<string>("currentAction")), new[] { "悠闲吐泡泡", "向前游动巡视", "快速冲刺游动" });
        // After an event, the next one is scheduled more than 20 s ahead.
        Assert.True(await pet.Ui(_ => pet.Get<DateTime>("nextEvent") > DateTime.UtcNow.AddSeconds(20)));
        await pet.Ui(_ => pet.Set("moveRule", null));
        await pet.Call("Idle");

        // The transparent corner lets clicks through; the fish takes them.
        await pet.Ui(_ => pet.Set("lastClickAt", 0L));
        PixelPoint corner = await At(4, 4);
        Xdo($"mousemove {corner.X} {corner.Y} click 1");
        // A click that does not arrive cannot be waited for, so the test pauses and then checks
        // that nothing was recorded.
        await Task.Delay(800);
        Assert.Equal(0L, await pet.Ui(_ => pet.Get<long>("lastClickAt")));
        PixelPoint fish = await At(320, 200);
        Xdo($"mousemove {fish.X} {fish.Y} click 1");
        await pet.Until(() => pet.Get<long>("lastClickAt") != 0, "the fish takes the click");
    }

    [Fact]
    public async Task Pointer_ClickPlays_DragMovesAndSaves_DoubleClickOpensChat_RightClickOpensMenu()
    {
        // Far enough from the screen's edges that the drag below is not clamped.
        await pet.Ui(w => w.Position = new PixelPoint(600, 300));
        PixelPoint fish = await At(320, 200);
        Xdo($"mousemove {fish.X} {fish.Y} click 1");
        await pet.Until(() => Phase == "Click" && pet.Get<string>("currentAction") == "被点击开心摇尾", "a click plays the click action");

        PixelPoint before = await pet.Ui(w => w.Position);
        Xdo($"mousemove {fish.X} {fish.Y} mousedown 1");
        // Eight steps of (−15, −10) add up to the (−120, −80) move asserted below.
        for (int step = 1; step <= 8; step++) Xdo($"mousemove {fish.X - step * 15} {fish.Y - step * 10}");
        await pet.Until(() => Phase == "Drag", "the drag action plays");
        Xdo("mouseup 1");
        await pet.Until(() => !pet.Get<bool>("dragging"), "the drag ends");
        PixelPoint after = await pet.Ui(w => w.Position);
        Assert.Equal(new PixelPoint(before.X - 120, before.Y - 80), after);
        // Dropping the fish saves the new position.
        Assert.Equal(after.X, Saved.GetProperty("Left").GetDouble());
        Assert.Equal(after.Y, Saved.GetProperty("Top").GetDouble());

        // Double-click opens the chat panel only with the agent on.
        await Task.Delay(600);
        fish = await At(320, 200);
        await pet.Ui(w => w.Preferences.AgentEnabled = true);
        try
        {
            // Two clicks 120 ms apart make a double click.
            Xdo($"mousemove {fish.X} {fish.Y} click --repeat 2 --delay 120 1");
            await pet.Until(() => pet.Get<Window?>("mcpInput")?.IsVisible == true, "the chat panel opens");
        }
        finally { await pet.Ui(w => { w.Preferences.AgentEnabled = false; pet.Get<Window?>("mcpInput")?.Close(); }); }

        await Task.Delay(600);
        Xdo($"mousemove {fish.X} {fish.Y} click 3");
        await pet.Until(() => pet.Pet.ContextMenu?.IsOpen == true, "the menu opens");
        string[] menu = await pet.Ui(w => w.ContextMenu!.Items.OfType<MenuItem>().Select(item => item.Header as string ?? "").ToArray());
        Assert.Equal(["设置", "天气", "吐字测试", "隐藏桌宠", "关闭桌宠"], menu);
        await pet.Ui(w =>
        {
            MenuItem settings = w.ContextMenu!.Items.OfType<MenuItem>().First();
            // The menu is closed before the item's click is raised, as a real click on an item
            // would close it.
            w.ContextMenu.Close();
            settings.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        });
        Assert.True(await pet.Ui(_ => Settings.IsVisible));
    }

    [Fact]
    public async Task Close_SaysFarewell_ThenClosesTrayAndWindows_AndSavesThePosition()
    {
        await pet.Call("OpenSettings");
        TrayIcon tray = pet.Get<TrayIcon>("tray");
        PixelPoint position = await pet.Ui(w => w.Position);
        await pet.Ui(w => w.Close());
        // The pet stays visible while the farewell plays and the settings window is already
        // closed.
        await pet.Until(() => Phase == "Exit" && Bubble == "主人再见~鱼鱼喜欢主人哦" && pet.Get<Window?>("settings") is null && pet.Pet.IsVisible, "the farewell plays");
        await pet.Until(() => pet.Get<bool>("closed"), "the pet closes after the farewell", 30);
        Assert.False(await pet.Ui(_ => tray.IsVisible || pet.Get<Window>("bubbleWindow").IsVisible));
        Assert.Equal(position.X, Saved.GetProperty("Left").GetDouble());
        // In tests a close ends no lifetime, so a new pet is made; it must reopen at the saved
        // position.
        await pet.Restart();
        Assert.Equal(position, await pet.Ui(w => w.Position));
        // The new pet's greeting bubble is sized for its text.
        await pet.Until(() => Bubble.EndsWith("鱼鱼给主人请安啦~") && pet.Get<Window>("bubbleWindow") is { IsVisible: true, Bounds.Width: > 200 }, "the greeting shows");

        // A click during the curtsey ends the start, and random events are due again.
        Assert.Equal("Startup", await pet.Ui(_ => Phase));
        PixelPoint fish = await At(320, 200);
        Xdo($"mousemove {fish.X} {fish.Y} click 1");
        await pet.Until(() => Phase == "Click", "a click during the curtsey plays");
        // Ending the start in this way brings the next event within the hour.
        Assert.True(await pet.Ui(_ => pet.Get<DateTime>("nextEvent") < DateTime.UtcNow.AddHours(1)));
    }

    [Fact]
    public async Task Settings_EachPagesControlsChangeTheirPreference_AndSaveIt()
    {
        CompanionPreferences p = pet.Pet.Preferences;
        (bool hide, bool model, bool gpu, bool battery, bool info, bool foreground) = (p.HideOnFullscreen, p.ModelEnabled, p.GpuEnabled, p.StopModelOnBattery, p.PublicInfo, p.ForegroundEnabled);
        await OpenPage("桌宠与显示");
        await pet.Ui(w =>
        {
            After<Slider>("桌宠大小").Value = 150;
            // A value of 150 gives a scale of 1.5 and a width of 640 × 1.5 = 960.
            Assert.Equal((1.5, 960.0), (p.Scale, w.Width));
            After<Slider>("文字气泡大小").Value = 120;
            // 17 × 1.2 = 20.4, compared to three decimal places.
            Assert.Equal(17 * 1.2, pet.Get<TextBlock>("bubbleText").FontSize, 3);
            Toggle(Box("全屏时自动隐藏桌宠"));
            After<ComboBox>("气泡驻留时间").SelectedIndex = 4;
        });
        Assert.Equal((1.5, 1.2, !hide, 4), (Saved.GetProperty("Scale").GetDouble(), Saved.GetProperty("BubbleScale").GetDouble(),
            Saved.GetProperty("HideOnFullscreen").GetBoolean(), Saved.GetProperty("BubbleDurationIndex").GetInt32()));

        await OpenPage("模型与信息");
        await pet.Ui(_ =>
        {
            foreach (string box in new[] { "启用本地大模型", "使用 GPU 加速", "笔记本离电时暂停模型", "联网获取天气和科技新闻", "感知当前前台应用" }) Toggle(Box(box));
            Assert.Contains(Page.OfType<TextBlock>(), text => text.Text?.StartsWith("推理设备：") == true);
            // Index 3 is saved as a 10-minute minimum, as asserted below.
            After<ComboBox>("自动说话间隔").SelectedIndex = 3;
            ComboBox country = After<StackPanel>("天气地区").Children.OfType<ComboBox>().First();
            // Any country other than China, so the region code has to change country.
            country.SelectedIndex = Array.FindIndex(CompanionRegions.Countries, c => c != CompanionRegions.China);
        });
        Assert.Equal((!model, !gpu, !battery, !info, !foreground, 10), (p.ModelEnabled, p.GpuEnabled, p.StopModelOnBattery, p.PublicInfo, p.ForegroundEnabled, p.SpeechMinMinutes));
        Assert.NotEqual(CompanionRegions.China, CompanionRegions.Country(CompanionRegions.District(p.WeatherRegionCode)));
        Assert.Equal((!model, 10, p.WeatherRegionCode), (Saved.GetProperty("ModelEnabled").GetBoolean(), Saved.GetProperty("SpeechMinMinutes").GetInt32(), Saved.GetProperty("WeatherRegionCode").GetString()));

        await OpenPage("动作与作息");
        await pet.Ui(_ =>
        {
            After<Slider>("动作触发间隔").Value = 120;
            After<Slider>("早餐时间").Value = 7;
            After<Slider>("晚餐时间").Value = 19;
        });
        Assert.Equal((120, 7, 19), (Saved.GetProperty("AnimationIntervalSeconds").GetInt32(), Saved.GetProperty("BreakfastHour").GetInt32(), Saved.GetProperty("DinnerHour").GetInt32()));

        await OpenPage("连接 Agent");
        Assert.True(await pet.Ui(_ => Page.OfType<CheckBox>().Any(box => box.Content as string == "连接本机兼容的 CLI Harness")));
        await OpenPage("关于与更新");
        Assert.True(await pet.Ui(_ => Page.OfType<TextBlock>().Any(text => text.Text == "当前版本 1.0.0")));

        // Defaults are restored for the other tests in the collection; Left and Top are kept so
        // the position stays.
        await pet.Ui(w =>
        {
            Settings.Close();
            CompanionPreferences defaults = new();
            foreach (var property in typeof(CompanionPreferences).GetProperties().Where(property => property.CanWrite && property.Name is not ("Left" or "Top")))
                property.SetValue(w.Preferences, property.GetValue(defaults));
        });
        await pet.Call("ApplySettings", new object?[] { null });
    }

    [Fact]
    public async Task StartWithDesktop_WritesAndRemovesTheAutostartEntry()
    {
        string config = Directory.CreateTempSubdirectory("fennevel-xdg-").FullName, entry = Path.Combine(config, "autostart", "fennevel.desktop");
        // A temporary XDG_CONFIG_HOME keeps the user's real autostart folder untouched.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            await OpenPage("桌宠与显示");
            await pet.Ui(_ => Toggle(Box("开机启动")));
            string text = File.ReadAllText(entry);
            Assert.Contains("Exec=\"" + Path.Combine(AppContext.BaseDirectory, "FenneVel.Linux") + "\"\n", text);
            Assert.StartsWith("[Desktop Entry]\nType=Application\n", text);
            await OpenPage("关于与更新");
            // Leaving the page and coming back shows that the box reads its state from the entry
            // written on disk.
            await OpenPage("桌宠与显示");
            await pet.Ui(_ => Assert.True(Box("开机启动").IsChecked));
            await pet.Ui(_ => Toggle(Box("开机启动")));
            Assert.False(File.Exists(entry));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
    }

    [Fact]
    public async Task UpdateCheck_TellsOfANewerVersion_OfNone_AndOfAFailure()
    {
        using LocalWeb feed = new(async context =>
        {
            // The feed accepts both a plain version line and JSON; any other path returns 404.
            string? body = context.Request.Url!.AbsolutePath switch { "/newer.txt" => "v9.9.9\n", "/same.json" => """{"version":"1.0.0"}""", _ => null };
            context.Response.StatusCode = body is null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? "missing"));
            context.Response.Close();
        });
        try
        {
            await OpenPage("关于与更新");
            foreach ((string path, string told) in new[] { ("newer.txt", "新版本 9.9.9 啦（当前版本 1.0.0）"), ("same.json", "当前版本 1.0.0 已是最新版本"), ("gone", "检查更新失败") })
            {
                Environment.SetEnvironmentVariable(LinuxPetWindow.UpdateFeedVariable, feed.Root + path);
                await pet.Ui(_ => Press(Settings, "检查更新"));
                await pet.Until(() => Bubble.Contains(told) && !pet.Get<bool>("updateChecking"), "the check tells: " + told);
            }
            // The check at start speaks only of a newer version.
            Environment.SetEnvironmentVariable(LinuxPetWindow.UpdateFeedVariable, feed.Root + "same.json");
            // With no newer version, the start check says nothing, so the bubble still shows the
            // failure from the last manual check.
            await pet.Call("CheckUpdates", false);
            Assert.Contains("检查更新失败", await pet.Ui(_ => Bubble));
            Environment.SetEnvironmentVariable(LinuxPetWindow.UpdateFeedVariable, feed.Root + "newer.txt");
            await pet.Call("CheckUpdates", false);
            Assert.Contains("新版本 9.9.9", await pet.Ui(_ => Bubble));
        }
        finally { Environment.SetEnvironmentVariable(LinuxPetWindow.UpdateFeedVariable, null); }
    }

    [Fact]
    public async Task LogPage_ShowsRefreshesCopiesAndClearsTheLog()
    {
        await OpenPage("日志控制台");
        TextBox editor = await pet.Ui(_ => Page.OfType<TextBox>().Single());
        // Opening the settings is itself logged, so the log is never empty at this point.
        Assert.Contains("SettingsOpened", await pet.Ui(_ => editor.Text));
        DiagnosticLog.Write(DiagnosticEvent.UiEvent, "log-page-test", "marker");
        await pet.Ui(_ => Press(Settings, "刷新"));
        Assert.Contains("source=log-page-test status=marker", await pet.Ui(_ => editor.Text));

        await pet.Ui(_ => Press(Settings, "复制文本框全部内容"));
        string? copied = null;
        // The copy finishes asynchronously, so the clipboard is polled for up to 50 × 100 ms.
        for (int i = 0; i < 50 && copied?.Contains("log-page-test") != true; i++, await Task.Delay(100))
            copied = await await pet.Ui(_ => Settings.Clipboard!.TryGetTextAsync());
        Assert.Equal(await pet.Ui(_ => editor.Text), copied);

        await pet.Ui(_ => Press(Settings, "清空控制台"));
        Assert.DoesNotContain(DiagnosticLog.Snapshot(), entry => entry.Source == "log-page-test");
        await pet.Until(() => !editor.Text!.Contains("log-page-test"), "the page shows the emptied log", 5);

        // The page's reloading stops once it is rendered again and once the window closes.
        await pet.Ui(_ => Press(Settings, "日志控制台"));
        TextBox again = await pet.Ui(_ => Page.OfType<TextBox>().Single());
        await pet.Ui(_ => Settings.Close());
        DiagnosticLog.Write(DiagnosticEvent.UiEvent, "log-page-test", "after-close");
        // Gives any reload that is still running enough time to show the new entry.
        await Task.Delay(1500);
        Assert.DoesNotContain("after-close", await pet.Ui(_ => editor.Text + again.Text));
    }

    [Fact]
    public async Task TestMode_WritesItsStatus_AndRunsEachCommandOnce()
    {
        string command = Path.Combine(pet.DataFolder, "test-command.txt");
        async Task Run(string text, Func<bool> done, string what)
        {
            File.WriteAllText(command, text);
            // The command file is deleted once it is taken, which is how each command runs only
            // once.
            await pet.Until(() => !File.Exists(command) && done(), what);
        }
        await pet.Until(() => Status(pet.DataFolder) is { } s && s.GetProperty("x").GetInt32() == pet.Pet.Position.X, "the status file follows the pet");
        await Run("bubble 测试模式你好", () => Bubble == "测试模式你好" && pet.Get<Window>("bubbleWindow").IsVisible, "the bubble command");
        await Run("hide", () => !pet.Pet.IsVisible && pet.Get<bool>("hidden"), "hide");
        await Run("show", () => pet.Pet.IsVisible && !pet.Get<bool>("hidden"), "show");
        await Run("settings", () => pet.Get<Window?>("settings")?.IsVisible == true, "settings");
        // Old images are deleted first, so an existing file proves that a new render was made.
        foreach (string file in new[] { "settings.png", "pet.png" }) File.Delete(Path.Combine(pet.DataFolder, file));
        await Run("render-settings", () => File.Exists(Path.Combine(pet.DataFolder, "settings.png")), "render-settings");
        await Run("close-settings", () => pet.Get<Window?>("settings") is null, "close-settings");
        await Run("render", () => File.Exists(Path.Combine(pet.DataFolder, "pet.png")), "render");
        // These four bytes are the start of the PNG signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(pet.DataFolder, "pet.png"))[..4]);
        Assert.False(File.Exists(Path.Combine(pet.DataFolder, "test-error.txt")));
    }
}
