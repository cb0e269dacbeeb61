namespace FenneVel.Control;

/// <summary>
/// One check of the selected harness for the agent page. Outside puppet mode the flags are the
/// harness CLI's; in puppet mode the callers pass local model availability for the first four and
/// false for ChatAvailable, and DetailKey names the local model state.
/// </summary>
public sealed record AgentProbe(bool Installed, bool Ready, bool Supported, bool Authenticated, bool ChatAvailable,
    string? Action, string? DetailKey = null);

/// <summary>Status text of the agent page.</summary>
public sealed class AgentProbeFormatter
{
    public string Format(AgentProbe probe)
    {
        List<string> lines = [];
        if (probe.DetailKey is not null)
        {
            lines.Add(probe.DetailKey switch
            {
                "LocalModelReady" => "本地模型：已就绪，Agent 安排的关心由鱼鱼吐字。",
                "LocalModelInstalled" => "本地模型：已安装，尚未加载或已按供电设置暂停。",
                _ => "本地模型：尚未安装。",
            });
        }
        else
        {
            lines.Add("Harness：" + (probe.Installed ? "已检测到" : "未检测到"));
            lines.Add("连接：" + (probe.Ready ? "已就绪" : "未连接"));
            lines.Add("ACP：" + (probe.Supported ? "已支持" : "未确认"));
            lines.Add("登录：" + (probe.Authenticated ? "已登录" : "未确认"));
            if (probe.ChatAvailable && probe.Ready) lines.Add("双击鱼鱼即可对话。");
        }
        if (!string.IsNullOrEmpty(probe.Action)) lines.Add(probe.Action);
        return string.Join("\n", lines);
    }
}
