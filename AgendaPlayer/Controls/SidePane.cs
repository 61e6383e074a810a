namespace AgendaPlayer.Controls;

/// <summary>The three pages of the side panel, in the order they slide in.</summary>
public enum SidePane
{
    Categories,
    Items,
    Episodes
}
