/*
 * Builds the Linux companion window's agent settings, which cover harness selection, workspace,
 * session options, and a permission prompt for agent requests. Also builds a diagnostic log
 * console and a local model installer dialog. Each settings change first cancels the current agent
 * request, resets the session when the agent is enabled, applies the preference, re-renders the
 * settings body and saves. Status panels poll on DispatcherTimers (500 ms for agent status, 250 ms
 * for the log) and hand refresh or stop callbacks back to their builders. The installer keeps one
 * active transfer in local flags and clears the shared installer fields when its dialog closes.
 */
using System.Diagnostics;
using FenneVel.Windows;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FenneVel.Control;
using FenneVel.Agent;
using FenneVel.Deployment;
namespace FenneVel.Windows;
internal sealed partial class LinuxPetWindow : Window
{
  private bool updateChecking;
  private Window? modelDialog;
  /// <summary>
  /// Owned by the running installer so that CloseModelInstaller can cancel its downloads. Cleared
  /// again when InstallModel finishes.
  /// </summary>
  private CancellationTokenSource? modelWindowCancellation;
  private ControlServer? mcpServer;
  private AgentCoordinator? agent;
  private readonly string agentPipe;
  private Window? mcpInput;
  internal readonly CompanionPreferences Preferences;
  private readonly CompanionAnimationPolicy policy;
  private readonly CompanionBrain brain;
  private readonly Random random;
  private readonly Image sprite;
  private readonly LinuxVideoPlayer player;
  private readonly Avalonia.Threading.DispatcherTimer timer;
  private readonly Window bubbleWindow;
  private readonly TextBlock bubbleText;
  private readonly LinuxBubble bubbleFrame;
  private readonly LinuxLoadingRing loading;
  private readonly Stopwatch typingClock;
  private readonly Queue<string> externalActions;
  private readonly Mutex mutex;
  private string currentAction;
  private string phase;
  private string fullText;
  private string? nextExternalText;
  private DateTime nextSpeech, nextEvent, nextWarmup, bubbleUntil;
  private nint lastForeground;
  private bool closed, exitReady, hidden, fullscreenHidden, dragging, dragged, generating, streamed, externalSpeech, typing, modelReply, greetingNoticeActive;
  /// <summary>
  /// Incremented here whenever speech-related preferences change or a model install starts.
  /// </summary>
  private long speechVersion;
  private int[]? textBoundaries;
  private PixelPoint dragOrigin, windowOrigin, moveOrigin, lastClickPoint;
  private long lastClickAt;
  private double moveStart, moveEnd;
  private CompanionAnimationRule moveRule;
  private bool moveMirrored;
  private Window? settings;
  /// <summary>
  /// Set while InstallModel's dialog is open, so a second call focuses that dialog instead of
  /// opening another.
  /// </summary>
  private bool modelInstalling;
  private bool agentWeatherPending;
  private bool consentOpen;
  private Window? consentWindow;
  private Action? refreshLinuxSettings;
  private Action? disposeLogConsole;
  /// <summary>
  /// Until this time, a test or error message on the agent status line is left alone. The poll only
  /// replaces it with a fresh probe summary once the time has passed.
  /// </summary>
  private DateTime nextTestStatus;
  private TrayIcon? tray;

