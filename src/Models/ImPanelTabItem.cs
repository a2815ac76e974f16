/*
 * Record holding an ImPanelTab and its Title; compared by value.
 */
namespace Rennofen.WinUI.Models;

public sealed record ImPanelTabItem(ImPanelTab Tab, string Title);
