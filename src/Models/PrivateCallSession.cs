namespace Rennofen.WinUI.Models;

/// <summary>
/// A private voice call as the server reports it; the status moves from "ringing" to "connected"
/// and ends as "ended" or "declined".
/// </summary>
public sealed record PrivateCallSession(
    string CallId,
    string CallerId,
    string CalleeId,
    string RoomId,
    string Token,
    string Status,
    DateTime CreatedAt,
    DateTime ExpiresAt)
{
    public bool IsConnected => string.Equals(Status, "connected", StringComparison.OrdinalIgnoreCase);

    public bool IsFinished =>
        string.Equals(Status, "ended", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Status, "declined", StringComparison.OrdinalIgnoreCase);
}
