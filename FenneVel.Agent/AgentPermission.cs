using System.Text.Json;

namespace FenneVel.Agent;

/// <summary>One ACP auth method from the initialize response (id, name, and for "terminal" methods the args and env of the login run).</summary>
public sealed class AgentAuthenticationMethod
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>"agent" (the harness signs in itself through authenticate), "terminal" or "env_var".</summary>
    public string Type { get; init; } = "agent";
    public IEnumerable<string> Arguments { get; init; } = [];
    public IEnumerable<KeyValuePair<string, string?>> Environment { get; init; } = [];

    internal static AgentAuthenticationMethod[] Parse(JsonElement initialize)
    {
        if (!initialize.TryGetProperty("authMethods", out var list) || list.ValueKind != JsonValueKind.Array) return [];
        var methods = new List<AgentAuthenticationMethod>();
        foreach (var raw in list.EnumerateArray())
        {
            var id = Text(raw, "id");
            if (id.Length == 0) continue;
            var arguments = raw.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array
                ? args.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!).ToArray() : [];
            var environment = new List<KeyValuePair<string, string?>>();
            if (raw.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Array)
                foreach (var item in env.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object && Text(item, "name") is { Length: > 0 } name) environment.Add(new(name, Text(item, "value")));
            methods.Add(new AgentAuthenticationMethod
            {
                Id = id, Name = Text(raw, "name", id), Description = Text(raw, "description"), Type = Text(raw, "type", "agent"),
                Arguments = arguments, Environment = environment
            });
        }
        return [.. methods];
    }

    internal static string Text(JsonElement obj, string key, string fallback = "") =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
}

/// <summary>One choice of a permission or authentication request; Id is what the prompt returns when chosen.</summary>
public sealed record AgentPermissionOption(string Id, string Name);

/// <summary>
/// A request the agent puts to the user: a tool-call permission (session/request_permission) or,
/// with Kind "authentication", the choice of a sign-in method.
/// </summary>
public sealed class AgentPermission
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>The tool kind from ACP (read, edit, execute, …) or "authentication".</summary>
    public string Kind { get; init; } = "";
    public IEnumerable<AgentPermissionOption> Options { get; init; } = [];
    public object? ProposedValue { get; init; }
    public object? CurrentValue { get; init; }
    public bool ReadOnly { get; init; }
    public string? Reason { get; init; }
}

/// <summary>The workspace permission level: the current choice of the harness's mode option.</summary>
public sealed class AgentPermissionState(AgentSessionConfiguration configuration)
{
    public string? Level()
    {
        var option = configuration.Options.FirstOrDefault(o => o.Category == "mode" || o.Id is "mode" or "permissionMode" or "agentMode");
        if (option is null) return null;
        return option.Choices.FirstOrDefault(c => c.Value == option.CurrentValue)?.Name ?? option.CurrentValue;
    }
}
