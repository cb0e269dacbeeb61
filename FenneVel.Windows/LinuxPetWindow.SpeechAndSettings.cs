/*
 * Runs the pet window's periodic update, its speech pipeline, its menus, its tray icon, its
 * settings and confirmation dialogs, its autostart entry and its open and pointer handlers. The
 * timer started in OnOpened drives Tick. Tick hides or restores the pet, animates typed bubble
 * text and decides when Speak, SayExternal or the agent dispatch may talk. The counter
 * speechVersion is shared state. Hiding, fullscreen, settings changes and external text all
 * increment it, and Speak captures its value and drops its own result whenever the value has moved
 * on. Dialogs are tracked in the settings, consentWindow and consentOpen fields, so only one
 * settings window and one confirmation prompt exist at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using FenneVel.Agent;
using FenneVel.Diagnostics;
using System.IO;
using System.Text.Json;

namespace FenneVel.Windows;
using Control = Avalonia.Controls.Control;

sealed partial class LinuxPetWindow : Window
{
    /// <summary>
    /// Shared foreground colour for every button built by ActionButton.
    /// </summary>
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.FromRgb(80, 96, 152), 1);
    /// <summary>
    /// One pass of the main timer. It runs in this order: pending test command, foreground
    /// tracking, weather refresh, power gating, model warm-up, fullscreen hiding, typing animation,
    /// bubble expiry, and last the checks that decide whether to speak.
    /// </summary>
    private async Task Tick()
    {
        if (closed || phase == "Exit") return;
        await ApplyTestCommandAsync(CancellationToken.None);
        // Checked again because the window may have closed or entered the exit phase while the
        // test command was awaited.
        if (closed || phase == "Exit") return;
        var now = DateTime.UtcNow;
        // The result is kept in lastForeground and later handed to brain.Generate when foreground
        // context is enabled.
        lastForeground = CompanionNative.ResolveForeground(CompanionNative.GetForegroundWindow(), lastForeground);
        if (Preferences.PublicInfo)
            brain.RefreshWeather();
        if (!brain.CanRunOnCurrentPower)
        {
            // When the current power state forbids the model, any running or busy model is
            // stopped. Bumping speechVersion makes an in-flight Speak discard its result.
            if (brain.RunnerPid != null || brain.Busy)
            {
                speechVersion++;
                brain.Stop();
                loading.IsVisible = false;
            }
            if (modelReply)
                bubbleWindow.Hide();
        }
        else if (!AgentDailyActive && !modelInstalling && Preferences.ModelEnabled && brain.ModelAvailable && !generating && !brain.Busy)
        {
            // Warm-up is attempted at most once every two minutes. ApplySettings resets nextWarmup
            // to MinValue, so the first eligible tick after a settings change warms up at once.
            if (brain.RunnerPid == null && now >= nextWarmup)
            {
                nextWarmup = now.AddMinutes(2);
                brain.WarmUp();
            }
        }
        var fullscreen = Preferences.HideOnFullscreen && CompanionNative.IsFullscreen();
        // fullscreenHidden is kept apart from the user's own hidden flag. Fullscreen only hides a
        // pet the user has not hidden, and leaving fullscreen shows it again only when the user
        // has not hidden it since.
        if (fullscreen && !fullscreenHidden && !hidden)
        {
            fullscreenHidden = true;
            Hide();
            bubbleWindow.Hide();
            speechVersion++;
            brain.CancelGeneration();
        }
        else if (!fullscreen && fullscreenHidden)
        {
            fullscreenHidden = false;
            if (!hidden)
            {
                Show();
                Clamp();
            }
        }
        // Playback pauses in either hidden state and resumes as soon as neither applies.
        player.Paused = hidden || fullscreenHidden;
        // TickAgent runs before the hidden check, so agent work continues while the pet is
        // invisible.
        TickAgent(now);
        if (hidden || fullscreenHidden)
            return;
        if (typing)
        {
            // Reveals 28 boundary steps per second, with at least one step shown. For example,
            // after 0.5 s shown is 1 + 14 = 15, and the bubble shows fullText up to offset
            // textBoundaries[15]. Once shown reaches the array length, the whole text is shown and
            // typing ends.
            var shown = Math.Min(textBoundaries!.Length, 1 + (int)(typingClock.Elapsed.TotalSeconds * 28));
            bubbleText.Text = shown >= textBoundaries!.Length ? fullText : fullText!.Substring(0, textBoundaries[shown]);
            if (shown == textBoundaries.Length)
            {
                typing = false;
                ResetDwell();
            }
        }
        if (now >= bubbleUntil)
            bubbleWindow.Hide();
        // No speech while puppeted, dragging, with settings open, during a model install, or
        // before nextSpeech.
        if (Puppet || dragging || settings != null || modelInstalling || now < nextSpeech) return;
        // Queued external text and active agent dispatch skip the local-model checks; only local
        // generation needs an enabled, available, powered, idle model.
        if (nextExternalText == null && !AgentDailyActive && (generating || brain.Busy || !Preferences.ModelEnabled || !brain.ModelAvailable || !brain.CanRunOnCurrentPower)) return;
        // Speaks only when the user has been idle between 8 and 600 seconds. If the user is active
        // or has been away longer, the attempt is postponed 30 seconds.
        if (CompanionNative.IdleSeconds is < 8 or > 600) { nextSpeech = now.AddSeconds(30); return; }
        if (nextExternalText != null)
        {
            // The queued text is cleared before it is shown, so each external message is spoken
            // once.
            var text = nextExternalText;
            nextExternalText = null;
            SayExternal(text);
            nextSpeech = now.Add(Preferences.NextSpeechDelay(random));
        }
        else if (!DispatchAgentDaily()) await Speak(false);
    }
    /// <summary>
    /// Generates one line with the local model, either weather or general chat, and streams partial
    /// text into the bubble through Partial. agentTriggered marks a manual request, which may run
    /// while puppeted.
    /// </summary>
    private async Task Speak(bool weather = false, bool agentTriggered = false)
    {
        DiagnosticLog.Write(DiagnosticEvent.ModelSpeechStarted, weather ? "weather" : "local", agentTriggered ? "manual" : "automatic");
        if ((Puppet && !agentTriggered) || generating || closed || phase == "Exit"
            || modelInstalling)
        {
            DiagnosticLog.Write(DiagnosticEvent.ModelSpeechBlocked, null, "blocked");
            return;
        }
        // Without a model the call starts the installer instead and says nothing this time.
        if (!brain.ModelAvailable)
        {
            await InstallModel();
            return;
        }
        if (!Preferences.ModelEnabled)
        {
            ShowText("主人，请先在设置里启用本地大模型哦~");
            return;
        }
        if (!brain.CanRunOnCurrentPower)
        {
            ShowText("主人，当前设置为笔记本离电暂停模型，可以在设置里调节哦。");
            return;
        }
        // The captured version identifies this request. Any later speechVersion increment makes
        // every check below abandon it.
        generating = true; var version = ++speechVersion; streamed = false; loading.IsVisible = true;
        try
        {
            // Polls every 100 ms for up to 100 seconds while the model is busy, and stops early if
            // the request has been superseded.
            var waitUntil = DateTime.UtcNow.AddSeconds(100);
            while (brain.Busy && DateTime.UtcNow < waitUntil && version == speechVersion)
                await Task.Delay(100);
            if (brain.Busy || version != speechVersion || (Puppet && !agentTriggered) || hidden || fullscreenHidden) return;
            // The next automatic speech is scheduled before generation starts, measured from now
            // rather than from when the reply ends.
            nextSpeech = DateTime.UtcNow.Add(Preferences.NextSpeechDelay(random));
            var text = weather
                ? await brain.GenerateWeather(partial => Partial(partial, version, agentTriggered))
                : await brain.Generate(Preferences.PublicInfo, Preferences.ForegroundEnabled, lastForeground, partial => Partial(partial, version, agentTriggered));
            // Checked again after the await, since the pet may have been hidden, superseded,
            // closed or disabled while generating.
            if (version != speechVersion || (Puppet && !agentTriggered) || hidden || fullscreenHidden || closed || !Preferences.ModelEnabled || !brain.CanRunOnCurrentPower) return;
            if (text.Length > 0)
            {
                // When partial text was already streamed into the bubble, the final text replaces
                // it directly and restarts the dwell instead of typing it out again.
                if (streamed) { fullText = text; bubbleText.Text = text; ResetDwell(); }
                else ShowText(text, false, false, true);
            }
            else if (streamed && !externalSpeech) bubbleWindow.Hide();
        }
        finally { generating = false; loading.IsVisible = false; }
    }
    /// <summary>
    /// External text takes precedence: the version bump and cancellation stop any local generation
    /// before the text is shown.
    /// </summary>
    private void SayExternal(string text)
    {
        speechVersion++;
        brain.CancelGeneration();
        loading.IsVisible = false;
        ShowText(text, true);
    }
    /// <summary>
    /// Handles the weather and speech-test menu items. A hidden pet is shown first. When the agent
    /// is active the request goes to it; otherwise it falls through to Speak as a manual request.
    /// </summary>
    private async Task SpeakManual(bool weather)
    {
        if (closed || phase == "Exit") return;
        // A second weather request is ignored while the agent is still handling one.
        if (weather && agentWeatherPending) return;
        DiagnosticLog.Write(DiagnosticEvent.ModelSpeechStarted, weather ? "weather" : "test");
        if (hidden || fullscreenHidden)
        {
            hidden = false;
            fullscreenHidden = false;
            Show();
        }
        if (AgentDailyActive)
        {
            try
            {
                if (weather)
                {
                    agentWeatherPending = true;
                    loading.IsVisible = true;
                }
                else ShowText("主人，正在请 Agent 回应这次吐字测试～");
                var context = weather ? await brain.GetWeatherContext() : "";
                // A null agent counts as not accepted, the same as a refusal.
                var accepted = agent?.ManualSpeech(weather, context) == true;
                DiagnosticLog.Write(DiagnosticEvent.ManualSpeechDispatched, weather ? "weather" : "test", accepted ? "success" : "blocked");
                if (!accepted && !weather) ShowText("主人，Agent 请求尚未就绪或队列已满，请查看连接状态后重试～");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(DiagnosticEvent.ManualSpeechFailed, weather ? "weather" : "test", exception: ex);
                if (!weather)
                    ShowText($"主人，{ex.Message}");
            }
            finally
            {
                agentWeatherPending = false;
                // The spinner stays visible while the agent still owes a spoken reply.
                if (agent?.AwaitingSpeech != true)
                    loading.IsVisible = false;
            }
            return;
        }
        await Speak(weather, true);
    }
    /// <summary>
    /// The menu is rebuilt on each opening, so the hide or show label matches the current hidden
    /// state.
    /// </summary>
    private void OpenMenu()
    {
        var menu = new ContextMenu();
        menu.ItemsSource = new[]
        {
            MenuEntry("设置", OpenSettings, true),
            MenuEntry("天气", async () => await SpeakManual(true), true),
            MenuEntry("吐字测试", async () => await SpeakManual(false), true),
            MenuEntry(hidden ? "显示桌宠" : "隐藏桌宠", () =>
            {
                if (hidden)
                {
                    hidden = false;
                    Show();
                    Clamp();
                }
                else
                {
                    // Same steps as the fullscreen hide in Tick, so a hidden pet keeps no bubble
                    // and no running generation.
                    hidden = true;
                    Hide();
                    bubbleWindow.Hide();
                    speechVersion++;
                    brain.CancelGeneration();
                }
            }, true),
            MenuEntry("关闭桌宠", Close, true)
        };
        ContextMenu = menu;
        menu.Open(this);
    }
    /// <summary>
    /// Sets exitReady before closing the window. OnVideoFailed uses this during the exit phase.
    /// </summary>
    private void CloseImmediately()
    {
        exitReady = true;
        Close();
    }
    /// <summary>
    /// Uses XDG_CONFIG_HOME when it is set, otherwise .config under the user profile, and appends
    /// autostart/fennevel.desktop.
    /// </summary>
    private static string AutostartFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "autostart/fennevel.desktop");
    /// <summary>
    /// Startup counts as enabled exactly when the desktop entry file exists.
    /// </summary>
    private bool StartupEnabled => File.Exists(AutostartFile);
    private void SetStartup(bool on)
    {
        if (!on)
        {
            File.Delete(AutostartFile);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
        // The Exec path is quoted, with backslashes doubled and double quotes escaped. For
        // example, a"b becomes a\"b inside the quotes.
        File.WriteAllText(AutostartFile,
            "[Desktop Entry]\nType=Application\nName=蓝色大肥鱼\nExec=\"" + Path.Combine(AppContext.BaseDirectory, "FenneVel.Linux").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\nTerminal=false\n");
    }
    /// <summary>
    /// Applies saved preferences. The model is stopped so the new GPU and battery settings take
    /// effect on its next start, and the speech, animation and warm-up timers restart. The clamped
    /// window position is written back to the preferences before saving.
    /// </summary>
    private void ApplySettings(PixelPoint? requestedPosition = null)
    {
        speechVersion++;
        brain.Stop();
        brain.UseGpu = Preferences.GpuEnabled;
        brain.StopOnBattery = Preferences.StopModelOnBattery;
        brain.WeatherRegionCode = Preferences.WeatherRegionCode;
        ConfigureAgent();
        Rescale();
        var position = Clamp(requestedPosition);
        nextSpeech = DateTime.UtcNow.Add(Preferences.NextSpeechDelay(random));
        nextEvent = DateTime.UtcNow.AddSeconds(Preferences.AnimationIntervalSeconds);
        nextWarmup = DateTime.MinValue;
        // Turning off hide-on-fullscreen while the pet is hidden for fullscreen shows it again,
        // unless the user hid it.
        if (!Preferences.HideOnFullscreen && fullscreenHidden)
        {
            fullscreenHidden = false;
            if (!hidden)
                Show();
        }
        if (bubbleWindow.IsVisible)
            ResetDwell();
        Preferences.Left = position.X;
        Preferences.Top = position.Y;
        Preferences.Save();
        DiagnosticLog.ObserveSettings(Preferences);
    }
    /// <summary>
    /// Builds the white, rounded button style used for every dialog and sidebar button.
    /// </summary>
    private static Button ActionButton(string label, Action action)
    {
        var button = new Button() { Content = label, Padding = new Thickness(18, 9), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 10, 4) };
        button.Background = Brushes.White;
        button.Foreground = TextBrush;
        button.BorderBrush = new SolidColorBrush(Color.FromRgb(222, 226, 237), 1);
        button.BorderThickness = new Thickness(1);
        button.Click += (_, _) => action();
        return button;
    }
    private static TextBlock Paragraph(string text) => new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12), Foreground = Brushes.SlateGray };
    /// <summary>
    /// Default size is 630×460 and minimum size 480×360; callers can raise the size afterwards, as
    /// OpenSettings does.
    /// </summary>
    private static Window Dialog(string title, Control content, double width = 630, double height = 460) => new()
    {
        Title = title,
        Width = width,
        Height = height,
        MinWidth = 480,
        MinHeight = 360,
        FontFamily = new FontFamily("Noto Sans CJK SC"),
        FontSize = 14,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = new SolidColorBrush(Color.FromRgb(247, 248, 251), 1),
        Content = new Border { Padding = new Thickness(28), Child = content }
    };
    /// <summary>
    /// Shows a modeless accept or reject prompt and completes when it closes. It returns true only
    /// if accept was clicked and the token was not cancelled. A second prompt while one is open
    /// throws instead of queuing.
    /// </summary>
    private async Task<bool> Confirm(string title, string message, string accept = "确定",
        CancellationToken token = default, string reject = "取消")
    {
        if (consentOpen)
            throw new InvalidOperationException("请先处理已打开的提示窗口。");
        consentOpen = true;
        var accepted = false;
        try
        {
            var body = new StackPanel { Spacing = 15 };
            body.Children.Add(new TextBlock { Text = title, FontSize = 23, FontWeight = FontWeight.SemiBold });
            body.Children.Add(Paragraph(message));
            var dialog = Dialog(title, body, 630, 460);
            var buttons = new WrapPanel();
            buttons.Children.Add(ActionButton(accept, () =>
            {
                accepted = true;
                dialog.Close();
            }));
            buttons.Children.Add(ActionButton(reject, dialog.Close));
            body.Children.Add(buttons);
            // Cancellation can fire on any thread, so the close is posted to the UI thread.
            using var registration = token.Register(() => Dispatcher.UIThread.Post(() =>
            {
                accepted = false;
                dialog.Close();
            }));
            // With RunContinuationsAsynchronously, the awaiting caller does not resume inside the
            // Closed handler.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Closing through the title bar leaves accepted false, so it counts as a rejection.
            dialog.Closed += (_, _) => finished.TrySetResult(accepted && !token.IsCancellationRequested);
            consentWindow = dialog;
            // The prompt is owned by the settings window when that window is visible, so it stays
            // above it.
            if (settings?.IsVisible == true)
                dialog.Show(settings);
            else
                dialog.Show();
            return await finished.Task;
        }
        finally
        {
            // Runs only after the dialog has closed, which frees the single prompt slot again.
            consentWindow = null;
            consentOpen = false;
        }
    }
    /// <summary>
    /// Keeps one settings window open at a time: a second call restores and activates the existing
    /// one. The sidebar buttons set selectedPage and call showPage, which is bound to the local
    /// render function.
    /// </summary>
    private void OpenSettings()
    {
        if (settings != null)
        {
            if (settings.WindowState == WindowState.Minimized)
                settings.WindowState = WindowState.Normal;
            settings.Activate();
            return;
        }
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("180,*") };
        var sidebar = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 20, 0) };
        var body = new StackPanel { Spacing = 8 };
        var scroll = new ScrollViewer { Content = body };
        var selectedPage = "pet";
        Action showPage = () => { };
        Grid.SetColumn(scroll, 1);
        layout.Children.Add(sidebar);
        layout.Children.Add(scroll);
        settings = Dialog("蓝色大肥鱼 · 设置", layout, 880, 700);
        settings.MinWidth = 780;
        settings.MinHeight = 600;
        // Clearing the field on close lets the next call build a new window.
        settings.Closed += (_, _) => settings = null;
        showPage = render;
        // The pages of LinuxPetWindow.SettingsPages.cs draw into these; RefreshPage re-renders the current page through them.
        this.body = body; this.scroll = scroll; this.selectedPage = render;
        sidebar.Children.Add(ActionButton("桌宠与显示", () => { selectedPage = "pet"; showPage(); }));
        sidebar.Children.Add(ActionButton("模型与信息", () => { selectedPage = "model"; showPage(); }));
        sidebar.Children.Add(ActionButton("动作与作息", () => { selectedPage = "behavior"; showPage(); }));
        sidebar.Children.Add(ActionButton("连接 Agent", () => { selectedPage = "agent"; showPage(); }));
        sidebar.Children.Add(ActionButton("关于与更新", () => { selectedPage = "about"; showPage(); }));
        // External setting changes re-render the page only while the agent page is selected.
        refreshLinuxSettings = () => { if (selectedPage == "agent") showPage(); };
        sidebar.Children.Add(ActionButton("日志控制台", () => { selectedPage = "log"; showPage(); }));
        DiagnosticLog.Write(DiagnosticEvent.SettingsOpened);
        void render()
        {
            // Each render starts from an empty body, so switching pages never stacks content.
            body.Children.Clear();
            if (selectedPage == "pet")
                DisplayPage();
            else if (selectedPage == "model")
                ModelPage();
            else if (selectedPage == "behavior")
                RoutinePage();
            else if (selectedPage == "agent")
                AgentPage();
            else if (selectedPage == "log")
            {
                body.Children.Add(new TextBlock { Text = "日志控制台", FontSize = 23, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
                body.Children.Add(Paragraph("请用键盘选中下面的内容并按 Ctrl+C 复制，然后贴在 GitHub Issue 中。复制和清空也可以使用右侧按钮。"));
                // Declared first so the local reload function can capture editor before it is
                // assigned.
                TextBox editor = null!;
                void reload()
                {
                    editor.Text = DiagnosticLog.ExportText();
                    // Moving the caret to the end keeps the newest log lines in view after each
                    // reload.
                    editor.CaretIndex = editor.Text.Length;
                }
                editor = new TextBox
                {
                    Text = DiagnosticLog.ExportText(),
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontFamily = new FontFamily("DejaVu Sans Mono"),
                    FontSize = 13,
                    Width = 720,
                    Height = 510
                };
                body.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(214, 220, 230), 1),
                    BorderThickness = new Thickness(1),
                    Background = Brushes.White,
                    Width = 722,
                    Child = editor
                });
                DispatcherTimer logRefresh = new() { Interval = TimeSpan.FromSeconds(1) };
                // The timer stops itself at the first tick after another page is chosen, and stops
                // when its editor leaves the window (the page is rendered again or the window
                // closes); reopening the log page starts a new one.
                logRefresh.Tick += (_, _) => { if (selectedPage == "log") reload(); else logRefresh.Stop(); };
                editor.DetachedFromVisualTree += (_, _) => logRefresh.Stop();
                logRefresh.Start();
                body.Children.Add(new WrapPanel { Children =
                {
                    ActionButton("刷新", reload),
                    ActionButton("复制文本框全部内容", () => TopLevel.GetTopLevel(body)?.Clipboard?.SetTextAsync(editor.Text)),
                    ActionButton("清空控制台", () => { try { DiagnosticLog.ClearAll(); refreshLinuxSettings?.Invoke(); } catch (Exception error) { ShowText(error.Message, false, false, true); } })
                } });
            }
            else
            {
            // Any page key not matched above, which in practice is the about page, renders the
            // version and update check.
            body.Children.Add(new TextBlock { Text = "关于与更新", FontSize = 23, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            body.Children.Add(Paragraph($"当前版本 {VersionLabel}"));
            body.Children.Add(ActionButton("检查更新", () => CheckUpdates(true)));
            }
        }
        render();
        settings.Show();
        settings.Activate();
    }
    private static void RenderControl(Control control, string path)
    {
        // The bitmap size is the control's current bounds, truncated to whole pixels.
        using var target = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)control.Bounds.Width, (int)control.Bounds.Height));
        target.Render(control);
        target.Save(path, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
    }
    /// <summary>
    /// Reverses a user hide: unpauses playback and keeps the window on screen.
    /// </summary>
    private void RestorePet()
    {
        hidden = false;
        Show();
        player.Paused = false;
        Clamp();
    }
    private void InitializeTray()
    {
        // The tray menu is built once. Only the weather and speech items are kept, so the status
        // timer can enable or disable them.
        var menu = new NativeMenu();
        NativeMenuItem add(string header, Action action)
        {
            var item = new NativeMenuItem(header);
            item.Click += delegate { action(); };
            menu.Items.Add(item);
            return item;
        }
        add("显示桌宠", RestorePet);
        add("设置", OpenSettings);
        var weather = add("天气", async () => await SpeakManual(true));
        var speech = add("吐字测试", async () => await SpeakManual(false));
        add("关闭桌宠", Close);
        tray = new TrayIcon
        {
            Icon = new WindowIcon(Path.Combine(AppContext.BaseDirectory, "FenneVel.ico")),
            ToolTipText = "蓝色大肥鱼",
            Menu = menu,
            IsVisible = true
        };
        // A click on the tray restores a hidden pet; otherwise it opens the same context menu as a
        // right-click.
        tray.Clicked += delegate
        {
            if (hidden) RestorePet();
            else OpenMenu();
        };
        TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { tray });
        var status = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        status.Tick += (_, _) =>
        {
            // Polled every 250 ms: weather is disabled while the model is busy or an agent weather
            // request is pending.
            weather.IsEnabled = !brain.Busy && !agentWeatherPending;
            // The speech test is disabled while the model is busy, and while puppeted with an
            // agent weather request pending.
            speech.IsEnabled = !brain.Busy && (!Puppet || !agentWeatherPending);
        };
        status.Start();
        Closed += delegate { tray.IsVisible = false; };
    }
    /// <summary>
    /// Posts the version bump and cancellation to the UI thread, so callers on other threads can
    /// stop speech without touching UI state directly.
    /// </summary>
    private void CancelSpeechOnUiThread()
    {
        Dispatcher.UIThread.Post(() =>
        {
            speechVersion++;
            brain.CancelGeneration();
        });
    }
    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        MoveBubble();
    }
    private void UpdateInputShape(byte[] pixels, int width, int height, bool mirror)
    {
        // The scale maps frame pixels to window pixels. For example, a width of 200 at desktop
        // scaling 1.5 over a 300-pixel frame gives 1.0. IntPtr.Zero is passed when no platform
        // handle exists.
        CompanionNative.SetInputShape(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, pixels, width, height, Width * DesktopScaling / width, mirror);
    }
    private void OnVideoFailed(string error)
    {
        // Only the failure event is logged, not the error text. During the exit phase, playback
        // failure closes the window at once.
        DiagnosticLog.Write(DiagnosticEvent.VideoPlaybackFailed, null, "failed");
        if (phase == "Exit") CloseImmediately();
    }
    private void OnBubbleClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        typing = false;
        bubbleWindow.Hide();
    }
    /// <summary>
    /// Startup order: opening animation (plus the welcome when not puppeted), MCP, tray, then the
    /// main timer. The model installer runs only when no model-selection.json exists, no model is
    /// available and test mode is off.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (Puppet) Play(policy.Find("待机呼吸休闲"), "PuppetIdle");
        else { Play(policy.Find("女仆屈膝礼仪"), "Startup"); Welcome(); }
        InitializeMcp();
        InitializeTray();
        timer.Start();
        if (!File.Exists("model-selection.json") && !brain.ModelAvailable && !App.Args.Contains("--test-mode"))
            await InstallModel();
        if (Preferences.CheckUpdatesOnStartup && !App.Args.Contains("--test-mode"))
            CheckUpdates(false);
    }
    private void OnPetPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsRightButtonPressed)
        {
            // A right-click reports the window position and opens the context menu instead of
            // starting a drag.
            PublishInteraction("click", ("right", Position.X, Position.Y));
            OpenMenu();
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;
        // A double left-click that opens the MCP input is consumed. lastClickAt is reset, so the
        // click does not count towards another double-click.
        if (e.ClickCount == 2 && TryOpenMcpInput())
        {
            lastClickAt = 0;
            PublishInteraction("click", ("left", 2, Position.X, Position.Y));
            e.Handled = true;
            return;
        }
        // Starts a drag from the window and pointer positions. The pointer is captured so moves
        // outside the window still reach it.
        dragging = true; dragged = false; moveRule = null; windowOrigin = Position;
        dragOrigin = this.PointToScreen(point.Position);
        e.Pointer.Capture(this);
        e.Handled = true;
    }
}
