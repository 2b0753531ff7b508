/*
 * Applies a dark theme with teal accents to a Godot control tree by walking it recursively and
 * overriding each control's styleboxes, colors and minimum sizes. Apply styles a node and then
 * recurses only into children that are Controls, so a non-Control node and everything beneath it
 * stay untouched. ApplyToControl picks styles by control type, panels choose their fill from their
 * node name, and every boxed style comes from CreateBox with shared borders, corners and margins.
 */
using Godot;

public static class UIStyle
{
    private static readonly Color Background = new Color("#101317");
    private static readonly Color Surface = new Color("#171d22");
    private static readonly Color SurfaceStrong = new Color("#202a31");
    private static readonly Color SurfaceSoft = new Color("#25343d");
    private static readonly Color Accent = new Color("#6ec6b8");
    private static readonly Color AccentStrong = new Color("#9be7d8");
    private static readonly Color Warning = new Color("#d69b5a");
    private static readonly Color Text = new Color("#e8f0ed");
    private static readonly Color MutedText = new Color("#aab8b4");

    public static void Apply(Control root)
    {
        // A null root ends the walk with no effect.
        if (root == null) return;

        // The parent is styled before its children, and children are visited in GetChildren order.
        ApplyToControl(root);

        foreach (var child in root.GetChildren())
            if (child is Control childControl)
                Apply(childControl);
    }

    private static void ApplyToControl(Control control)
    {
        // These checks are separate ifs, not else-ifs, so a control that matches several types
        // gets every matching style. OptionButton derives from Button, so it goes through
        // StyleButton twice with the same result.
        if (control is PanelContainer panel)
            StylePanel(panel);

        if (control is Button button)
            StyleButton(button);

        if (control is LineEdit lineEdit)
            StyleLineEdit(lineEdit);

        if (control is OptionButton optionButton)
            StyleButton(optionButton);

        if (control is RichTextLabel label)
            StyleLabel(label);

        if (control is TextureButton textureButton)
            StyleTextureButton(textureButton);

        if (control is TextureRect textureRect)
            textureRect.CustomMinimumSize = new Vector2(26, 26);
    }

    private static void StylePanel(PanelContainer panel)
    {
        var fill = Surface;
        // Name matching is a case-sensitive substring test, and the second check wins. For
        // example, a panel named "MenuHeader" first gets Background and then ends with
        // SurfaceStrong.
        if (panel.Name.ToString().Contains("Header") || panel.Name.ToString().Contains("Footer"))
            fill = Background;
        if (panel.Name.ToString().Contains("GameOver") || panel.Name.ToString().Contains("Menu"))
            fill = SurfaceStrong;

        StyleBoxFlat panelStyle = CreateBox(fill, Accent, 1, 8);
        panel.AddThemeStyleboxOverride("panel", panelStyle);
    }

    private static void StyleButton(Button button)
    {
        button.CustomMinimumSize = new Vector2(112, 34);
        button.AddThemeStyleboxOverride("normal", CreateBox(SurfaceSoft, Accent, 1, 6));
        button.AddThemeStyleboxOverride("hover", CreateBox(new Color("#314750"), AccentStrong, 1, 6));
        button.AddThemeStyleboxOverride("pressed", CreateBox(new Color("#1a2b30"), AccentStrong, 1, 6));
        // The focus box has a fully transparent fill, so only its brighter border shows over the
        // state beneath it.
        button.AddThemeStyleboxOverride("focus", CreateBox(new Color(0, 0, 0, 0), AccentStrong, 1, 6));
        button.AddThemeColorOverride("font_color", Text);
        button.AddThemeColorOverride("font_hover_color", AccentStrong);
        button.AddThemeColorOverride("font_pressed_color", AccentStrong);
        button.AddThemeColorOverride("font_disabled_color", MutedText);
    }

    private static void StyleLineEdit(LineEdit lineEdit)
    {
        lineEdit.CustomMinimumSize = new Vector2(120, 34);
        lineEdit.AddThemeStyleboxOverride("normal", CreateBox(new Color("#11191d"), Accent, 1, 6));
        lineEdit.AddThemeStyleboxOverride("focus", CreateBox(new Color("#142126"), AccentStrong, 1, 6));
        lineEdit.AddThemeColorOverride("font_color", Text);
        lineEdit.AddThemeColorOverride("font_placeholder_color", MutedText);
    }

    private static void StyleLabel(RichTextLabel label)
    {
        label.AddThemeColorOverride("default_color", Text);
        label.AddThemeColorOverride("font_shadow_color", new Color("#00000080"));
    }

    private static void StyleTextureButton(TextureButton textureButton)
    {
        textureButton.CustomMinimumSize = new Vector2(38, 38);
        // Modulate also tints child nodes, while SelfModulate tints only this button. On the
        // button itself the two multiply.
        textureButton.Modulate = Text;
        textureButton.SelfModulate = Text;
        textureButton.StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered;
    }

    /// <summary>
    /// Each call builds a new StyleBoxFlat, so no controls share one box. The border width and
    /// corner radius are the same on all sides. Content margins are fixed at 8 horizontally and 6
    /// vertically, whatever arguments are passed.
    /// </summary>
    private static StyleBoxFlat CreateBox(Color color, Color borderColor, int borderWidth, int radius)
    {
        var style = new StyleBoxFlat
        {
            BgColor = color,
            BorderColor = borderColor,
            BorderWidthTop = borderWidth,
            BorderWidthBottom = borderWidth,
            BorderWidthLeft = borderWidth,
            BorderWidthRight = borderWidth,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
        };
        style.ContentMarginLeft = 8;
        style.ContentMarginRight = 8;
        style.ContentMarginTop = 6;
        style.ContentMarginBottom = 6;
        return style;
    }

    /// <summary>
    /// Exposes the palette's warning color, which this class does not apply itself.
    /// </summary>
    public static Color GetWarningColor()
    {
        return Warning;
    }

    /// <summary>
    /// Returns Accent, the same color used for normal borders in CreateBox calls.
    /// </summary>
    public static Color GetBorderColor()
    {
        return Accent;
    }
}
