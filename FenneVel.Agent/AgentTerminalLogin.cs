/*
 * Opens an interactive login for an agent by starting its configured program in a visible window,
 * then waits for it to exit. CanLaunch decides whether this can be done on the current OS, and Run
 * checks it before building a new start info. On Linux the program is wrapped in the first
 * terminal emulator found. A nonzero exit code or a cancellation ends the login with an exception.
 */
using System.Diagnostics;
using System.IO;

namespace FenneVel.Agent;

internal static class AgentTerminalLogin
{
    private static (string Program, string[] Prefix)? Terminal()
    {
        // Emulators are probed in this order and the first one found wins; each prefix makes the
        // emulator run the command that follows it.
        foreach (var (name, prefix) in new[] {("gnome-terminal", new[]{"--wait", "--"}), ("konsole", new[]{"--nofork", "-e"}), ("xterm", new[]{"-e"})})
        {
            var program = HarnessCatalog.FindExecutable(name);
            if (program != null) return (program, prefix);
        }
        return null;
    }

    public static bool CanLaunch(ProcessStartInfo configured)
    {
        // On Windows the program starts directly, so it is refused if it has an Arguments string
        // or is one of these shells.
        if (OperatingSystem.IsWindows())
            return configured.Arguments.Length == 0 && !new[] {"cmd", "powershell", "pwsh"}.Contains(
                Path.GetFileNameWithoutExtension(configured.FileName).ToLowerInvariant());
        // Other systems need Linux plus an installed emulator; macOS and the rest always return
        // false.
        return OperatingSystem.IsLinux() && Terminal() != null;
    }

    public static async Task Run(ProcessStartInfo configured, AgentAuthenticationMethod method, CancellationToken token)
    {
        if (!CanLaunch(configured)) throw new IOException("当前 Agent 入口无法打开交互登录终端，请按安装与登录说明完成登录后重连。");
        var start = new ProcessStartInfo {FileName = configured.FileName, WorkingDirectory = configured.WorkingDirectory,
            UseShellExecute = false, CreateNoWindow = false};
        foreach (KeyValuePair<string, string> item in configured.Environment) start.Environment[item.Key] = item.Value;
        // The method's variables are copied after the configured ones, so they win on a shared
        // key.
        foreach (var item in method.Environment) start.Environment[item.Key] = item.Value;
        if (!OperatingSystem.IsWindows())
        {
            var terminal = Terminal()!.Value;
            start.FileName = terminal.Program;
            foreach (var value in terminal.Prefix) start.ArgumentList.Add(value);
            // The agent executable becomes an argument of the emulator, placed after the prefix
            // and before the agent's own arguments.
            start.ArgumentList.Add(configured.FileName);
        }
        foreach (var value in configured.ArgumentList.Concat(method.Arguments)) start.ArgumentList.Add(value);

        using var process = Process.Start(start) ?? throw new IOException("无法打开 Agent 登录终端。");
        using var ownership = new ProcessOwnership(process);
        try { await process.WaitForExitAsync(token); }
        catch
        {
            // On cancellation or any wait failure, the whole process tree is killed, a failed kill
            // is ignored, and the original exception is rethrown.
            try { if (!process.HasExited) process.Kill(true); } catch (Exception) {}
            throw;
        }
        if (process.ExitCode != 0)
            throw new IOException("Agent 登录终端未成功完成，退出代码：" + process.ExitCode + "。请重新连接后重试。");
    }
}

internal sealed class AgentAuthenticationCancelledException() : IOException("Agent 认证已取消；点击重新连接可重试。");
