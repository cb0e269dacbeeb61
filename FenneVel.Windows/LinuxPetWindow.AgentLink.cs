using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using FenneVel.Agent;
using FenneVel.Control;
using FenneVel.Diagnostics;

namespace FenneVel.Windows;

/// <summary>
/// The pet's side of the agent: the coordinator that runs the harness, the MCP control server on
/// the window's pipe with the executor of its tools, wakeups and the agent's daily speech.
/// </summary>
internal sealed partial class LinuxPetWindow
{
    private Task? agentProbe, wakeDelivery;
    private string? plannedSession;
    private DateTime nextWakeCheck;

    private bool McpAvailable => mcpServer is not null;

    /// <summary>
    /// Creates the coordinator once and follows AgentEnabled: enabled starts the MCP server and
    /// connects the selected harness; disabled stops both (a coordinator that ran gives way to an
    /// idle one, so the page always has one).
    /// </summary>
    private void ConfigureAgent()
    {
        if (closed) return;
        agent ??= NewAgent();
        if (Preferences.AgentEnabled)
        {
            InitializeMcp();
            if (agentProbe is null || agentProbe.IsCompleted) agentProbe = agent.ProbeCurrentAsync();
            return;
        }
        StopMcp();
        mcpInput?.Close();
        if (agentProbe is null && !agent.ConsoleAvailable) return;
        agentProbe = null;
        agent.Dispose();
        agent = NewAgent();
    }

    // Made on the UI thread, so the coordinator asks its permission questions there.
    private AgentCoordinator NewAgent() => new(Path.Combine(Environment.CurrentDirectory, "agent"), agentPipe, Permission,
        token => Dispatcher.UIThread.InvokeAsync(() => AgentBrief(token)));

    /// <summary>The context of a daily-care turn: time, weather, and a screenshot of the foreground window.</summary>
    private async Task<AgentSpeechBrief?> AgentBrief(CancellationToken token)
    {
        List<string> context = [$"现在是{DateTime.Now.ToString("yyyy年M月d日 dddd HH:mm", CultureInfo.GetCultureInfo("zh-CN"))}。"];
        if (Preferences.PublicInfo && await brain.GetWeatherContext() is { Length: > 0 } weather) context.Add("天气：" + weather);
        AgentPromptImage? image = null;
        if (Preferences.ForegroundEnabled)
        {
            nint window = CompanionNative.ResolveForeground(CompanionNative.GetForegroundWindow(), lastForeground);
            CompanionCaptureResult<CompanionWindowImage> shot = await CompanionCaptureFallback.ReadAsync(
                () => LinuxCapture.CaptureAsync(window, 1600, false, token),
                () => LinuxCapture.CaptureAsync(0, 1600, true, token), token);
            if (shot.Value is { } captured)
            {
                image = AgentPromptImage.FromDataUrl(captured.DataUrl);
                if (shot.FullScreen) context.Add(CompanionCaptureFallback.ScreenIdentity);
            }
        }
        return new AgentSpeechBrief(string.Join("\n", context), image!);
    }

    /// <summary>Starts the control server on the window's pipe while the agent is enabled.</summary>
    private void InitializeMcp()
    {
        if (agent is null) ConfigureAgent();
        if (closed || !Preferences.AgentEnabled || mcpServer is not null) return;
        mcpServer = new ControlServer((name, arguments, token) =>
            Dispatcher.UIThread.InvokeAsync(() => ExecuteTool(name, arguments, token)), agentPipe);
    }

    private void StopMcp()
    {
        mcpServer?.Dispose();
        mcpServer = null;
        // Closing the pet also ends the harness.
        if (closed) agent?.Dispose();
    }

    /// <summary>Every tick: wakeups that are due go to the agent, or to the local model when AgentDailySpeech is off.</summary>
    private void TickAgent(DateTime now)
    {
        if (agent is null) return;
        agent.ModelAvailable = brain.ModelAvailable;
        // A conversation that starts in puppet mode without wakeups asks the agent for a plan once,
        // unless the agent page or SetPuppet already asked in it.
        if (agent.SessionId != plannedSession)
        {
            plannedSession = agent.SessionId;
            if (Puppet && plannedSession is not null && plannedSession != agent.PlannedSession
                && agent.Wakeups.List(agent.HarnessId, plannedSession).Length == 0)
                _ = agent.RefreshPuppetPlanAsync();
        }
        if (!Puppet || !agent.Connected || now < nextWakeCheck || wakeDelivery is { IsCompleted: false }) return;
        AgentWakeup[] due = agent.DueWakeups();
        if (due.Length == 0) return;
        // A delivery that failed is tried again after 30 s.
        nextWakeCheck = now.AddSeconds(30);
        wakeDelivery = AgentDailyActive ? agent.WakeAsync(CancellationToken.None) : SpeakWakeups(agent, due);
    }

