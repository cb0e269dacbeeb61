namespace FenneVel.Agent;

/// <summary>One session control: Key is the option id, Value its current value; Option is the whole option (name, type, choices).</summary>
public sealed record SessionOption(string Key, string Value, AgentConfigOption Option);

/// <summary>A view of the coordinator's AgentSessionConfiguration: one SessionOption per AgentConfigOption.</summary>
public sealed class SessionControls(AgentSessionConfiguration configuration)
{
    public IEnumerable<SessionOption> Options => configuration.Options.Select(o => new SessionOption(o.Id, o.CurrentValue, o));
}
