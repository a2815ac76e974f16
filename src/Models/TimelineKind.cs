/*
 * Two timeline item kinds, image-with-text and video, with fixed numbers.
 */
namespace Rennofen.WinUI.Models;

public enum TimelineKind
{
    ImageText = 0,
    Video = 1
}
