using System.Collections.Concurrent;
using System.Text.Json;
using FenneVel.Agent;
using FenneVel.Control;

namespace FenneVel.Tests;

/// <summary>
/// The coordinator as the pet joins it: the ACP stand-in harness (stubs/acp-harness, run as
/// "opencode"), the real bridge, and a real ControlServer on a test pipe with a recording executor.
/// </summary>
public sealed class AgentCoordinatorTests : IDisposable
{
    static AgentCoordinatorTests()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !Directory.Exists(Path.Combine(folder.FullName, "stubs", "acp-harness", "commands"))) folder = folder.Parent;
        var bin = Path.Combine(folder!.FullName, "stubs", "acp-harness", "commands");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data and workspace.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("fennevel-agent-").FullName;
    /// <summary>
    /// A unique pipe name keeps tests that run at the same time from joining each other's server.
    /// </summary>
    readonly string pipe = "fv-agent-" + Guid.NewGuid().ToString("N")[..12];
    readonly ControlServer server;
    readonly ConcurrentQueue<(string Tool, JsonElement Arguments)> calls = new();
    readonly ConcurrentQueue<AgentPermission> asked = new();
    readonly List<AgentCoordinator> agents = [];
    Func<AgentPermission, string?> answer = _ => "allow-once";

    public AgentCoordinatorTests()
    {
        // The recording executor accepts every tool call and reports it as displayed.
        server = new ControlServer((tool, arguments, _) =>
        {
            // Cloned so the arguments stay readable after the call returns.
            calls.Enqueue((tool, arguments.Clone()));
            return Task.FromResult(ControlTools.Text(new { displayed = true }));
        }, pipe);
    }

    public void Dispose()
    {
        foreach (var agent in agents) agent.Dispose();
        server.Dispose();
        Environment.SetEnvironmentVariable("ACP_STUB_MODE", null);
        Environment.SetEnvironmentVariable("ACP_STUB_AUTH", null);
        // A folder that is still in use is left behind rather than failing the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    string Root => Path.Combine(folder, "data", "agent");

    /// <summary>
    /// The harness is chosen in the adapter store before the coordinator reads it. With connect
    /// false, nothing is probed.
    /// </summary>
    async Task<AgentCoordinator> Agent(string harness = "opencode", bool connect = true, Func<CancellationToken, Task<AgentSpeechBrief?>>? brief = null)
    {
        Directory.CreateDirectory(Path.Combine(folder, "workspace"));
        await new AgentAdapterStore(Root).SelectAsync(harness);
        var agent = new AgentCoordinator(Root, pipe, (request, _) =>
        {
            asked.Enqueue(request);
            return Task.FromResult(answer(request));
        }, brief, defaultWorkspace: Path.Combine(folder, "workspace"));
        agents.Add(agent);
        if (connect) await agent.ProbeCurrentAsync();
        return agent;
    }

    /// <summary>
    /// Polls every 50 ms and gives up after about 20 s, naming what it waited for.
    /// </summary>
    static async Task Until(Func<bool> condition, string what)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 20000) throw new TimeoutException(what);
            await Task.Delay(50);
        }
    }

    async Task<string> Said(string what)
    {
        await Until(() => calls.Any(c => c.Tool == "say"), what);
        var said = calls.First(c => c.Tool == "say").Arguments.GetProperty("text").GetString()!;
        // Cleared so that the next Said waits for a new say.
        calls.Clear();
        return said;
    }

    [Fact]
    public async Task Connect_ReachesReadySession_AndUserMessageReachesSayThroughBridge()
    {
        var agent = await Agent();

        Assert.True(agent.Connected, agent.LastError);
        Assert.True(agent.ConsoleAvailable && agent.ConsoleReady && agent.ConsoleSupported && agent.ConsoleAuthenticated);
        Assert.Equal("opencode", agent.HarnessId);
        Assert.Equal("0.1.0", agent.Version);
        Assert.NotNull(agent.SessionId);
        Assert.EndsWith("opencode", agent.ExecutablePath);
        // The skill and persona were installed into the workspace the harness runs in.
        Assert.StartsWith(Path.Combine(folder, "workspace"), agent.Skills.SkillPath);
        Assert.Contains("say", agent.Skills.Guide());

        Assert.True(agent.SendUser("今天好累"));
        Assert.Contains("今天好累", await Said("say from the user's message"));
        await Until(() => !agent.Busy, "turn end");
        Assert.False(agent.LastRequestFailed, agent.LastError);
    }

    [Fact]
    public async Task ManualSpeech_RunsATestTurn_AndIsRefusedWhenNotConnected()
    {
        var idle = await Agent(connect: false);
        Assert.False(idle.ManualSpeech(false, ""));
        Assert.False(idle.SendUser("hi"));

        var agent = await Agent();
        Assert.True(agent.ManualSpeech(true, "合肥 晴 25°C"));
        Assert.True(agent.AwaitingSpeech);
        Assert.Contains("合肥 晴 25°C", await Said("weather turn"));
        await Until(() => !agent.AwaitingSpeech, "speech turn end");
        Assert.Equal("", agent.TestStatus);
    }

    [Fact]
    public async Task Connect_HarnessNotFound_IsReported()
    {
        // No command of the MiniMax harness (mcode) exists on this machine.
        var agent = await Agent("minimax");

        Assert.False(agent.Connected);
        Assert.False(agent.ConsoleAvailable);
        Assert.True(agent.LastRequestFailed);
        Assert.Contains("未检测到", agent.LastError);
    }

    [Fact]
    public async Task Connect_ProgramThatDoesNotSpeakAcp_IsReported()
    {
        Environment.SetEnvironmentVariable("ACP_STUB_MODE", "plain");
        var agent = await Agent();

        Assert.False(agent.Connected);
        Assert.True(agent.ConsoleAvailable);
        Assert.False(agent.ConsoleSupported);
        Assert.Contains("ACP", agent.LastError);
    }

    [Fact]
    public async Task Connect_AuthenticationRequired_AsksForSignIn_RefusalFails_ChoiceAuthenticates()
    {
        Environment.SetEnvironmentVariable("ACP_STUB_AUTH", "1");
        // A null answer is the same as dismissing the sign-in choice.
        answer = _ => null;
        var agent = await Agent();

        var request = Assert.Single(asked);
        Assert.Equal("authentication", request.Kind);
        Assert.Equal("stub-login", Assert.Single(request.Options).Id);
        Assert.False(agent.Connected);
        Assert.True(agent.ConsoleSupported);
        Assert.False(agent.ConsoleAuthenticated);
        Assert.Contains("认证已取消", agent.LastError);
        // The page's later probes do not ask again; 重新连接 does.
        await agent.ProbeCurrentAsync();
        // Still the single request from the first probe.
        Assert.Single(asked);

        answer = r => r.Kind == "authentication" ? "stub-login" : "allow-once";
        // Restarting asks again, and this time a method is chosen.
        await agent.RestartAsync();
        Assert.True(agent.Connected, agent.LastError);
        Assert.True(agent.ConsoleAuthenticated);
    }

    [Fact]
    public async Task Connect_TerminalSignIn_RunsTheLoginInATerminal_AndTheRestartedHarnessConnects()
    {
        // The method's args and env reach the stand-in through xterm on $DISPLAY; it signs in by
        // leaving its marker in the workspace, and the harness started again finds it.
        Environment.SetEnvironmentVariable("ACP_STUB_AUTH", "terminal");
        answer = r => r.Kind == "authentication" ? "stub-terminal" : "allow-once";
        var agent = await Agent();

        Assert.Equal("stub-terminal", Assert.Single(Assert.Single(asked).Options).Id);
        Assert.True(File.Exists(Path.Combine(folder, "workspace", ".acp-stub-login")));
        Assert.True(agent.Connected, agent.LastError);
        Assert.True(agent.ConsoleAuthenticated);
    }

    [Fact]
    public async Task PermissionRequest_ReachesCallback_AndItsAnswerGoesBack()
    {
        // The first answer refuses. A later test in this method switches to allow-always.
        answer = _ => "reject";
        var agent = await Agent();

        Assert.True(agent.SendUser("第一句"));
        await Until(() => !asked.IsEmpty, "permission request");
        await Until(() => !agent.Busy, "refused turn end");
        var request = Assert.Single(asked);
        Assert.Equal("调用 fennevel 的 say", request.Title);
        Assert.Contains("第一句", request.Detail);
        Assert.Equal(["allow-once", "allow-always", "reject"], request.Options.Select(o => o.Id));
        // Refused: the stand-in does not call say.
        Assert.Empty(calls);

        answer = _ => "allow-always";
        Assert.True(agent.SendUser("第二句"));
        Assert.Contains("第二句", await Said("allowed say"));
        await Until(() => !agent.Busy, "turn end");
        // "Always" went back to the harness: the next turn asks nothing.
        Assert.True(agent.SendUser("第三句"));
        Assert.Contains("第三句", await Said("say without asking"));
        // Only the first two turns asked.
        Assert.Equal(2, asked.Count);
    }

    [Fact]
    public async Task SessionOptions_AreRead_AndOneIsChanged_AndPersistedOnesReachTheNextSession()
    {
        var agent = await Agent();

        Assert.Equal(["model", "mode"], agent.SessionControls!.Options.Select(o => o.Key));
        Assert.Equal("stub-small", agent.CurrentModel);
        Assert.Equal("ask", agent.Permission.Level());
        var revision = agent.SessionControlsRevision;

        // false does not persist the change, so it lasts only for this session.
        await agent.SetSessionControlsAsync(new() { ["model"] = "stub-large" }, false);
        Assert.Equal("stub-large", agent.CurrentModel);
        Assert.NotEqual(revision, agent.SessionControlsRevision);
        // A value the harness does not offer is refused before anything is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => agent.SetSessionControlsAsync(new() { ["mode"] = "nonsense" }, false));

        // Not persisted: a new conversation starts from the harness's default.
        await agent.ResetAsync();
        Assert.Equal("stub-small", agent.CurrentModel);
        await agent.SetSessionControlsAsync(new() { ["mode"] = "auto" }, true);
        await agent.ResetAsync();
        Assert.Equal("auto", agent.SessionControls!.Options.Single(o => o.Key == "mode").Value);
    }

    [Fact]
    public async Task Cancel_NewConversation_AndReconnect()
    {
        var agent = await Agent();

        Assert.True(agent.SendUser("[wait] 慢慢想"));
        await Until(() => agent.Busy, "turn start");
        await agent.CancelCurrentAsync();
        await Until(() => !agent.Busy, "cancelled turn end");
        Assert.False(agent.LastRequestFailed, agent.LastError);
        // The cancelled turn called no tool.
        Assert.Empty(calls);

        var first = agent.SessionId;
        await agent.ResetAsync();
        Assert.True(agent.Connected);
        Assert.NotEqual(first, agent.SessionId);

        await agent.RestartAsync();
        Assert.True(agent.Connected, agent.LastError);
        Assert.True(agent.SendUser("重连之后"));
        Assert.Contains("重连之后", await Said("say after reconnect"));
    }

    [Fact]
    public async Task Wakeups_Scheduled_Listed_Cancelled_Due_Delivered_AndAcknowledged()
    {
        var agent = await Agent(brief: _ => Task.FromResult<AgentSpeechBrief?>(
            new("前台窗口：文本编辑器", AgentPromptImage.FromDataUrl("data:image/png;base64,iVBORw0KGgo="))));
        answer = _ => "allow-always";
        string harness = agent.HarnessId, session = agent.SessionId!;
        // A due time in the past makes the wakeup due at once.
        var past = DateTimeOffset.Now.AddMinutes(-1);

        agent.Wakeups.Schedule(harness, session, "提醒喝水", 30, null, "water", past);
        agent.Wakeups.Schedule(harness, session, "伸个懒腰", 30, 3600, "stretch", past);
        agent.Wakeups.Schedule(harness, session, "明天见", 86400, null, "later", DateTimeOffset.Now);
        Assert.Equal(["water", "stretch", "later"], agent.Wakeups.List(harness, session).Select(w => w.Id));
        Assert.True(agent.Wakeups.Cancel(harness, session, "later"));
        Assert.False(agent.Wakeups.Cancel(harness, session, "later"));
        // "later" was cancelled, and only the two past ones are due.
        Assert.Equal(["water", "stretch"], agent.DueWakeups().Select(w => w.Id));

        // The brief's window text and image are sent with the wakeup.
        await agent.WakeAsync(CancellationToken.None);
        var said = await Said("daily-care say");
        Assert.Contains("提醒喝水", said);
        Assert.Contains("前台窗口：文本编辑器", said);
        Assert.Contains("附图 image/png", said);

        // The one-shot wakeup is gone; the repeating one is due again an hour on.
        Assert.Empty(agent.DueWakeups());
        var next = Assert.Single(agent.Wakeups.List(harness, session));
        Assert.Equal("stretch", next.Id);
        // The bound is 59 minutes rather than 60 to allow for the time the test has run.
        Assert.True(next.Due > DateTimeOffset.Now.AddMinutes(59));
        Assert.Contains("伸个懒腰", agent.NextWake);

        // Clearing the plan also removes the repeating wakeup.
        agent.ClearPuppetPlan();
        Assert.Empty(agent.Wakeups.List(harness, session));
    }

    [Fact]
    public async Task Workspace_Switch_Create_AndClear_WithTheirRefusals()
    {
        var agent = await Agent();
        var first = agent.Workspaces.Current;

        // A missing folder throws, and the workspace and connection stay as they were.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => agent.SwitchWorkspaceAsync(Path.Combine(folder, "missing")));
        Assert.Equal(first, agent.Workspaces.Current);
        Assert.True(agent.Connected);

        var other = Directory.CreateDirectory(Path.Combine(folder, "other")).FullName;
        await agent.SwitchWorkspaceAsync(other);
        Assert.Equal(other, agent.Workspaces.Current);
        Assert.True(agent.Connected, agent.LastError);
        // The skill is installed again into the new workspace.
        Assert.True(File.Exists(agent.Skills.SkillPath));
        Assert.StartsWith(other, agent.Skills.SkillPath);

        await agent.CreateWorkspace(folder, "新工作区");
        Assert.Equal(Path.Combine(folder, "新工作区"), agent.Workspaces.Current);
        Assert.True(agent.Connected, agent.LastError);
        // A name that already exists is refused.
        await Assert.ThrowsAsync<IOException>(() => agent.CreateWorkspace(folder, "新工作区"));
        // A name with leading or trailing spaces is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => agent.CreateWorkspace(folder, " 前后空格 "));

        File.WriteAllText(Path.Combine(agent.Workspaces.Current, "notes.txt"), "x");
        var session = agent.SessionId;
        // Clearing deletes the files, starts a new session and installs the skill again.
        await agent.ClearWorkspaceAsync();
        Assert.False(File.Exists(Path.Combine(agent.Workspaces.Current, "notes.txt")));
        Assert.True(agent.Connected, agent.LastError);
        Assert.NotEqual(session, agent.SessionId);
        Assert.True(File.Exists(agent.Skills.SkillPath));

        // A folder holding the pet's agent data is refused, and nothing in it is deleted.
        var data = Path.Combine(folder, "data");
        // Switching to it raises nothing. The clear that follows is what throws.
        await agent.SwitchWorkspaceAsync(data);
        await Assert.ThrowsAsync<IOException>(agent.ClearWorkspaceAsync);
        Assert.True(Directory.Exists(Root));
        Assert.True(agent.Connected);
    }
}
