using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneVel.Agent;

/// <summary>工作区持久状态。</summary>
public sealed record WorkspaceState(string Current, string[] Recent);
