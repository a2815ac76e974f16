namespace Rennofen.WinUI.Models;

/// <summary>
/// Name and avatar known for one user id, used to label chat and voice participants.
/// </summary>
public sealed record ImUserProfile(string UserId, string DisplayName, string? AvatarUrl);
