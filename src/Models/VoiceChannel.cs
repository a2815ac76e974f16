/*
 * Immutable snapshot of one voice channel's settings and live state, with computed flags and texts
 * that views bind to directly. The constructor replaces a blank name or speak mode with a default
 * and never lets the online count fall below the number of listed participants. Changes are made
 * by copying through With, which keeps identity and configuration and replaces only the live
 * fields.
 */
using System;
using System.Collections.Generic;

namespace Rennofen.WinUI.Models;

public sealed class VoiceChannel
{
    public VoiceChannel(
        string id,
        string groupId,
        string name,
        int sortOrder,
        bool isLocked,
        int maxParticipants,
        string speakMode,
        int onlineCount,
        bool currentUserJoined,
        string roomId,
        string sfuProvider,
        string sfuPublicUrl,
        IReadOnlyList<VoiceParticipant>? participants = null)
    {
        Id = id;
        GroupId = groupId;
        Name = string.IsNullOrWhiteSpace(name) ? "语音频道" : name;
        SortOrder = sortOrder;
        IsLocked = isLocked;
        MaxParticipants = maxParticipants;
        SpeakMode = string.IsNullOrWhiteSpace(speakMode) ? "free" : speakMode;
        Participants = participants ?? Array.Empty<VoiceParticipant>();
        // Example: an onlineCount of 2 with 3 participants gives 3; a negative count with no
        // participants gives 0.
        OnlineCount = Math.Max(0, Math.Max(onlineCount, Participants.Count));
        CurrentUserJoined = currentUserJoined;
        RoomId = roomId;
        SfuProvider = sfuProvider;
        SfuPublicUrl = sfuPublicUrl;
    }

    public string Id { get; }
    public string GroupId { get; }
    public string Name { get; }
    public int SortOrder { get; }
    public bool IsLocked { get; }
    public int MaxParticipants { get; }
    public string SpeakMode { get; }
    public int OnlineCount { get; }
    public bool CurrentUserJoined { get; }
    public string RoomId { get; }
    public string SfuProvider { get; }
    public string SfuPublicUrl { get; }
    public IReadOnlyList<VoiceParticipant> Participants { get; }

    public bool HasParticipants => Participants.Count > 0;
    public bool HasLimit => MaxParticipants > 0;
    /// <summary>
    /// A MaxParticipants of zero or less means there is no limit, so such a channel is never full;
    /// with a limit of 5, an online count of 5 makes it full.
    /// </summary>
    public bool IsFull => HasLimit && OnlineCount >= MaxParticipants;
    public bool CanJoin => !CurrentUserJoined && !IsLocked && !IsFull;
    public string OnlineText => HasLimit ? $"{OnlineCount}/{MaxParticipants}" : $"{OnlineCount} 人在线";
    public string LockGlyph => IsLocked ? "\uE72E" : "\uE720";
    public string JoinText => CurrentUserJoined ? "已加入" : "加入";
    /// <summary>
    /// The joined check comes first, so a joined user sees the leave text even though CanJoin is
    /// false for them.
    /// </summary>
    public string ActionText => CurrentUserJoined ? "离开" : CanJoin ? "进入" : "不可加入";
    public string StatusText
    {
        get
        {
            // Only one suffix is shown: joined takes priority over locked, and locked over full.
            if (CurrentUserJoined)
            {
                return OnlineText + " · 当前所在频道";
            }

            if (IsLocked)
            {
                return OnlineText + " · 已锁定";
            }

            return IsFull ? OnlineText + " · 已满" : OnlineText;
        }
    }

    /// <summary>
    /// A null argument keeps the current value, so With cannot clear a field to null; new
    /// participants also pass through the constructor's online-count floor.
    /// </summary>
    public VoiceChannel With(
        int? onlineCount = null,
        bool? currentUserJoined = null,
        string? roomId = null,
        string? sfuProvider = null,
        string? sfuPublicUrl = null,
        IReadOnlyList<VoiceParticipant>? participants = null)
        => new(
            Id,
            GroupId,
            Name,
            SortOrder,
            IsLocked,
            MaxParticipants,
            SpeakMode,
            onlineCount ?? OnlineCount,
            currentUserJoined ?? CurrentUserJoined,
            roomId ?? RoomId,
            sfuProvider ?? SfuProvider,
            sfuPublicUrl ?? SfuPublicUrl,
            participants ?? Participants);
}
