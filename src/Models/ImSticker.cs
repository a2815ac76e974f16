namespace Rennofen.WinUI.Models;

/// <summary>
/// One sticker of a pack; the id of a pack sticker is "packId:itemId".
/// </summary>
public sealed record ImSticker(
    string Id,
    string Name,
    string Url,
    string? ThumbnailUrl,
    string FileName,
    string ContentType,
    int FileSize,
    int Width,
    int Height)
{
    /// <summary>
    /// The thumbnail when there is one, else the sticker itself.
    /// </summary>
    public string PreviewUrl => string.IsNullOrWhiteSpace(ThumbnailUrl) ? Url : ThumbnailUrl;
}
