/*
 * Immutable set of connection details and an access token for joining a channel's room on an SFU
 * node, carried by VoiceChannelDetail. No value is validated: HasWebRtcEndpoint only reports
 * whether a non-blank WebRTC URL was supplied, and ExpiresAt is stored but not compared with the
 * clock here.
 */
using System;

namespace Rennofen.WinUI.Models;

public sealed class VoiceSfuAccess
{
    public VoiceSfuAccess(
        string sfuNodeId,
        string nodeCode,
        string provider,
        string publicUrl,
        string webRtcUrl,
        string turnUrl,
        string roomId,
        string token,
        string tokenType,
        DateTime expiresAt)
    {
        SfuNodeId = sfuNodeId;
        NodeCode = nodeCode;
        Provider = provider;
        PublicUrl = publicUrl;
        WebRtcUrl = webRtcUrl;
        TurnUrl = turnUrl;
        RoomId = roomId;
        Token = token;
        TokenType = tokenType;
        ExpiresAt = expiresAt;
    }

    public string SfuNodeId { get; }
    public string NodeCode { get; }
    public string Provider { get; }
    public string PublicUrl { get; }
    public string WebRtcUrl { get; }
    public string TurnUrl { get; }
    public string RoomId { get; }
    public string Token { get; }
    public string TokenType { get; }
    public DateTime ExpiresAt { get; }
    public bool HasWebRtcEndpoint => !string.IsNullOrWhiteSpace(WebRtcUrl);
}
