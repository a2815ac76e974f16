/*
 * Declares the instant messaging contract and a media URL resolver. Conversations, groups and
 * contacts all come back as ImListItem. The same type is passed back in to open a private
 * conversation, fetch or send messages, start a private call or mark a conversation as read. A
 * call starts from a conversation, but its status and ending use a call id string.
 */
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public interface IImService
{
    Task<IReadOnlyList<ImListItem>> GetConversationsAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ImListItem>> GetGroupsAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ImListItem>> GetContactsAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ImUserProfile>> GetGroupMembersAsync(
        string groupId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// This takes a contact item and returns the conversation item that callers pass to the message
    /// methods.
    /// </summary>
    Task<ImListItem> OpenPrivateConversationAsync(
        ImListItem contact,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The page size defaults to 10 messages.
    /// </summary>
    Task<IReadOnlyList<ImMessage>> GetMessagesAsync(
        ImListItem conversation,
        int pageSize = 10,
        CancellationToken cancellationToken = default);
    Task<ImMessage> SendTextAsync(
        ImListItem conversation,
        string content,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// An image is sent from a file path given as a string, and a sticker as an ImSticker object.
    /// </summary>
    Task<ImMessage> SendImageAsync(
        ImListItem conversation,
        string filePath,
        CancellationToken cancellationToken = default);
    Task<ImMessage> SendStickerAsync(
        ImListItem conversation,
        ImSticker sticker,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ImStickerPack>> GetStickerPacksAsync(
        CancellationToken cancellationToken = default);
    Task<PrivateCallSession> StartPrivateCallAsync(
        ImListItem conversation,
        CancellationToken cancellationToken = default);
    Task<PrivateCallSession> GetPrivateCallStatusAsync(
        string callId,
        CancellationToken cancellationToken = default);
    Task<PrivateCallSession> EndPrivateCallAsync(
        string callId,
        CancellationToken cancellationToken = default);
    Task MarkReadAsync(
        ImListItem conversation,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Both members take a string: Resolve returns a Uri and the other member returns a string.
/// </summary>
public interface IMediaUrlResolver
{
    Uri Resolve(string value);
    string NormalizeLegacyImSubmissionUrl(string value);
}