    private async Task SpeakWakeups(AgentCoordinator current, AgentWakeup[] due)
    {
        try { await TriggerLocalSpeech(CancellationToken.None); }
        catch (InvalidOperationException error) { DiagnosticLog.Write(DiagnosticEvent.ModelSpeechBlocked, "wakeup", "blocked", exception: error); }
        foreach (AgentWakeup wakeup in due) current.Wakeups.Acknowledge(wakeup, DateTimeOffset.Now);
    }

    /// <summary>The care timer's turn goes to the agent when it writes the daily speech.</summary>
    private bool DispatchAgentDaily()
    {
        if (!AgentDailyActive) return false;
        nextSpeech = DateTime.UtcNow.Add(Preferences.NextSpeechDelay(random));
        _ = agent?.WakeAsync(CancellationToken.None);
        return true;
    }

    /// <summary>Puppet mode stops the pet's own speech and moves and asks the agent for a plan; leaving it restarts the pet's schedule.</summary>
    private void SetPuppet(bool on)
    {
        bool was = Puppet;
        Preferences.SetPuppet(on);
        if (Puppet == was) return;
        speechVersion++;
        brain.CancelGeneration();
        loading.IsVisible = false;
        if (Puppet)
        {
            moveRule = null!;
            _ = agent?.RefreshPuppetPlanAsync();
        }
        else
        {
            agent?.ClearPuppetPlan();
            nextEvent = NextEvent();
            nextSpeech = DateTime.UtcNow.Add(Preferences.NextSpeechDelay(random));
        }
    }

    /// <summary>Publishes to the interactions resource; clicks and drags also start an agent turn when the agent asked for them.</summary>
    private void PublishInteraction(string kind, object detail)
    {
        mcpServer?.Publish(kind, detail);
        if (Preferences.AgentEnabled && (kind == "click" && Preferences.AgentRespondToClick || kind == "drag_end" && Preferences.AgentRespondToDrag))
            agent?.SendInteraction(kind, detail);
    }

    private bool TryOpenMcpInput()
    {
        if (closed || !Preferences.AgentEnabled || !Preferences.McpChatEnabled) return false;
        OpenMcpInput();
        return mcpInput is not null;
    }

    /// <summary>Edits persona.md of the current harness's skill; saved text applies from the next turn.</summary>
    private async Task EditPersonalityAsync()
    {
        try
        {
            AgentSkillStore skills = agent!.Skills;
            skills.Install();
            TextBox editor = new() { Text = File.ReadAllText(skills.PersonaPath), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 320 };
            StackPanel content = new() { Spacing = 15 };
            content.Children.Add(Paragraph("保存后在下一轮消息中应用，可修改或清空。"));
            content.Children.Add(editor);
            Window window = Dialog("鱼鱼人设", content, 700, 560);
            WrapPanel actions = new();
            actions.Children.Add(ActionButton("保存", () => { AtomicText.Write(skills.PersonaPath, editor.Text ?? ""); window.Close(); }));
            actions.Children.Add(ActionButton("取消", window.Close));
            content.Children.Add(actions);
            await window.ShowDialog(settings ?? this);
        }
        catch (Exception error) { AgentError("无法编辑人设", error); }
    }

    private string DescribeAgentError(string? error)
    {
        string text = error?.Trim() ?? "";
        if (text.Length == 0) return "Agent 请求失败，请查看连接状态后重试。";
        if (text.Contains("尚未连接")) return "Agent 尚未连接：请确认已选择并安装 Harness，然后点击“重新连接”。";
        if (text.Contains("队列已满")) return "Agent 正忙，请等当前请求完成后再试。";
        if (text.Contains("登录") || text.Contains("未检测到") || text.Contains("已退出")) return text + "\n处理后点击“重新连接”。";
        return "Agent 出错：" + text;
    }

