/*
 * Immutable record of one member connected to a voice channel, with a state text derived from its
 * mute and deafen flags. Names that are blank or parse as a GUID are rejected both in the
 * constructor and in WithProfile, and DisplayName then falls back to a generic member label.
 * WithProfile returns the same instance when nothing would change.
 */
using System;

namespace Rennofen.WinUI.Models;

public sealed class VoiceParticipant
{
    public VoiceParticipant(
        string userId,
        string connectionId,
        DateTime joinedAt,
        bool isMutedBySelf,
        bool isDeafened,
        bool isMutedByAdmin,
        bool canSpeak,
        string displayName = "",
        string? avatarUrl = null)
    {
        UserId = userId;
        ConnectionId = connectionId;
        JoinedAt = joinedAt;
        IsMutedBySelf = isMutedBySelf;
        IsDeafened = isDeafened;
        IsMutedByAdmin = isMutedByAdmin;
        CanSpeak = canSpeak;
        UserName = IsUsableDisplayName(displayName) ? displayName.Trim() : string.Empty;
        AvatarUrl = avatarUrl;
    }

    public string UserId { get; }
    public string ConnectionId { get; }
    public DateTime JoinedAt { get; }
    public bool IsMutedBySelf { get; }
    public bool IsDeafened { get; }
    public bool IsMutedByAdmin { get; }
    public bool CanSpeak { get; }
    public string UserName { get; }
    public string? AvatarUrl { get; }
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarUrl);
    public string DisplayName => IsUsableDisplayName(UserName) ? UserName : "成员";
    /// <summary>
    /// DisplayName always falls back to a non-blank label, so normally its first character is taken
    /// and upper-cased; for example, "alice" gives "A".
    /// </summary>
    public string AvatarFallback => string.IsNullOrWhiteSpace(DisplayName)
        ? "S"
        : DisplayName[..1].ToUpperInvariant();

    public VoiceParticipant WithProfile(string? displayName, string? avatarUrl)
    {
        // A blank or GUID-like new name and a blank new avatar keep the current values, so a
        // partial profile update cannot erase data already known.
        var nextName = IsUsableDisplayName(displayName) ? displayName!.Trim() : UserName;
        var nextAvatar = string.IsNullOrWhiteSpace(avatarUrl) ? AvatarUrl : avatarUrl;
        if (string.Equals(nextName, UserName, StringComparison.Ordinal)
            && string.Equals(nextAvatar, AvatarUrl, StringComparison.Ordinal))
        {
            // Returning the existing instance when nothing differs keeps repeated profile
            // refreshes from creating new objects.
            return this;
        }

        return new VoiceParticipant(
            UserId,
            ConnectionId,
            JoinedAt,
            IsMutedBySelf,
            IsDeafened,
            IsMutedByAdmin,
            CanSpeak,
            nextName,
            nextAvatar);
    }

    private static bool IsUsableDisplayName(string? value)
        => !string.IsNullOrWhiteSpace(value) && !Guid.TryParse(value.Trim(), out _);
    /// <summary>
    /// Admin mute outranks deafen, which outranks self-mute, so only the strongest state is shown.
    /// </summary>
    public string StateText => IsMutedByAdmin
        ? "管理员静音"
        : IsDeafened
            ? "拒听"
            : IsMutedBySelf
                ? "已静音"
                : "在线";
}
