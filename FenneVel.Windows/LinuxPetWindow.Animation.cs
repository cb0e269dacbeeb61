using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenneVel.Agent;
using FenneVel.Control;
using FenneVel.Diagnostics;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow : Window
{
    internal LinuxPetWindow()
    {
        // The GUID suffix gives each window its own pipe name, so two pipes never share a name
        // even when the base name is fixed.
        agentPipe = ControlTools.PipeName + "." + Guid.NewGuid().ToString("N");
        Preferences = CompanionPreferences.Read();
        policy = CompanionAnimationPolicy.Load(Path.Combine(AppContext.BaseDirectory, "assets/fish"));
        random = new Random(); sprite = new() { Stretch = Stretch.Fill };
        // 40 ms gives 25 ticks per second.
        timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
        bubbleText = new() { TextWrapping = TextWrapping.Wrap }; loading = new() { IsVisible = false };
        typingClock = new Stopwatch(); externalActions = new Queue<string>();
        currentAction = ""; phase = "Startup";
        fullText = "";
        // Events stay off (MaxValue) until the startup animation finishes, which sets the first
        // real deadline.
        nextSpeech = DateTime.UtcNow.AddSeconds(45); nextEvent = DateTime.MaxValue; bubbleUntil = DateTime.MaxValue;
        textBoundaries = Array.Empty<int>();
        // One instance per user name. A second instance exits here, before any diagnostics are
        // configured or logged.
        mutex = new Mutex(true, "FenneVel.Linux." + Environment.UserName, out bool firstInstance);
        if (!firstInstance) Environment.Exit(0);
        DiagnosticLog.ConfigureDirectories(AppContext.BaseDirectory, Environment.CurrentDirectory);
        DiagnosticLog.Write(DiagnosticEvent.ApplicationStart, "Linux", workingDirectory: Environment.CurrentDirectory);
        DiagnosticLog.ObserveSettings(Preferences);
        brain = new CompanionBrain
        {
            UseGpu = Preferences.GpuEnabled,
            StopOnBattery = Preferences.StopModelOnBattery,
            WeatherRegionCode = Preferences.WeatherRegionCode
        };
        Title = "蓝色大肥鱼"; WindowDecorations = WindowDecorations.None; ShowInTaskbar = false; ShowActivated = false;
        Topmost = true; CanResize = false; Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Grid overlay = new(); overlay.Children.Add(sprite); overlay.Children.Add(loading); Content = overlay;
        loading.HorizontalAlignment = HorizontalAlignment.Left; loading.VerticalAlignment = VerticalAlignment.Top;
        player = new LinuxVideoPlayer(sprite);
        player.FramePresented += MoveWithAnimation;
        PositionChanged += (_, _) => MoveBubble();
        player.PixelsPresented += (pixels, width, height, mirror) =>
            CompanionNative.SetInputShape(TryGetPlatformHandle()?.Handle ?? 0, pixels, width, height, Width * DesktopScaling / width, mirror);
        player.Failed += error =>
        {
            DiagnosticLog.Write(DiagnosticEvent.AnimationFailed, status: "failed");
            if (phase == "Exit") CloseImmediately();
        };
        bubbleText.FontFamily = new FontFamily("avares://FenneVel.Linux/Assets#LemiXiaoNaiPaoTi"); bubbleText.Foreground = TextBrush;
        var close = new Button { Content = "×", Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        close.Click += (_, _) => { typing = false; bubbleWindow.Hide(); };
        Grid bubbleContent = new(); bubbleContent.Children.Add(bubbleText); bubbleContent.Children.Add(close);
        bubbleText.Margin = new Thickness(0, 0, 24, 0);
        bubbleFrame = new LinuxBubble { Child = bubbleContent, Padding = new Thickness(16, 16, 16, 30) };
        bubbleWindow = new Window
        {
            Title = "蓝色大肥鱼 · 对话", WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, CanResize = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Content = bubbleFrame
        };
        Rescale();
        // Without a saved position the window starts flush with the bottom-right corner of the
        // working area, then Clamp pulls it back into range.
        PixelRect area = Screens.Primary?.WorkingArea ?? new PixelRect(0, 0, 1280, 720);
        Position = new PixelPoint((int)(Preferences.Left ?? (area.Right - Width * DesktopScaling)),
            (int)(Preferences.Top ?? (area.Bottom - Height * DesktopScaling)));
        Clamp();
        Opened += async (_, _) =>
        {
            if (Puppet)
                Play(policy.Find("待机呼吸休闲"), "PuppetIdle");
            else
            {
                Play(policy.Find("女仆屈膝礼仪"), "Startup");
                Welcome();
            }
            InitializeMcp();
            InitializeTray();
            timer.Start();
            if (!File.Exists("model-selection.json") && !brain.ModelAvailable && !App.Args.Contains("--test-mode"))
                await InstallModel();
            if (Preferences.CheckUpdatesOnStartup && !App.Args.Contains("--test-mode")) CheckUpdates(false);
        };
        PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsRightButtonPressed) { PublishInteraction("click", new { button = "right", x = Position.X, y = Position.Y }); OpenMenu(); e.Handled = true; return; }
            if (!point.Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2 && TryOpenMcpInput())
            {
                // Reset so the release handler's own double-click check can't fire a second time
                // for the same gesture.
                lastClickAt = 0;
                PublishInteraction("click", new { button = "left", clicks = 2, x = Position.X, y = Position.Y });
                e.Handled = true;
                return;
            }
            dragging = true; dragged = false; moveRule = null; windowOrigin = Position; dragOrigin = this.PointToScreen(point.Position); e.Pointer.Capture(this); e.Handled = true;
        };
        PointerMoved += (s, e) =>
        {
            if (!dragging) return;
            PixelPoint current = this.PointToScreen(e.GetPosition(this));
            int dx = current.X - dragOrigin.X, dy = current.Y - dragOrigin.Y;
            // The drag threshold is 4 DIPs of Manhattan distance, converted to device pixels.
            // Anything shorter is treated as a click on release.
            if (!dragged && Math.Abs(dx) + Math.Abs(dy) > 4 * DesktopScaling)
            {
                dragged = true;
                PublishInteraction("drag_start", new { x = Position.X, y = Position.Y });
                if (!Puppet) Play(policy.Find("被鼠标拖拽悬空反馈"), "Drag");
            }
            Position = new PixelPoint(windowOrigin.X + dx, windowOrigin.Y + dy); MoveBubble();
        };
        PointerReleased += (_, e) =>
        {
            // Clamp runs before Save so the stored position is always one that Clamp accepts.
            if (!dragging) return; dragging = false; e.Pointer.Capture(null); Clamp(); Save();
            if (dragged)
            {
                lastClickAt = 0;
                PublishInteraction("drag_end", new { x = Position.X, y = Position.Y, cancelled = false });
                // Finished ignores the Drag phase, so something must be started here or the drag
                // animation would stay.
                if (!Puppet && !PlayQueued()) Idle();
            }
            else
            {
                PublishInteraction("click", new { button = "left", x = Position.X, y = Position.Y });
                PixelPoint clickPoint = this.PointToScreen(e.GetPosition(this));
                long now = Environment.TickCount64;
                // A manual double-click needs two releases within 500 ms and within 8 pixels
                // (Manhattan) of each other. A lastClickAt of 0 means no first click is pending.
                bool doubleClick = lastClickAt != 0 && now - lastClickAt <= 500 &&
                    Math.Abs(clickPoint.X - lastClickPoint.X) + Math.Abs(clickPoint.Y - lastClickPoint.Y) <= 8;
                lastClickAt = now; lastClickPoint = clickPoint;
                if (doubleClick && TryOpenMcpInput()) lastClickAt = 0;
                else if (!Puppet) Play(policy.Choose("Click", Context(), random), "Click");
            }
            e.Handled = true;
        };
        // A lost capture ends the drag as cancelled. Unlike a normal release, the position is
        // neither clamped nor saved here.
        PointerCaptureLost += (_, _) => { if (dragging) { dragging = false; if (dragged) PublishInteraction("drag_end", new { x = Position.X, y = Position.Y, cancelled = true }); if (!Puppet) Idle(); } };
        Closing += (_, e) =>
        {
            Save(); CloseModelInstaller();
            if (exitReady || closed || Puppet) return;
            // The first close request is cancelled so the farewell animation can play. Finished
            // closes the window when the Exit phase ends.
            e.Cancel = true;
            if (phase == "Exit") return;
            // Bumping speechVersion makes Partial drop any streamed text still queued for the UI
            // thread.
            speechVersion++; brain.Stop(); moveRule = null;
            // The window is shown and unpaused, otherwise the farewell would play unseen or never
            // finish.
            settings?.Close(); hidden = fullscreenHidden = false; Show(); player.Paused = false;
            Play(policy.Find("女仆屈膝礼仪"), "Exit");
            ShowText("主人再见~鱼鱼喜欢主人哦", false, true);
        };
        Closed += (_, _) =>
        {
            DiagnosticLog.Write(DiagnosticEvent.ApplicationExit, "Linux");
            closed = true; timer.Stop(); StopMcp(); brain.Dispose(); player.Dispose(); bubbleWindow.Close(); settings?.Close(); Save(); mutex.Dispose();
            (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        };
        timer.Tick += async (_, _) => await Tick();
    }
    private CompanionAnimationContext Context() =>
        new(DateTime.Now, false, false, false, Preferences.BreakfastHour, Preferences.LunchHour, Preferences.DinnerHour);
    private void Rescale()
    {
        // The window keeps a 640:360 aspect. For example, SpriteSize 360 gives a 640×360 window,
        // and other layout offsets use the same 360 reference.
        Width = SpriteSize * 640 / 360; Height = SpriteSize;
        sprite.Width = Width; sprite.Height = Height;
        loading.Margin = new Thickness(SpriteSize * 412 / 360, SpriteSize * 50 / 360, 0, 0);
        MoveBubble();
    }
    private PixelPoint Clamp(PixelPoint? requested = null)
    {
        Avalonia.Platform.Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        PixelRect a = screen?.WorkingArea ?? new PixelRect(0, 0, 1280, 720);
        double s = DesktopScaling;
        // Only the region 208..428 across and 58..336 down, in 640×360 units, must stay inside the
        // working area. The rest of the window may hang off screen. With SpriteSize 360, scaling 1
        // and an area 0..1920 wide, X ranges from -208 to 1492.
        double minX = SpriteSize * 208 / 360 * s, minY = SpriteSize * 58 / 360 * s;
        double maxX = SpriteSize * 428 / 360 * s, maxY = SpriteSize * 336 / 360 * s;
        PixelPoint requestedPoint = requested ?? Position;
        // Math.Max keeps the upper bound at or above the lower one on screens smaller than that
        // region, because Math.Clamp throws when min > max.
        PixelPoint point = new((int)Math.Clamp(requestedPoint.X, a.X - minX, Math.Max(a.X - minX, a.Right - maxX)),
            (int)Math.Clamp(requestedPoint.Y, a.Y - minY, Math.Max(a.Y - minY, a.Bottom - maxY)));
        Position = point; MoveBubble(); return point;
    }
    private void Save()
    {
        if (closed) return;
        Preferences.Left = Position.X; Preferences.Top = Position.Y;
        Preferences.Save();
        DiagnosticLog.ObserveSettings(Preferences);
    }
    private void Play(CompanionAnimationRule rule, string nextPhase, bool mirror = false)
    {
        if (closed) return;
        // Any animation other than Startup ends the welcome greeting bubble and starts the wait
        // for the first random event.
        if (phase == "Startup" && nextPhase != "Startup") { EndWelcome(); nextEvent = DateTime.UtcNow.AddSeconds(Preferences.AnimationIntervalSeconds); }
        DiagnosticLog.Write(DiagnosticEvent.AnimationStart, nextPhase, animation: rule.Id);
        currentAction = rule.Id; phase = nextPhase;
        player.Play(Path.Combine(AppContext.BaseDirectory, "assets/fish", rule.File), mirror, Finished,
            nextPhase == "Drag" ? 1.5 : 0, nextPhase == "Drag" ? 6 : null, rule.Pool == "Greeting" ? 1.5 : 1);
    }
    private void Idle() => Play(Puppet ? policy.Find("待机呼吸休闲") : policy.Choose("Idle", Context(), random),
        Puppet ? "PuppetIdle" : "Idle");
    private bool PlayQueued()
    {
        if (externalActions.Count == 0) return false;
        moveRule = null;
        Play(policy.Find(externalActions.Dequeue()), "External");
        return true;
    }
    private void Finished()
    {
        DiagnosticLog.Write(DiagnosticEvent.AnimationFinish, phase, animation: currentAction);
        if (closed) return;
        if (phase == "Exit") { CloseImmediately(); return; }
        // Queued external actions take precedence over everything except exit, and wait while
        // dragging or hidden.
        if (!dragging && !hidden && !fullscreenHidden && PlayQueued()) return;
        if (Puppet) { Idle(); return; }
        // While dragging, the drag animation is left alone. The release handler picks the next
        // one.
        if (phase == "Drag") return;
        if (phase == "Outbound" && moveRule is not null)
        {
            // Each leg snaps to its exact endpoint, because the interpolated position truncates to
            // whole pixels.
            Position = new PixelPoint((int)moveEnd, Position.Y);
            Play(policy.Choose("Idle", Context(), random), "BetweenMoves");
            return;
        }
        else if (phase == "BetweenMoves" && moveRule is not null)
        {
            moveStart = Position.X; moveEnd = moveOrigin.X;
            // The return plays the same move rule with the mirroring flipped, back to the saved
            // origin X.
            Play(moveRule, "Return", !moveMirrored);
            return;
        }
        else if (phase == "Return") { Position = new PixelPoint(moveOrigin.X, Position.Y); moveRule = null; }
        if (phase == "Startup")
        {
            EndWelcome();
            nextEvent = DateTime.UtcNow.AddSeconds(Preferences.AnimationIntervalSeconds);
        }
        // nextEvent is not advanced here, so an overdue event runs at the first unblocked finish.
        if (dragging || hidden || fullscreenHidden || settings is not null) { Idle(); return; }
        DateTime now = DateTime.Now;
        // Teeth-brushing runs once per date during hour 23. The date is saved first so a restart
        // the same night does not repeat it.
        if (now.Hour == 23 && Preferences.LastBrushDate != now.ToString("yyyy-MM-dd"))
        {
            Preferences.LastBrushDate = now.ToString("yyyy-MM-dd"); Save();
            Play(policy.Find("晨间刷牙"), "Daily");
        }
        else if (DateTime.UtcNow >= nextEvent)
        {
            nextEvent = DateTime.UtcNow.AddSeconds(Preferences.AnimationIntervalSeconds);
            Event(policy.Choose("Event", Context(), random));
        }
        else Idle();
    }
    private void Event(CompanionAnimationRule rule)
    {
        if (rule.MoveKind is null) { Play(rule, "Event"); return; }
        moveRule = rule; moveOrigin = Position; moveStart = Position.X;
        // Position is moved only to find where Clamp lets the fish go, then restored before
        // playing. A leftward move is tried first, and if it gives under 15 DIPs of travel, a
        // rightward one is used instead.
        Position = new PixelPoint(Position.X - (int)(70 * Preferences.Scale * DesktopScaling), Position.Y);
        Clamp(); moveEnd = Position.X;
        if (Math.Abs(moveEnd - moveStart) < 15 * DesktopScaling)
        {
            Position = new PixelPoint((int)(moveStart + 70 * Preferences.Scale * DesktopScaling), Position.Y);
            Clamp(); moveEnd = Position.X;
        }
        // Moving right plays the animation mirrored.
        Position = moveOrigin; moveMirrored = moveEnd > moveStart;
        Play(rule, "Outbound", moveMirrored);
    }
    private void MoveWithAnimation(double seconds)
    {
        if (moveRule is null || phase is not ("Outbound" or "Return")) return;
        double start = moveRule.MoveKind == "Run" ? 1.75 : 2, end = moveRule.MoveKind == "Run" ? 4.8 : 2;
        // Movement happens only in the middle of a 10 s timeline: for Run from 1.75 s to 5.2 s,
        // otherwise from 2 s to 8 s. For example, Run at 3.475 s gives progress 0.5.
        double progress = Math.Clamp((seconds - start) / (10 - start - end), 0, 1);
        Position = new PixelPoint((int)(moveStart + (moveEnd - moveStart) * progress), Position.Y);
        MoveBubble();
    }
    private void Welcome()
    {
        int hour = DateTime.Now.Hour;
        string part = hour is >= 5 and < 11 ? "早上" : hour is >= 11 and < 14 ? "中午" : hour is >= 14 and < 18 ? "下午" : "晚上";
        ShowText($"主人{part}好，鱼鱼给主人请安啦~", false, true);
        greetingNoticeActive = true;
    }

    private void EndWelcome()
    {
        if (greetingNoticeActive) bubbleWindow.Hide();
        greetingNoticeActive = false;
    }

    private void ShowText(string text, bool external = false, bool immediate = false, bool fromModel = false)
    {
        greetingNoticeActive = false;
        DiagnosticLog.Write(DiagnosticEvent.BubbleShow, external ? "agent" : fromModel ? "local" : "notice", characters: text.Length);
        fullText = text;
        // Typing advances by text elements, so combining sequences are never split. Text with 0 or
        // 1 elements is shown at once.
        textBoundaries = StringInfo.ParseCombiningCharacters(text);
        externalSpeech = external;
        modelReply = fromModel;
        typing = !immediate && textBoundaries.Length > 1;
        typingClock.Restart();
        bubbleUntil = DateTime.MaxValue;
        bubbleText.Text = typing
            ? text[..textBoundaries[1]]
            : text;
        MoveBubble();
        if (!hidden && !fullscreenHidden) ShowBubble();
        // The dwell timer starts only for finished text outside Startup and Exit, so the greeting
        // and farewell stay until replaced or hidden.
        if (!typing && phase is not ("Startup" or "Exit")) ResetDwell();
    }

    private void Partial(string text, long expectedVersion, bool agentTriggered = false)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Callbacks may arrive after newer speech, a close or a hide. A speechVersion mismatch
            // discards them.
            if (expectedVersion != speechVersion ||
                Puppet && !agentTriggered || closed ||
                hidden || fullscreenHidden || !Preferences.ModelEnabled ||
                !brain.CanRunOnCurrentPower)
                return;
            greetingNoticeActive = false;
            streamed = true;
            fullText = text;
            typing = false;
            externalSpeech = false;
            modelReply = true;
            bubbleText.Text = text;
            bubbleUntil = DateTime.MaxValue;
            MoveBubble();
            ShowBubble();
        });
    }

    private void ShowBubble()
    {
        if (bubbleWindow.IsVisible) return;
        bubbleWindow.Show(this);
        // Each value is changed and restored so the final setting is applied again to the
        // now-shown window rather than skipped as unchanged.
        bubbleWindow.Topmost = false;
        bubbleWindow.Topmost = true;
        bubbleWindow.ShowInTaskbar = true;
        bubbleWindow.ShowInTaskbar = false;
    }
    private void ResetDwell()
    {
        int seconds = CompanionPreferences.BubbleDurations[Preferences.BubbleDurationIndex];
        // A duration of 0 keeps the bubble until it is replaced or closed.
        bubbleUntil = seconds == 0
            ? DateTime.MaxValue
            : DateTime.UtcNow.AddSeconds(seconds);
    }
    private void MoveBubble()
    {
        // MoveBubble can run from position changes before the bubble controls exist.
        if (bubbleFrame is null || bubbleWindow is null) return;
        double fontScale = Preferences.BubbleScale;
        bubbleText.FontSize = 17 * fontScale;
        bubbleText.Margin = new Thickness(0, 0, 24 * fontScale, 0);
        bubbleText.MaxWidth = 270 * fontScale;
        bubbleFrame.Padding = new Thickness(16 * fontScale, 16 * fontScale, 16 * fontScale, 30 * fontScale);
        string displayed = bubbleText.Text ?? "";
        // Measuring with the full text sizes the bubble for its final content, so it does not grow
        // while typing. The partial text is then put back.
        bubbleText.Text = fullText;
        // A text change does not invalidate the parents of a bubble not yet shown; without this the
        // first bubble keeps the size measured for the empty text.
        bubbleFrame.Child?.InvalidateMeasure(); bubbleFrame.InvalidateMeasure();
        bubbleFrame.Measure(new Size(320 * fontScale, double.PositiveInfinity));
        Size size = bubbleFrame.DesiredSize;
        bubbleText.Text = displayed;
        Avalonia.Platform.Screen screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        PixelRect work = screen?.WorkingArea ?? new PixelRect(0, 0, 1280, 720);
        // The bubble is capped at the working area minus 16 DIPs, matching the 8-pixel edge
        // margins used below.
        bubbleWindow.Width = Math.Min(size.Width, work.Width / DesktopScaling - 16);
        bubbleWindow.Height = Math.Min(size.Height, work.Height / DesktopScaling - 16);
        int bubbleWidth = (int)(bubbleWindow.Width * DesktopScaling);
        int bubbleHeight = (int)(bubbleWindow.Height * DesktopScaling);
        int x = Position.X + (int)(Width * DesktopScaling / 2) - bubbleWidth / 2;
        int y = Position.Y + (int)(SpriteSize * 58 / 360 * DesktopScaling) - bubbleHeight - 10;
        // The bubble sits centred 10 pixels above the region top. If that crosses the top of the
        // screen, it goes 10 pixels below the region bottom instead.
        if (y < work.Y) y = Position.Y + (int)(SpriteSize * 336 / 360 * DesktopScaling) + 10;
        bubbleWindow.Position = new PixelPoint(
            Math.Clamp(x, work.X + 8, Math.Max(work.X + 8, work.Right - bubbleWidth - 8)),
            Math.Clamp(y, work.Y + 8, Math.Max(work.Y + 8, work.Bottom - bubbleHeight - 8)));
    }
}
