/*
 * Shows a tooltip panel with a title, an image looked up by that title, and a description, placed
 * beside a button.
 */
using Godot;

[GlobalClass]
public partial class NodeTooltip : PanelContainer
{
    [Export] RichTextLabel title;
    [Export] TextureRect image;
    [Export] RichTextLabel description;

    private static Vector2 spacing = new(5f, 0f);

    public void ShowTooltip(string titleText, string descriptionText, Button button)
    {
        Show();
        title.Text = titleText;
        image.Texture = ResourceLoader.LoadDSLTooltip(titleText);
        description.Text = descriptionText;
        // This puts the panel's right edge 5 pixels left of the button's left edge and centres the
        // panel vertically on the button's top edge.
        Position = button.GlobalPosition - spacing - new Vector2(Size.X, Size.Y / 2);
    }

    public void HideTooltip()
    {
        Hide();
    }
}
