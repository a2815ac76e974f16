/*
 * Immutable menu entry pairing display text and a glyph with the name of the view to open;
 * HasBadge is true only for non-blank badge text.
 */
namespace Rennofen.WinUI.Models;

public sealed class NavigationItem(string title, string subtitle, string glyph, string viewName, string badge = "")
{
    public string Title { get; } = title;

    public string Subtitle { get; } = subtitle;

    public string Glyph { get; } = glyph;

    public string ViewName { get; } = viewName;

    public string Badge { get; } = badge;

    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);
}