  /// <summary>
  /// Adds the agent section to a settings body. Everything below the enable checkbox sits in a
  /// panel that is visible only while the agent preference is on. The code dereferences agent with
  /// !, so this assumes an agent coordinator already exists.
  /// </summary>
  private void BuildAgentSettings(StackPanel body)
  {
    CheckBox enabled = new() { Content = "连接本机兼容的 CLI Harness", IsChecked = Preferences.AgentEnabled };
    body.Children.Add(enabled);
    body.Children.Add(Paragraph("通过已安装的 Agent 与鱼鱼对话，并控制鱼鱼的行为。"));
    StackPanel extra = new() { IsVisible = Preferences.AgentEnabled, Spacing = 8 };
    body.Children.Add(extra);
    extra.Children.Add(new TextBlock { Text = "选择 Harness" });
    ComboBox select = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    AgentAdapterStore adapters = new(Path.Combine(Environment.CurrentDirectory, "agent"));
    // Suppresses the SelectionChanged handler while Refresh reassigns ItemsSource and
    // SelectedValue. Without it, the programmatic reselection would start a harness switch.
    bool refreshing = false;
    void Refresh()
    {
      refreshing = true;
      select.ItemsSource = adapters.Adapters;
      select.DisplayMemberBinding = new Avalonia.Data.Binding(nameof(AgentAdapterDescriptor.Name));
      select.SelectedValue = adapters.Current;
      refreshing = false;
    }
    Refresh();
    extra.Children.Add(select);
    WrapPanel probeActions = new();
    probeActions.Children.Add(ActionButton("重新检测", Refresh));
    probeActions.Children.Add(ActionButton("安装与登录说明", ShowAgentSetup));
    extra.Children.Add(probeActions);
    TextBlock state = Paragraph("");
    extra.Children.Add(state);
    WrapPanel actions = new();
    actions.Children.Add(ActionButton("重新连接", () =>
    {
      _ = agent!.RestartAsync();
    }));
    actions.Children.Add(ActionButton("开始新对话", () => _ = agent!.ResetAsync()));
    actions.Children.Add(ActionButton("取消当前请求", () =>
    {
      _ = agent!.CancelCurrentAsync();
    }));
    extra.Children.Add(actions);
    // The workspace callback re-reads the current folder. The configuration callback is invoked on
    // every status tick and re-renders the session options when they change.
    Action refreshWorkspace = BuildAgentWorkspaceSettings(extra);
    Action? refreshConfiguration = BuildAgentConfigurationSettings(extra);
    CheckBox daily = new()
    {
      Content = "把日常关心的吐字交给 Agent",
      IsChecked = Preferences.AgentDailySpeech
    };
    extra.Children.Add(daily);
    extra.Children.Add(Paragraph("日常关心触发后，由 Agent 编写鱼鱼要说的话。"));
    CheckBox puppet = new()
    {
      Content = "把日常关心的触发和日常的动作切换逻辑交给 Agent",
      IsChecked = Preferences.PuppetMode
    };
    extra.Children.Add(puppet);
    extra.Children.Add(Paragraph("由 Agent 决定何时关心主人、如何切换动作；没有安排时，鱼鱼保持待机。上一个开关决定由 Agent 还是本地模型编写日常吐字。"));
    TextBlock wake = Paragraph("");
    extra.Children.Add(wake);
    extra.Children.Add(ActionButton("编辑人设", () => _ = EditPersonalityAsync()));
    TextBlock details = Paragraph("");
    extra.Children.Add(new Expander { Header = "连接详情", Content = details });
    select.SelectionChanged += async (_, _) =>
    {
      if (refreshing || select.SelectedItem is not AgentAdapterDescriptor harness) return;
      // Picking the harness that is already current does nothing, so no request is cancelled
      // needlessly.
      if (harness.Id == adapters.Current?.Id) return;
      try
      {
        // Any in-flight request is cancelled before the adapter changes. The status line is then
        // reset to an all-false probe until the new probe reports back.
        await agent!.CancelCurrentAsync();
        await adapters.SelectAsync(harness.Id);
        Refresh();
        state.Text = new FenneVel.Control.AgentProbeFormatter().Format(new FenneVel.Control.AgentProbe(false, false, false, false, false, null));
        await Probe();
      }
      catch (Exception error)
      {
        AgentError("无法切换 Harness", error);
        // After a failed switch, Refresh puts the combo box back on the store's current adapter.
        Refresh();
      }
    };
    daily.Click += async (_, _) =>
    {
      bool isChecked = daily.IsChecked == true;
      // Puppet mode depends on agent daily speech; checking puppet also checks daily. So
      // unchecking daily unchecks puppet, which keeps the pair consistent.
      if (puppet.IsChecked == true && !isChecked) puppet.IsChecked = false;
      await Preference(
        () => Preferences.SetAgentDaily(isChecked),
        () => { speechVersion++; if (isChecked) typing = false; TickAndAreaUpdate(); },
        () => isChecked ? agent!.RefreshPuppetPlanAsync() : agent!.WakeAsync(default));
    };
    puppet.Click += async (_, _) =>
    {
      bool isChecked = puppet.IsChecked == true;
      // Declining the behaviour-control warning reverts the checkbox and leaves the preference
      // untouched.
      if (isChecked && !await Confirm(FenneVel.Control.ControlTools.BehaviorControlTitle, FenneVel.Control.ControlTools.PuppetWarning, "了解并开启")) { puppet.IsChecked = false; return; }
      if (isChecked) daily.IsChecked = true;
      await Preference(
        () => Preferences.SetPuppet(isChecked),
        TickAndAreaUpdate,
        () => isChecked ? agent!.RefreshPuppetPlanAsync() : Task.CompletedTask,
        () => { if (!isChecked) { agent!.ClearPuppetPlan(); nextEvent = NextEvent(); } });
    };
    enabled.Click += async (_, _) =>
    {
      if (enabled.IsChecked == true && !await Confirm("连接本机 Agent", FenneVel.Control.ControlTools.PrivacyWarning, "了解并开启")) { enabled.IsChecked = false; return; }
      await Preference(() =>
      {
        Preferences.SetAgentEnabled(enabled.IsChecked == true);
        // Turning the agent off also turns puppet mode off, because puppet mode has no meaning
        // without an agent.
        if (!Preferences.AgentEnabled && Preferences.PuppetMode) Preferences.SetPuppet(false);
      }, async () =>
      {
        TickAndAreaUpdate();
        extra.IsVisible = Preferences.AgentEnabled;
        if (Preferences.AgentEnabled) {
          agent!.ClearPuppetPlan();
          Refresh();
          await Probe();
          await agent.RefreshModelSessionControlsAsync();
          refreshWorkspace();
          refreshConfiguration?.Invoke();
        } else {
          agent!.ClearPuppetPlan();
          state.Text = new FenneVel.Control.AgentProbeFormatter().Format(
            new FenneVel.Control.AgentProbe(false, false, false, false, false, "已断开"));
        }
      });
      speechVersion++;
      try { Preferences.Save(); } catch (Exception error) { AgentError("无法保存偏好", error); }
    };
    // Polls agent state every 500 ms and stops when the panel leaves the visual tree, so a closed
    // settings window does not keep ticking.
    DispatcherTimer clock = new() { Interval = TimeSpan.FromMilliseconds(500) };
    clock.Tick += (_, _) =>
    {
      bool active = Preferences.AgentEnabled;
      if (extra.IsVisible != active) extra.IsVisible = active;
      if (!active) return;
      // In puppet mode the status texts describe the local model session rather than the console
      // harness.
      bool model = active && Preferences.PuppetMode;
      refreshConfiguration?.Invoke();
      if (wake.Text != agent!.StartupStatus)
        wake.Text = agent.StartupStatus;
      string connection = model ? GenericHarnessOptions.ModelState(agent, "正在向负责聊天的会话发送请求…")
        : agent.LastRequestFailed ? DescribeAgentError(agent.LastError) : agent.WorkspaceStatus;
      // Messages carrying the request-failed prefix have the prefix stripped and the remainder
      // rewritten by DescribeAgentError.
      if (connection.StartsWith("Agent 请求失败："))
        connection = DescribeAgentError(connection["Agent 请求失败：".Length..]);
      if (details.Text != connection)
        details.Text = connection;
      string message = model ? GenericHarnessOptions.ModelState(agent, state.Text) : agent.TestStatus;
      if (!model && message.StartsWith("Agent 请求失败："))
        message = DescribeAgentError(message["Agent 请求失败：".Length..]);
      // A non-empty test message is shown and pins the status line for 20 seconds. Once messages
      // stop, the probe summary replaces it after the hold expires, or at once if the line still
      // reads as a test in progress.
      if (message.Length != 0)
      {
        if (state.Text != message) state.Text = message;
        nextTestStatus = DateTime.Now.AddSeconds(20);
      }
      else if (DateTime.Now >= nextTestStatus || state.Text?.StartsWith("正在测试") == true)
      {
        // In model mode, all four readiness flags collapse to ModelAvailable. The fifth flag only
        // applies to console mode. A download hint and a DetailKey of ready, installed or needing
        // action are chosen from the model state.
        string status = new FenneVel.Control.AgentProbeFormatter().Format(new FenneVel.Control.AgentProbe(
          model ? agent.ModelAvailable : agent.ConsoleAvailable,
          model ? agent.ModelAvailable : agent.ConsoleReady,
          model ? agent.ModelAvailable : agent.ConsoleSupported,
          model ? agent.ModelAvailable : agent.ConsoleAuthenticated,
          !model && agent.ConsoleAvailable,
          model && !agent.ModelAvailable ? "点击下载模型" : null,
          DetailKey: model ? (agent.ModelAvailable ? "LocalModelReady"
            : new ModelStore().IsInstalled ? "LocalModelInstalled" : "LocalModelAction") : null));
        if (state.Text != status) state.Text = status;
      }
    };
    extra.DetachedFromVisualTree += (_, _) => clock.Stop();
    _ = Probe();
    clock.Start();
    // Local functions follow, and they share the controls captured above.
    return;

    void ShowAgentSetup()
    {
      StackPanel panel = new() { Spacing = 15 };
      panel.Children.Add(Paragraph($"""
请在终端安装并验证已经选定的 Agent／Harness。
选择器只改变本应用与当前登录 Harness 的连接方式，不会替你登录。

登录完成后回到本应用点击“重新检测”；鱼鱼把工作目录设为 {agent?.Workspaces.Current}。
"""));
      Window dialog = Dialog("安装与登录说明", panel, 630, 430);
      panel.Children.Add(ActionButton("关闭", dialog.Close));
      FenneVel.Diagnostics.FenneVelDiagnostics.Event("agent-instructions-opened", "linux-settings");
      dialog.Show(settings ?? this);
    }
    async Task Probe()
    {
      if (!Preferences.AgentEnabled) return;
      // Moving nextTestStatus into the past lets the next tick replace the status line with the
      // probe result straight away, unless the agent is busy.
      if (!agent!.Busy) nextTestStatus = DateTime.Now.AddSeconds(-1);
      await agent.ProbeCurrentAsync();
    }
    // Runs steps in a fixed order: cancel, reset if enabled, prepare, change, update, re-render,
    // save, and then after (only while enabled). If the agent ended up disabled with PuppetMode
    // differing from the daily box, the body is re-rendered again. Example: disabling the agent
    // with puppet on sets PuppetMode false while daily stays checked, so the second render runs.
    async Task Preference(Action change, Action update, Func<Task>? after = null, Action? prepare = null)
    {
      await agent!.CancelCurrentAsync();
      if (Preferences.AgentEnabled) await agent.ResetAsync();
      prepare?.Invoke();
      change();
      update();
      SettingsBody(settings!);
      try { Preferences.Save(); }
      catch (Exception error) { AgentError("无法保存偏好", error); }
      if (Preferences.AgentEnabled && after is not null) await after();
      else if (!Preferences.AgentEnabled && Preferences.PuppetMode != daily.IsChecked)
        SettingsBody(settings!);
    }
  }

