/*
 * Feed filter: all, video or image-text; ImageText is 2 here but 0 in TimelineKind, so map rather
 * than cast.
 */
namespace Rennofen.WinUI.Services;

public enum ContentFeedFilter
{
    All = 0,
    Video = 1,
    ImageText = 2
}