    /// <summary>Runs one MCP tool on the UI thread; refusals are thrown and become tool errors.</summary>
    private async Task<object> ExecuteTool(string name, JsonElement arguments, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        switch (name)
        {
            case "get_settings":
                return ControlTools.Text(new
                {
                    settings = SettingValues(),
                    state = new
                    {
                        modelAvailable = brain.ModelAvailable, modelBusy = brain.Busy || generating, modelStatus = brain.Status,
                        canRunOnCurrentPower = brain.CanRunOnCurrentPower, puppet = Puppet, agentDailySpeech = AgentDailyActive,
                        agentConnected = agent?.Connected == true, hidden, fullscreenHidden, dragging, phase, action = currentAction,
                        queuedActions = externalActions.Count, sayNextPending = nextExternalText is not null,
                        bubbleVisible = bubbleWindow.IsVisible, x = Position.X, y = Position.Y, version = VersionLabel
                    }
                });
            case "update_settings":
                await ApplyAgentSettingsAsync(arguments, token);
                return ControlTools.Text(new { applied = true, settings = SettingValues() });
            case "list_actions":
                return ControlTools.Text(policy.Rules.Select(rule => new { action = rule.Id, pool = rule.Pool, weight = rule.Weight, duration_seconds = rule.Duration }));
            case "capture_foreground":
            case "capture_screen":
                bool fullScreen = name == "capture_screen";
                int maximum = ControlTools.ImageLimit(arguments, fullScreen ? 4096 : 2560);
                nint window = fullScreen ? 0 : CompanionNative.ResolveForeground(CompanionNative.GetForegroundWindow(), lastForeground);
                CompanionWindowImage image = await LinuxCapture.CaptureAsync(window, maximum, fullScreen, token);
                return ControlTools.Image(image.DataUrl, new { width = image.Width, height = image.Height, fullScreen });
            case "play_action":
                CompanionAnimationRule queued = policy.Find(ControlTools.RequiredText(arguments, "action", 200));
                if (externalActions.Count >= 100) throw new InvalidOperationException("动作队列已满（最多100项）。");
                externalActions.Enqueue(queued.Id);
                return ControlTools.Text(new { queued = true, position = externalActions.Count });
            case "interrupt_action":
                CompanionAnimationRule rule = policy.Find(ControlTools.RequiredText(arguments, "action", 200));
                externalActions.Clear();
                moveRule = null!;
                Play(rule, "External");
                return ControlTools.Text(new { playing = rule.Id });
            case "say":
                SayExternal(ControlTools.RequiredText(arguments, "text"));
                return ControlTools.Text(new { displayed = !hidden && !fullscreenHidden });
            case "say_next":
                nextExternalText = ControlTools.RequiredText(arguments, "text");
                return ControlTools.Text(new { saved = true });
            case "request_local_speech":
                await TriggerLocalSpeech(token);
                return ControlTools.Text(new { finished = true });
            case "get_operation_guide":
                AgentSkillStore skills = Agent().Skills;
                skills.Install();
                return new { content = new[] { new { type = "text", text = skills.Guide() } } };
            case "get_wakeups":
                AgentCoordinator listed = Agent();
                return ControlTools.Text(new
                {
                    wakeups = listed.SessionId is { } session ? listed.Wakeups.List(listed.HarnessId, session) : [],
                    puppet = Puppet, agentDailySpeech = AgentDailyActive
                });
            case "schedule_wakeup":
                AgentCoordinator scheduling = Agent();
                if (!Puppet || !scheduling.Connected || scheduling.SessionId is not { } current)
                    throw new InvalidOperationException("预约需要 PuppetMode=true 且 Agent 已连接。");
                AgentWakeup wakeup = scheduling.Wakeups.Schedule(scheduling.HarnessId, current, ControlTools.RequiredText(arguments, "purpose", 1000),
                    Seconds(arguments, "delay_seconds") ?? throw new ArgumentException("delay_seconds 必须是整数。"), Seconds(arguments, "repeat_seconds"),
                    arguments.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : null!, DateTimeOffset.Now);
                return ControlTools.Text(new { scheduled = wakeup });
            case "cancel_wakeup":
                AgentCoordinator cancelling = Agent();
                string wakeupId = ControlTools.RequiredText(arguments, "id", 100);
                if (cancelling.SessionId is not { } owner || !cancelling.Wakeups.Cancel(cancelling.HarnessId, owner, wakeupId))
                    throw new ArgumentException("没有此预约：" + wakeupId);
                return ControlTools.Text(new { cancelled = wakeupId });
            default:
                throw new ArgumentException("未知工具。");
        }
        AgentCoordinator Agent() => agent ?? throw new InvalidOperationException("Agent 尚未连接。");
    }

    /// <summary>The settings as get_settings and update_settings report them; AgentEnabled is read-only.</summary>
    private Dictionary<string, object?> SettingValues()
    {
        Dictionary<string, object?> values = new() { ["AgentEnabled"] = Preferences.AgentEnabled };
        foreach (string name in ControlTools.SettingNames)
            values[name] = name == "StartupEnabled" ? StartupEnabled : typeof(CompanionPreferences).GetProperty(name)!.GetValue(Preferences);
        return values;
    }

    /// <summary>An optional integer argument; null when absent or null, an error when it is not an integer.</summary>
    private static int? Seconds(JsonElement arguments, string name)
    {
        if (!arguments.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int seconds) ? seconds : throw new ArgumentException(name + " 必须是整数。");
    }
}
