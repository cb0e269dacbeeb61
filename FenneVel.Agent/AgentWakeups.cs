/*
 * Keeps a JSON-backed list of scheduled wakeups, each keyed by id together with agent and session,
 * and loads it once when the object is built. Every change happens under one lock and is written
 * back at once, so the file follows memory. PeekDue reports due entries without changing them, and
 * Acknowledge then reschedules or removes exactly the entry that was delivered. This lets an entry
 * that was replaced in the meantime survive.
 */
using System.IO;
using System.Text.Json;

namespace FenneVel.Agent;

/// <summary>代办连续性预约。</summary>
/// <remarks>创建 =&gt; 触发时间与可选重复间隔；序列化 =&gt; 原子 JSON 存储，重启后恢复。</remarks>
public sealed record AgentWakeup(string Id, string Harness, string Session, string Purpose, DateTimeOffset Due, int? RepeatSeconds);

/// <summary>按智能体与会话保存的持久预约表。</summary>
public sealed class AgentWakeups
{
    private readonly string path;
    private readonly List<AgentWakeup> jobs;
    private readonly object gate = new();

    public AgentWakeups(string root)
    {
        path = Path.Combine(root, "wakeups.json");
        // A missing or unreadable file, or bad JSON, starts an empty list instead of failing
        // construction.
        try { jobs = JsonSerializer.Deserialize<List<AgentWakeup>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception error) when (error is IOException or JsonException) { jobs = new(); }
    }

    /// <summary>创建预约；编号相同则原子更新。</summary>
    /// <remarks>创建 =&gt; 校验用途、30秒至7天间隔与32项上限；修改 =&gt; 串行写入。</remarks>
    /// <exception cref="ArgumentException">创建 =&gt; 用途或间隔非法。</exception>
    /// <exception cref="InvalidOperationException">修改 =&gt; 新预约超过数量上限。</exception>
    public AgentWakeup Schedule(string harness, string session, string purpose, int delaySeconds, int? repeatSeconds, string id, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(purpose) || purpose.Length > 1000) throw new ArgumentException("purpose 必须为1–1000字符。");
        // A null repeatSeconds matches neither range, so one-shot wakeups pass this check.
        if (delaySeconds is < 30 or > 604800 || repeatSeconds is < 30 or > 604800) throw new ArgumentException("预约间隔为30–604800秒。");
        if (id != null && id.Length > 100) throw new ArgumentException("预约编号过长。");
        lock (gate)
        {
            id ??= Guid.NewGuid().ToString("N");
            // Lookup uses id, agent and session together, so the same id in another session
            // creates a separate entry.
            var index = jobs.FindIndex(x => x.Id == id && x.Harness == harness && x.Session == session);
            // The 32-entry cap counts all sessions, and replacing an existing entry is allowed
            // even when the list is full.
            if (index < 0 && jobs.Count >= 32) throw new InvalidOperationException("最多保留32个预约。");
            // The due time is counted from the caller's now, so with delaySeconds 60 at 10:00 the
            // wakeup is due at 10:01.
            var wakeup = new AgentWakeup(id, harness, session, purpose, now.AddSeconds(delaySeconds), repeatSeconds);
            if (index >= 0) jobs[index] = wakeup; else jobs.Add(wakeup);
            Save();
            return wakeup;
        }
    }

    public AgentWakeup[] List(string harness, string session)
    {
        lock (gate) return jobs.Where(x => x.Harness == harness && x.Session == session).OrderBy(x => x.Due).ToArray();
    }

    /// <summary>按当前智能体与会话取消预约。</summary>
    /// <param name="harness">接口 =&gt; 智能体标识。</param>
    /// <param name="session">接口 =&gt; 会话标识。</param>
    /// <param name="id">接口 =&gt; 预约编号。</param>
    /// <returns>取消 =&gt; true；不存在 =&gt; false。</returns>
    public bool Cancel(string harness, string session, string id)
    {
        lock (gate)
        {
            var removed = jobs.RemoveAll(x => x.Harness == harness && x.Session == session && x.Id == id) > 0;
            if (removed) Save();
            return removed;
        }
    }

    public void Clear(string harness = null, string session = null)
    {
        // A null argument matches any value, so Clear() with no arguments empties the whole list;
        // the file is written only if something was removed.
        lock (gate) if (jobs.RemoveAll(x => (harness == null || x.Harness == harness) && (session == null || x.Session == session)) > 0) Save();
    }

    /// <summary>返回当前智能体与会话的到期预约。</summary>
    /// <param name="harness">接口 =&gt; 智能体标识。</param>
    /// <param name="session">接口 =&gt; 会话标识。</param>
    /// <param name="now">接口 =&gt; 当前时间。</param>
    /// <returns>读取 =&gt; 不含其他会话的到期预约；不提交完成状态给外部提示词。</returns>
    public AgentWakeup[] PeekDue(string harness, string session, DateTimeOffset now) =>
        List(harness, session).Where(x => x.Due <= now).ToArray();

    /// <summary>确认预约已交付。</summary>
    /// <remarks>对象相等 =&gt; 重复预约改期，一次性预约移除；非相同对象 =&gt; 保留外部在投递后创建的预约。</remarks>
    public void Acknowledge(AgentWakeup delivered, DateTimeOffset now)
    {
        lock (gate)
        {
            // Record equality compares every field, so an entry that was rescheduled or replaced
            // after delivery no longer matches and is left alone.
            var index = jobs.FindIndex(x => x == delivered);
            if (index < 0) return;
            // A repeat is counted from the acknowledgement time, not from the old due time:
            // acknowledged at 10:05 with 3600 seconds, it is next due at 11:05.
            if (delivered.RepeatSeconds is int interval) jobs[index] = delivered with {Due = now.AddSeconds(interval)};
            else jobs.RemoveAt(index);
            Save();
        }
    }

    /// <summary>
    /// The whole list is serialized on each change and handed to AtomicText.Write, always while the
    /// lock is held.
    /// </summary>
    private void Save() => AtomicText.Write(path, JsonSerializer.Serialize(jobs, new JsonSerializerOptions {WriteIndented = true}));
}
