/*
 * A single row view that holds its icon, name and amount nodes, plus the item it shows.
 */
using Godot;

public partial class ItemDisplay : PanelContainer
{
    [Export]
    public TextureRect texture;

    [Export]
    public RichTextLabel text;

    [Export]
    public RichTextLabel amount;

    public Item item;
}
