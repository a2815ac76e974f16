/*
 * Sticker pack record; equality compares Stickers by list reference.
 */
namespace Rennofen.WinUI.Models;

public sealed record ImStickerPack(string Id, string Name, IReadOnlyList<ImSticker> Stickers);