  /// <summary>
  /// Shows the permission prompt on the UI thread. A numeric proposal on a writable option is first
  /// edited in a number prompt, and cancelling that prompt returns null. The result is the edited
  /// number or an allow-once/allow-always token. Refusal, closing the dialog or token cancellation
  /// all return null.
  /// </summary>
  private async Task<string?> RequestAgentPermission(AgentPermission request, CancellationToken token)
  {
    return await Dispatcher.UIThread.InvokeAsync(async () =>
    {
      string? newValue = request.ProposedValue?.ToString();
      if (request.ProposedValue is int proposed && !request.ReadOnly)
      {
        newValue = await RuntimeOptionWindow.AskNumberAsync(settings ?? this, "调整指标", new[]
        {
          $"当前值：{request.CurrentValue ?? "未知"}",
          "Harness 建议调整到：",
          string.IsNullOrEmpty(request.Reason) ? "请确认温度、TopP、MaxTokens 等指标最终值。" : request.Reason
        }, proposed);
        if (newValue is null) return null;
      }
      // Continuations run asynchronously, so the awaiting code does not run inline inside a button
      // or Closing handler.
      TaskCompletionSource<string?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
      Window? dialog = null;
      // Cancellation also closes the dialog, on the UI thread.
      using CancellationTokenRegistration cancel = token.Register(() => { completion.TrySetResult(null); Dispatcher.UIThread.Post(Close); });
      StackPanel panel = new() { Spacing = 15 };
      panel.Children.Add(Paragraph(GenericHarnessOptions.PermissionText(request, newValue)));
      dialog = Dialog("请求权限", panel, 620, 480);
      WrapPanel actions = new();
      // The result is set before Close, whose Closing handler would otherwise refuse first.
      actions.Children.Add(ActionButton("允许一次", () =>
      {
        completion.TrySetResult(request.ProposedValue is int ? newValue : "allowed_once");
        Close();
      }));
      actions.Children.Add(ActionButton("对本次聊天一直允许", () =>
      {
        completion.TrySetResult(request.ProposedValue is int ? newValue : "allowed_always");
        Close();
      }));
      // Refusing closes first. The Closing handler sets null, and the later TrySetResult is
      // ignored.
      actions.Children.Add(ActionButton("拒绝", () => { Close(); completion.TrySetResult(null); }));
      panel.Children.Add(actions);
      dialog.Closing += (_, _) => completion.TrySetResult(null);
      // The field is cleared before closing, so a cancellation post and a button press racing each
      // other close the window only once.
      void Close()
      {
        if (dialog is null) return;
        Window local = dialog;
        dialog = null;
        local.Close();
      }
      dialog.Show(settings ?? this);
      return await completion.Task;
    });
  }

