/*
 * Moves a Godot camera over a square tile grid each frame, unless a text field has focus or
 * GameData.canMove is false. Input moves it on X and Z within the grid, and Y is pinned to a
 * height set by the visible layer. Follow stores a robot that the camera tracks while idle; any
 * actual movement clears it.
 */
using Godot;

public partial class Camera3d : Camera3D
{
    [Export] public float Speed = 7.5f;
    [Export] public float MouseSensitivity = 0.2f;
    [Export] public float ScrollStrength = 5f;

    private Robot robot;

	public override void _Ready()
	{
        Position = new Vector3(0f, 0f, GameData.tileWidth / 2f);
	}

	public override void _Process(double delta)
    {
        // Check if the current focused control is a LineEdit or TextEdit
        var focusOwner = GetViewport().GuiGetFocusOwner();
        if (focusOwner is LineEdit || focusOwner is TextEdit)
        {
            // Skip processing while typing
            return;
        }

        if (GameData.canMove)
        {
            MoveCamera(delta);
        }
    }

    public void MoveCamera(double delta)
    {
        // Define the maximum pitch in one direction
        var eulerRotation = RotationDegrees;
        eulerRotation.X = Mathf.Clamp(eulerRotation.X, -90, 90);
        RotationDegrees = eulerRotation;

        var direction = Vector3.Zero;

        if (Input.IsActionPressed("move_forward"))
        {
            if (Position.Z > 0)
                direction += Transform.Basis.Z;
        }
        if (Input.IsActionPressed("move_backward"))
        {
            // The far bound is layerSize times tileWidth, e.g. 10 tiles of width 2 allow Z up to
            // 20.
            if(Position.Z < GameData.layerSize * GameData.tileWidth)
                direction -= Transform.Basis.Z;
        }
        if (Input.IsActionPressed("move_left"))
        {
            if (Position.X > 0)
                direction -= Transform.Basis.X;
        }
        if (Input.IsActionPressed("move_right"))
        {
            if (Position.X < GameData.layerSize * GameData.tileWidth)
                direction += Transform.Basis.X;
        }

        if (direction != Vector3.Zero)
        {
            robot = null;
            // At Speed 7.5 and 60 fps this is 0.125 units per frame, or 0.3125 when sprinting.
            direction = direction.Normalized() * Speed * (Input.IsActionPressed("sprint")? 2.5f : 1) * (float)delta;
            Translate(direction);
        }
        else if (robot != null)
        {
            // Sits 4 units past the robot on Z; layer 2 with tileHeight 3 gives Y = 4.
            Position = new Vector3(robot.Position.X, 10 - GameData.visibleLayer * GameData.tileHeight, robot.Position.Z + 4);
        }

        // Moving along a pitched basis changes Y, so the height is reset every frame.
        if (Position.Y != 10 - GameData.visibleLayer * GameData.tileHeight)
            Position = new Vector3(Position.X, 10 - GameData.visibleLayer * GameData.tileHeight, Position.Z);
    }

    public void Follow(Robot robot)
    {
        this.robot = robot;
    }
}
