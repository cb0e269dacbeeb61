using System.Threading.Tasks;

namespace FenneVel.Agent
{
    /// <summary>
    /// One request handed from a listener thread to the agent's session loop.
    /// </summary>
    /// <param name="Kind">The kind of request.</param>
    /// <param name="Detail">Kind-specific payload.</param>
    /// <param name="Fresh">True when the request arrived live rather than being replayed.</param>
    /// <param name="Epoch">The epoch this event belongs to.</param>
    /// <param name="Completion">Optional signal completed once the request has been handled.</param>
    internal sealed record PetEvent(string Kind, object Detail, bool Fresh, long Epoch, TaskCompletionSource<bool> Completion = null);
}
