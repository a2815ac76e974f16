/*
 * Three tabs (conversations, groups, contacts), numbered from zero.
 */
namespace Rennofen.WinUI.Models;

public enum ImPanelTab
{
    Conversations = 0,
    Groups = 1,
    Contacts = 2
}
