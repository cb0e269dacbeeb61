/*
 * Keeps a catalog of agent command-line harnesses, finds their executables on the search path, and
 * builds start information that launches them with redirected UTF-8 standard streams. A
 * HarnessDefinition resolves itself by passing each of its command names to
 * HarnessCatalog.FindExecutable. AgentProcess.StartInfo turns the resolved path and the arguments
 * into a ProcessStartInfo, and on Windows it rewrites script wrappers so they run through
 * PowerShell, Node or the command interpreter. On Windows, ProcessOwnership binds a started
 * process to a job object so that closing the job ends the process; it reads process.Handle, so
 * the process must already be running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenneVel.Diagnostics;

namespace FenneVel.Agent;

public sealed record HarnessDefinition(string Id, string Name, string[] Commands, string[] Arguments, string Website, string SkillDirectory = ".agents/skills", string? AdapterPackage = null, string? AdapterCommand = null)
{
    /// <summary>
    /// Command names are tried in array order and the first one that resolves wins, so for entries
    /// with two names the first name takes priority; null means none was found.
    /// </summary>
    public string? FindExecutable() => Commands.Select(c => HarnessCatalog.FindExecutable(c)).FirstOrDefault(p => p is not null);
}

public static class HarnessCatalog
{
    /// <summary>
    /// Each Id is the key used by Get and, through it, by session file names. An empty argument
    /// array means the executable is launched with no extra arguments.
    /// </summary>
    public static IReadOnlyList<HarnessDefinition> All { get; } =
    [
        new("claude", "Claude Code", ["claude"], [],
            "https://code.claude.com/docs/en/overview", ".claude/skills",
            "@agentclientprotocol/claude-agent-acp@0.99.0", "claude-agent-acp"),
        new("codex", "Codex CLI", ["codex"], [],
            "https://developers.openai.com/codex/cli", ".agents/skills",
            "@agentclientprotocol/codex-acp@2.5.0", "codex-acp"),
        new("gemini", "Gemini CLI", ["gemini"], ["--acp", "--allowed-tools", "mcp_fennevel_*"], "https://geminicli.com", ".gemini/skills"),
        new("dsh", "DeepSeek Harness", ["dsh"], ["--profile", "acp"], "https://github.com/deepseek-ai/deepseek-harness"),
        new("kimi", "Kimi Code", ["kimi"], ["acp"], "https://moonshotai.github.io/kimi-cli"),
        new("qwen", "Qwen Code", ["qwen"], ["--acp"], "https://qwenlm.github.io/qwen-code-docs", ".qwen/skills"),
        new("antigravity", "Antigravity CLI", ["agy", "agy_acp_server"], [], "https://antigravity.google/docs/cli/overview/"),
        new("copilot", "GitHub Copilot CLI", ["copilot"], ["--acp"], "https://docs.github.com/en/copilot/how-tos/copilot-cli"),
        new("cursor", "Cursor CLI", ["cursor-agent", "agent"], ["acp"], "https://cursor.com/docs/cli", ".cursor/skills"),
        new("opencode", "OpenCode", ["opencode"], ["acp"], "https://opencode.ai/docs"),
        new("cline", "Cline CLI", ["cline"], ["--acp"], "https://docs.cline.bot/cline-cli"),
        new("codebuddy", "CodeBuddy Code", ["codebuddy"], ["--acp"], "https://www.codebuddy.ai/docs/cli", ".codebuddy/skills"),
        new("qoder", "Qoder CLI", ["qoder", "qodercli"], ["--acp"], "https://docs.qoder.com/cli", ".qoder/skills"),
        new("trae", "TRAE CLI", ["traecli"], ["acp", "serve"], "https://docs.trae.cn/cli_command-line-parameters", ".trae/skills"),
        new("kiro", "Kiro CLI", ["kiro-cli"], ["acp"], "https://kiro.dev/docs/cli", ".kiro/skills"),
        new("pi", "Pi", ["pi"], [], "https://github.com/earendil-works/pi", ".pi/skills", "pi-acp@0.0.34", "pi-acp"),
        new("devin", "Devin CLI", ["devin"], ["acp"], "https://docs.devin.ai/cli"),
        new("grok", "Grok Build", ["grok"], ["agent", "stdio"], "https://docs.x.ai/build/overview"),
        new("hermes", "Hermes Agent", ["hermes"], ["acp"], "https://hermes-agent.nousresearch.com/docs"),
        new("openclaw", "OpenClaw", ["openclaw"], ["acp"], "https://docs.openclaw.ai/cli/acp"),
        new("minimax", "MiniMax Code", ["mcode"], ["acp"], "https://www.npmjs.com/package/@minimax-ai/code")
    ];

    /// <summary>
    /// The match is exact and case-sensitive, and an unknown id throws ArgumentException instead of
    /// returning null.
    /// </summary>
    public static HarnessDefinition Get(string id) => All.FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("请选择支持的 Harness。");

    public static string? FindExecutable(string command, string? path = null)
    {
        // A rooted command skips the search: it comes back as a full path if the file exists,
        // otherwise null.
        if (Path.IsPathRooted(command)) return File.Exists(command) ? Path.GetFullPath(command) : null;
        // On Windows each folder is probed for .exe, .cmd, .bat, .ps1 and then the bare name, in
        // that order. If both codex.cmd and codex exist, the .cmd path is returned.
        var extensions = OperatingSystem.IsWindows() ? new[] { ".exe", ".cmd", ".bat", ".ps1", "" } : new[] { "" };
        var search = path ?? Environment.GetEnvironmentVariable("PATH") ?? "";
        // Only when no explicit path was given, the user and machine PATH values are appended, so
        // a folder added after this process started is still searched. A null value adds an empty
        // entry, which is skipped below.
        if (path is null && OperatingSystem.IsWindows())
            search += Path.PathSeparator + Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User)
                     + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
        // Duplicate entries are compared case-insensitively and probed once, and the first
        // occurrence keeps its position.
        foreach (var folder in search.Split(Path.PathSeparator).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            foreach (var extension in extensions)
            {
                try
                {
                    // Entries may be wrapped in quotes or hold %VAR% references, so both are
                    // stripped or expanded first. A malformed entry throws here; the filter below
                    // swallows it and the search moves on.
                    var candidate = Path.GetFullPath(Path.Combine(Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"')), command + extension));
                    if (File.Exists(candidate)) return candidate;
                }
                catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException) { }
            }
        }
        return null;
    }
}

public static class AgentProcess
{
    public static ProcessStartInfo StartInfo(string executable, IEnumerable<string> arguments, string cwd)
    {
        var items = arguments.ToArray();
        // Standard input uses UTF-8 without a byte-order mark, so the child never receives BOM
        // bytes ahead of its first message.
        var start = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = cwd,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // A .ps1 script cannot be started directly. It runs under powershell.exe with -File,
        // followed by the script path and then the caller's arguments.
        if (OperatingSystem.IsWindows() && Path.GetExtension(executable).Equals(".ps1", StringComparison.OrdinalIgnoreCase))
        {
            start.FileName = "powershell.exe";
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-File", executable }.Concat(items)) start.ArgumentList.Add(argument);
        }
        else if (OperatingSystem.IsWindows() && Path.GetExtension(executable).ToLowerInvariant() is ".cmd" or ".bat")
        {
            var source = File.ReadAllText(executable);
            // Looks in the wrapper text for a quoted path that starts with %dp0% and a slash and
            // ends in .js, .cjs or .mjs. For "%dp0%\node_modules\pkg\cli.js" the script group
            // captures node_modules\pkg\cli.js.
            var match = Regex.Match(source, @"""%dp0%[\\/](?<script>[^""]+\.([cm]?js))""");
            var node = HarnessCatalog.FindExecutable("node");
            if (match.Success && node is not null)
            {
                // Run the package's script entrypoint with Node instead of through the npm shell shim.
                start.FileName = node;
                // The captured relative path is resolved against the wrapper's own folder, with
                // backslashes changed to this platform's separator.
                start.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(executable)!, match.Groups["script"].Value.Replace('\\', Path.DirectorySeparatorChar)));
                foreach (var argument in items) start.ArgumentList.Add(argument);
            }
            else
            {
                // /d skips AutoRun commands. /s with /c makes cmd strip only the outer quote pair,
                // leaving each item's own quotes in place. For C:\x\a.cmd with argument acp the
                // result is /d /s /c ""C:\x\a.cmd" "acp"".
                start.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                start.Arguments = "/d /s /c \"" + string.Join(" ", new[] { executable }.Concat(items).Select(Quote)) + "\"";
            }
        }
        else foreach (var item in items) start.ArgumentList.Add(item);
        // Set on every branch, so the child is asked to leave colour escape codes out of its
        // output.
        start.Environment["NO_COLOR"] = "1";
        return start;
    }
    private static string Quote(string value)
    {
        // cmd treats a quote, a line break, % or ! specially, and the quoting below cannot escape
        // them. Values containing any of these throw IOException instead of being passed through.
        if (value.IndexOfAny(['"', '\r', '\n', '%', '!']) >= 0) throw new IOException("CLI 启动参数含有不支持的 shell 字符。");
        return "\"" + value + "\"";
    }
}

internal sealed class ProcessOwnership : IDisposable
{
    private IntPtr job;
    public ProcessOwnership(Process process)
    {
        // On other platforms no job is created, and Dispose then does nothing.
        if (!OperatingSystem.IsWindows()) return;
        job = CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) return;
        var limits = new ExtendedLimits();
        limits.Basic.Flags = 0x2000; // KILL_ON_JOB_CLOSE
        // If setting the limits or assigning the process fails, the job handle is released at once
        // and the process keeps running without an owner.
        if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<ExtendedLimits>()) ||
            !AssignProcessToJobObject(job, process.Handle))
            Dispose();
    }
    public void Dispose()
    {
        // Resetting the field to zero makes a second Dispose call a no-op.
        if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
    }
    /// <summary>
    /// These structs use sequential layout so that Marshal.SizeOf yields the native size passed as
    /// the length. Field order and widths must stay as they are, and the nuint fields follow the
    /// pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public nuint Minimum, Maximum;
        public uint Active;
        public nuint Affinity;
        public uint Priority, Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Io
    {
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits
    {
        public BasicLimits Basic;
        public Io Io;
        public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr handle, int type, ref ExtendedLimits value, uint length);
    [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
}