  /// <summary>
  /// The error dialog is owned by the settings window when that is visible, and is shown unowned
  /// otherwise.
  /// </summary>
  private void AgentError(string title, Exception error)
  {
    StackPanel panel = new() { Spacing = 15 };
    panel.Children.Add(Paragraph(error.Message));
    Window errorDialog = Dialog(title, panel, 630, 460); panel.Children.Add(ActionButton("关闭", errorDialog.Close));
    if (settings is { IsVisible: true }) errorDialog.Show(settings);
    else errorDialog.Show();
  }

  /// <summary>
  /// Returns the local path of the single chosen folder. It returns null when the picker is
  /// dismissed or the folder has no local path.
  /// </summary>
  private static async Task<string?> SelectAgentFolder(
    Window owner, string title, string initial)
  {
    var start = await owner.StorageProvider.TryGetFolderFromPathAsync(initial);
    return (await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = title,
      AllowMultiple = false,
      SuggestedStartLocation = start
    })).FirstOrDefault()?.TryGetLocalPath();
  }

  /// <summary>
  /// Adds the workspace controls and returns a callback that re-reads the current folder into the
  /// path label. The shared operating flag keeps the create, open and clear actions from
  /// overlapping.
  /// </summary>
  private Action BuildAgentWorkspaceSettings(StackPanel panel)
  {
    panel.Children.Add(Paragraph("工作区"));
    TextBlock path = Paragraph(agent?.Workspaces.Current ?? "");
    panel.Children.Add(path);
    panel.Children.Add(Paragraph("文件由各 Harness 共享；新建对话和项目仍使用当前目录。切换工作区会结束当前请求。"));
    WrapPanel buttons = new();
    panel.Children.Add(buttons);
    bool operating = false;
    buttons.Children.Add(ActionButton("新建工作区", async () =>
    {
      if (operating) return;
      operating = true;
      try
      {
        var folders = await settings!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
          Title = "新建空工作区",
          SuggestedStartLocation = await settings.StorageProvider.TryGetFolderFromPathAsync(Environment.CurrentDirectory)
        });
        if (folders.FirstOrDefault()?.TryGetLocalPath() is not { } folder) return;
        // A new workspace must be an empty folder. A folder with any file or subfolder is refused
        // with an error dialog.
        if (Directory.GetFileSystemEntries(folder).Length != 0) { AgentError("无法新建工作区", new InvalidOperationException("新建工作区必须是空文件夹。")); return; }
        // The pause handle from BeginSwitchPause is disposed only after the switch completes or
        // throws.
        using (agent!.BeginSwitchPause())
          await agent.SwitchWorkspaceAsync(folder);
        path.Text = agent.Workspaces.Current;
      }
      catch (Exception error) { AgentError("无法新建工作区", error); }
      finally { operating = false; }
    }));
    buttons.Children.Add(ActionButton("打开工作区", async () =>
    {
      if (operating) return;
      operating = true;
      try
      {
        var folders = await settings!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
          Title = "打开鱼鱼工作区",
          SuggestedStartLocation = await settings.StorageProvider.TryGetFolderFromPathAsync(Environment.CurrentDirectory)
        });
        if (folders.FirstOrDefault()?.TryGetLocalPath() is not { } picked) return;
        using (agent!.BeginSwitchPause())
          await agent.SwitchWorkspaceAsync(picked);
        path.Text = agent.Workspaces.Current;
      }
      catch (Exception error) { AgentError("无法打开工作区", error); }
      finally { operating = false; }
    }));
    buttons.Children.Add(ActionButton("查看文件夹", () =>
    {
      // EnsureWorkspace runs before the folder is opened with xdg-open, so the path is checked
      // before the viewer is asked to open it.
      try { agent!.EnsureWorkspace(); OpenUrl(agent.Workspaces.Current); }
      catch (Exception error) { AgentError("无法打开文件夹", error); }
    }));
    buttons.Children.Add(ActionButton("清空工作区", async () =>
    {
      if (operating) return;
      StackPanel content = new() { Spacing = 15 };
      content.Children.Add(Paragraph("这会删除当前工作区内的所有文件与文件夹。请确认此操作不可撤销。"));
      Window warning = Dialog("清空工作区", content, 640, 420);
      WrapPanel choices = new();
      choices.Children.Add(ActionButton("确认清空", () => warning.Close(true)));
      choices.Children.Add(ActionButton("取消", () => warning.Close(false)));
      content.Children.Add(choices);
      // Only the confirm button closes with true. Cancelling or closing the window leaves the
      // workspace untouched.
      if (await warning.ShowDialog<bool?>(settings!) != true) return;
      operating = true;
      try
      {
        await agent!.ClearWorkspaceAsync();
        path.Text = agent.Workspaces.Current;
      }
      catch (Exception error) { AgentError("无法清空工作区", error); }
      finally { operating = false; }
    }));
    return () => path.Text = agent!.Workspaces.Current;
  }

  /// <summary>
  /// Returns a refresh callback that renders the harness's session options only while the agent is
  /// enabled and puppet mode is off. It re-renders only when SessionControlsRevision differs from
  /// the last render, and never while an edit is open.
  /// </summary>
  private Action? BuildAgentConfigurationSettings(StackPanel panel)
  {
    panel.Children.Add(Paragraph("模型与权限"));
    StackPanel rows = new() { Spacing = 8 };
    panel.Children.Add(rows);
    panel.Children.Add(Paragraph("选项及作用范围由当前 Harness 提供；权限／工作模式决定它如何执行任务与请求确认。"));
    Action? refresh = null;
    BuildPanel? rendered = null;
    long revision = -1;
    bool applying = false;
    refresh = () =>
    {
      // The && binds tighter than ||. The callback bails out when applying, disabled or in puppet
      // mode, or when the revision is unchanged and something is already rendered.
      if (applying || !Preferences.AgentEnabled || Preferences.PuppetMode || agent!.SessionControlsRevision == revision && rendered is not null) return;
      if (rendered is not null && GenericHarnessOptions.HasOpenEdit(rendered, rows.Children)) return;
      revision = agent.SessionControlsRevision;
      rendered = GenericHarnessOptions.Render(agent.SessionControls, rows.Children, async changes =>
      {
        string title = changes.ContainsKey("permissionMode") ? "权限" : changes.ContainsKey("agentMode") ? "工作模式" : "选项设置";
        // The permission level comes from permissionMode, falling back to agentMode. When neither
        // key is in the change set, the change is applied without confirmation.
        if (!changes.TryGetValue("permissionMode", out string? permissionLevel))
          changes.TryGetValue("agentMode", out permissionLevel);
        bool persist = true;
        if (permissionLevel is not null)
        {
          StackPanel confirmContent = new()
          {
            Children = { Paragraph($"是否允许{GenericHarnessOptions.PermissionIntroduction(
              permissionLevel).TrimEnd('。')}，并同步给蓝色大肥鱼？") }
          };
          Window confirmation = Dialog(title, confirmContent, 540, 340);
          BuildPanel? persistent = PermissionControl(title);
          bool persistenceActions = GenericHarnessOptions.HasPersistenceAction(persistent);
          if (persistent is not null) confirmContent.Children.Add(persistent.Panel);
          WrapPanel confirmActions = new();
          confirmActions.Children.Add(ActionButton("允许", () =>
          {
            // When the intro panel offers persistence choices, those choices decide persist;
            // otherwise persist stays true.
            persist = persistenceActions ? GenericHarnessOptions.PersistenceSelection(persistent!) : true;
            confirmation.Close(true);
          }));
          confirmActions.Children.Add(ActionButton("取消修改", () => confirmation.Close(false)));
          confirmContent.Children.Add(confirmActions);
          // Cancelling, or closing the confirmation without choosing, discards the whole change
          // set.
          if (await confirmation.ShowDialog<bool?>(settings!) != true) return;
        }
        await agent!.SetSessionControlsAsync(changes, persist);
      });
      return;
      // Finds the first option keyed permissionMode or agentMode and renders its introduction with
      // two persistence choices. It returns null when the harness exposes neither option.
      BuildPanel? PermissionControl(string title)
      {
        SessionOption? level = agent.SessionControls?.Options.FirstOrDefault(option =>
          option.Key is "permissionMode" or "agentMode");
        return level is null ? null : GenericHarnessOptions.RenderIntroduction(title, [
          GenericHarnessOptions.PermissionIntroduction(level.Value), level],
          ["永久个性（写入鱼鱼提供给当前 Harness 的配置片段）", "持久化本次会话（写入当前 Harness）"]);
      }
    };
    return refresh;
  }

  /// <summary>
  /// Adds the log viewer and returns the timer's Stop method, which is what halts the 250 ms
  /// polling.
  /// </summary>
  private Action BuildLogConsole(StackPanel panel)
  {
    panel.Children.Add(Paragraph($"本次运行的排障日志，保留最近{FenneVel.Diagnostics.DiagnosticLog.Capacity}条。记录操作、状态、耗时和错误码；不包含截图、OCR、聊天或提示词正文，目录已匿名化。"));
    CheckBox follow = new() { Content = "自动滚动", IsChecked = true, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    StackPanel actions = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
    actions.Children.Add(ActionButton("保存为 TXT…", async () =>
    {
      try
      {
        var provider = settings?.StorageProvider ?? StorageProvider;
        var destination = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
          Title = "选择日志保存文件夹",
          AllowMultiple = false
        })).FirstOrDefault()?.TryGetLocalPath();
        if (destination is null) return;
        // A cancelled export is dropped silently. Other failures show an error dialog, separate
        // from picker failures.
        try { FenneVel.Windows.FenneVelLogConsole.ReplaceExport(destination, FenneVel.Diagnostics.DiagnosticLog.ExportText()); }
        catch (OperationCanceledException) { return; }
        catch (Exception error) { AgentError("无法保存日志", error); }
      }
      catch (Exception error) { AgentError("无法打开保存窗口", error); }
    }));
    actions.Children.Add(follow);
    panel.Children.Add(actions);
    TextBlock count = Paragraph("");
    panel.Children.Add(count);
    TextBox console = new()
    {
      Name = "LogConsoleText",
      IsReadOnly = true,
      AcceptsReturn = true,
      TextWrapping = TextWrapping.NoWrap,
      FontFamily = new("DejaVu Sans Mono, Noto Sans CJK SC"),
      FontSize = 12,
      Height = 400
    };
    ScrollViewer.SetVerticalScrollBarVisibility(console, ScrollBarVisibility.Auto);
    ScrollViewer.SetHorizontalScrollBarVisibility(console, ScrollBarVisibility.Auto);
    panel.Children.Add(console);
    long renderedRevision = -1;
    void Refresh()
    {
      // The text is rebuilt only when the log's Revision has moved since the last render, so idle
      // ticks cost one comparison.
      if (renderedRevision == FenneVel.Diagnostics.DiagnosticLog.Revision) return;
      renderedRevision = FenneVel.Diagnostics.DiagnosticLog.Revision;
      count.Text = $"{FenneVel.Diagnostics.DiagnosticLog.Snapshot().Length} 条诊断记录";
      console.Text = FenneVel.Diagnostics.DiagnosticLog.ExportText();
      // With auto-scroll on, the caret is moved to the end of the text, which scrolls the box to
      // the newest entry.
      if (follow.IsChecked == true) console.CaretIndex = console.Text?.Length ?? 0;
    }
    Avalonia.Threading.DispatcherTimer clock = new()
    { Interval = TimeSpan.FromMilliseconds(250) };
    clock.Tick += (_, _) => Refresh();
    Refresh();
    clock.Start();
    return clock.Stop;
  }

  private void CloseModelInstaller()
  {
    // Cancels the installer's token before closing its dialog.
    modelWindowCancellation?.Cancel();
    modelDialog?.Close();
  }

  private static void OpenUrl(string url)
  {
    // Runs xdg-open directly rather than through a shell. The argument list passes the path or URL
    // as a single argument, and the process handle is released without waiting.
    ProcessStartInfo start = new() { FileName = "/usr/bin/xdg-open", UseShellExecute = false };
    start.ArgumentList.Add(url);
    Process.Start(start)?.Dispose();
  }

  /// <summary>
  /// Runs the model installer and awaits until its dialog has closed. The companion's brain is
  /// stopped and speechVersion bumped while it runs. A second call while open only activates the
  /// existing dialog.
  /// </summary>
  private async Task InstallModel()
  {
    if (closed || phase == "Exit") return;
    if (modelInstalling)
    {
      modelDialog?.Activate();
      return;
    }
    modelInstalling = true;
    brain.Stop();
    speechVersion++;
    StackPanel panel = new() { Spacing = 10 };
    panel.Children.Add(new TextBlock { Text = "安装本地模型", FontSize = 24 });
    panel.Children.Add(Paragraph("选择下载来源，或导入已下载的 GGUF 模型。两个源的模型有所不同，但是均适合本应用。"));
    Window dialog = Dialog("蓝色大肥鱼 · 安装模型", panel, 680, 550);
    TextBlock status = Paragraph("模型目录：" + Path.Combine(Environment.CurrentDirectory, "models"));
    panel.Children.Add(status);
    ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 8 };
    panel.Children.Add(progress);
    WrapPanel choices = new();
    panel.Children.Add(choices);
    WrapPanel retry = new() { IsVisible = false };
    panel.Children.Add(retry);
    using CancellationTokenSource cancel = new();
    modelWindowCancellation = cancel; modelDialog = dialog;
    StackTransfers.Transfer? transfer = null;
    bool busy = false, closeRequested = false, dialogClosed = false, abandonRequested = false, confirming = false;
    // Preselects the source whose .partial file was written most recently, so resume and retry
    // continue the newest partial download. With no partial files, Hugging Face is used.
    ModelSource selected = ModelStore.Sources
      .Where(source => File.Exists(Path.Combine(Environment.CurrentDirectory, "models", source.FileName) + ".partial"))
      .OrderByDescending(source => File.GetLastWriteTimeUtc(Path.Combine(Environment.CurrentDirectory, "models", source.FileName) + ".partial"))
      .FirstOrDefault() ?? ModelStore.HuggingFace;
    WrapPanel prompt = new();
    panel.Children.Add(prompt);
    // The placeholder handlers do nothing. The real behaviour is attached to Click further down,
    // once the transfer helpers exist.
    Button abandon = ActionButton("放弃并转为手动安装", () =>
    { });
    Button resume = ActionButton("继续下载", () =>
    { });
    prompt.Children.Add(abandon);
    prompt.Children.Add(resume);
    void Fail(string kind, Exception error)
    {
      if (dialogClosed) return;
      busy = false;
      status.Text = kind + "：" + error.Message;
      retry.IsVisible = true;
    }
    // Gates abandoning and resuming. The time limits are 45 s from start under NoByteGrace,
    // otherwise 20 s since the last progress, or 10 minutes overall. The condition is also met
    // when there is no transfer or when Left is false.
    bool Slow(StackTransfers.Transfer? current) =>
      current is null || !current.Left || (current.NoByteGrace? DateTime.Now - current.Started >= TimeSpan.FromSeconds(45)
      : DateTime.Now - current.LastProgress >= TimeSpan.FromSeconds(20)) || DateTime.Now - current.Started >= TimeSpan.FromMinutes(10);
    // The abandon and resume buttons show only while a transfer exists and no model is installed.
    // Resume is enabled only when Slow holds.
    void Phase()
    {
      bool downloading = transfer is not null && !new ModelStore().IsInstalled;
      abandon.IsVisible = resume.IsVisible = downloading;
      resume.IsEnabled = downloading && Slow(transfer);
    }
    void Start(ModelSource source)
    {
      StackTransfers.Transfer? begin = transfer;
      // A download already running from the same URL is re-attached to a new progress loop instead
      // of being restarted.
      if (begin?.Phase == StackTransfers.TransferPhase.Download && begin.SourceUrl == source.Url) { Phase(); _ = RunAsync(begin); return; }
      // A running transfer from a different source is abandoned before a new one starts.
      if (transfer is not null && !transfer.Left) transfer.Abandon();
      transfer = null;
      if (new ModelStore().IsInstalled) { dialog.Close(); return; }
      try
      {
        Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "models"));
        status.Text = "正在连接 " + source.Label;
        transfer = StackTransfers.DownloadAsync(source, Environment.CurrentDirectory, cancel.Token);
        Phase();
        _ = RunAsync(transfer);
      }
      catch (Exception error) { Fail(source == ModelStore.ModelScope ? "ModelScope 下载失败" : "Hugging Face 下载失败", error); }
    }
    // The busy flag blocks a second source click. Only Fail clears it, which lets the retry row
    // start again.
    void Choose(ModelSource source)
    {
      if (busy) return;
      busy = true;
      selected = source;
      choices.IsVisible = false;
      Start(source);
    }
    // Records a "none" model selection and closes the dialog. Setting abandonRequested first lets
    // the Closing handler pass without asking.
    void NoModel()
    {
      abandonRequested = true;
      transfer?.Abandon();
      transfer = null;
      ModelStore.Save(Environment.CurrentDirectory, new ModelStore.Selection("none", null, null));
      dialog.Close();
    }
    abandon.Click += (_, _) =>
    {
      if (!Slow(transfer)) return;
      abandonRequested = true;
      transfer?.Abandon();
      transfer = null;
      StackTransfers.EndTransfer();
      Phase();
      ManualInstall();
    };
    resume.Click += (_, _) => Start(selected);
    // Asks for confirmation only while a transfer exists and no close, abandon or confirmation is
    // already under way. e.Cancel is set before the await, so this close is held while the nested
    // dialog is open.
    dialog.Closing += async (_, e) =>
    {
      if (closeRequested || confirming || abandonRequested || transfer is null) return;
      e.Cancel = true;
      confirming = true;
      StackPanel confirmContent = new() { Spacing = 15 };
      confirmContent.Children.Add(Paragraph("鱼鱼需要模型和朗读资源后才能离线使用。关闭会终止后台模型下载。要继续关闭吗？"));
      Window confirmation = Dialog("安装进度", confirmContent, 520, 300);
      WrapPanel confirmActions = new();
      confirmActions.Children.Add(ActionButton("继续下载", () => confirmation.Close(false)));
      confirmActions.Children.Add(ActionButton("终止下载", () => confirmation.Close(true)));
      confirmContent.Children.Add(confirmActions);
      bool stop = await confirmation.ShowDialog<bool?>(dialog) == true;
      confirming = false;
      if (!stop) return;
      transfer?.Abandon();
      transfer = null;
      StackTransfers.EndTransfer();
      // After the user agrees, closeRequested lets the repeated Close pass the guard above.
      // Cancelling the token stops the download.
      closeRequested = true;
      cancel.Cancel();
      dialog.Close();
    };
    TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Completing finished releases InstallModel's final await, whichever path closed the dialog.
    dialog.Closed += (_, _) =>
    {
      dialogClosed = true;
      finished.TrySetResult();
    };
    foreach (ModelSource source in ModelStore.Sources)
      choices.Children.Add(ActionButton(source.Label, () => Choose(source)));
    choices.Children.Add(ActionButton("手动安装", () => { choices.IsVisible = false; ManualInstall(); }));
    choices.Children.Add(ActionButton("无模型启动", NoModel));
    retry.Children.Add(ActionButton("重试", () => { retry.IsVisible = false; Start(selected); }));
    retry.Children.Add(ActionButton("手动安装模型", () => { retry.IsVisible = false; ManualInstall(); }));
    retry.Children.Add(ActionButton("无模型启动", NoModel));
    async Task RunAsync(StackTransfers.Transfer current)
    {
      // Shows the transfer's progress until it ends; a transfer that was replaced or abandoned
      // meanwhile leaves the dialog to its successor.
      while (!current.Left && !dialogClosed)
      {
        // Updates at most every 250 ms, or sooner when the transfer completes. Example: 52428800
        // received bytes of 104857600 show as 50.0 / 100.0 MB.
        progress.Value = current.Percent;
        status.Text = current.Phase == StackTransfers.TransferPhase.Verify ? "正在校验模型文件…"
          : current.Total > 0 ? $"正在从 {current.Source.Label} 下载：{current.Received / 1048576.0:0.0} / {current.Total / 1048576.0:0.0} MB（{current.Percent:0}%）"
          : "正在连接 " + current.Source.Label;
        Phase();
        await Task.WhenAny(current.Completion, Task.Delay(250));
      }
      try { await current.Completion; }
      catch (Exception error)
      {
        // A failure is shown only if this transfer is still current, was not abandoned and was not
        // cancelled. Stale or deliberately stopped transfers end quietly.
        if (transfer == current && !abandonRequested && error is not OperationCanceledException)
          Fail(current.Source == ModelStore.ModelScope ? "ModelScope 下载失败" : "Hugging Face 下载失败", error);
        return;
      }
      if (dialogClosed) return;
      progress.Value = 100;
      // Persists the source id, file name and hash of the finished download, then lets the brain
      // re-check model availability before the dialog closes.
      ModelStore.Save(Environment.CurrentDirectory, new ModelStore.Selection(current.Source.Id, current.Source.FileName, current.Sha256));
      brain.RefreshModelAvailability();
      transfer = null;
      dialog.Close();
    }
    void ManualInstall()
    {
      // The installer gives way to the manual import, which starts with fresh import state.
      abandonRequested = true;
      dialog.Close();
      this.dialogClosed = this.closeRequested = false;
      if (this.cancel.IsCancellationRequested) this.cancel = new();
      Download(new DeploymentRequired
      {
        Message = "请在下面的页面下载 GGUF 模型，再选择下载好的模型文件；模型会复制到：" + Path.Combine(Environment.CurrentDirectory, "models"),
        ModelSources = ModelStore.Sources
      });
    }
    // Sets the initial button visibility before the dialog is shown.
    Phase();
    // The finally block clears the shared installer state. Unless the window is closing, it sets
    // nextWarmup to MinValue, which makes a warmup due straight away.
    try { dialog.Show(settings ?? this); await finished.Task; return; }
    finally { modelWindowCancellation = null; modelDialog = null; modelInstalling = false; if (!closed && phase != "Exit") nextWarmup = DateTime.MinValue; }
  }
}
