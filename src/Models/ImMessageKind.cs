/*
 * Kinds of instant-message content, each with a fixed explicit number.
 */
namespace Rennofen.WinUI.Models;

public enum ImMessageKind
{
    Text = 0,
    Image = 1,
    Video = 2,
    File = 3,
    Voice = 4,
    WorkshopOrder = 5,
    Sticker = 6
}
