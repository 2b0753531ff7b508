/*
 * Draws the current map layer as a grid of tile textures with column and row header labels, and
 * repaints tiles when they are visited or when the robots on them change. ShowMap rebuilds the
 * whole grid, records each tile's TextureRect in textureMap and subscribes once to each tile's
 * visit event. While the panel is visible, _Process polls robot positions every 0.2 seconds and
 * compares them with the last snapshot, then repaints only the tiles robots left or entered. A
 * tile is black while unexplored (unless debug mode is on), shows a resource symbol if it holds
 * one, and is transparent otherwise, with a border drawn when robots are on it.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Map : PanelContainer
{
    [Export]
    private GridContainer grid;
    /// <summary>
    /// Tiles already subscribed to OnTileVisited; it is never cleared, so each tile keeps a single
    /// subscription across repeated ShowMap calls and layer changes.
    /// </summary>
    private HashSet<Tile> handledTiles = new();
    /// <summary>
    /// Maps each tile to the TextureRect last built for it; rebuilds overwrite entries but never
    /// remove them, so an entry can point at a freed node, which UpdateMap checks with
    /// IsInstanceValid.
    /// </summary>
    private Dictionary<Tile, TextureRect> textureMap = new();
    /// <summary>
    /// Snapshot of shown robots per (X, Z) tile on the current layer; UpdateVisibleRobotTiles
    /// compares new positions against it to find tiles that need repainting.
    /// </summary>
    private Dictionary<Vector2I, List<Robot>> visibleRobots = new();
    private const int TileTextureSize = 32;
    private const int RobotBorderWidth = 2;
    private const double RobotMapUpdateInterval = 0.2;

    private double robotMapUpdateTimer = 0; // Timer to throttle robot position updates

    public override void _Ready()
    {
        // One extra column holds the row header labels, so a layer of size 10 uses 11 columns and
        // each row of tiles wraps after its own header.
        grid.Columns = GameData.layerSize + 1;
    }

    public override void _Process(double delta)
    {
        // While hidden, no polling happens and the timer stops accumulating.
        if (!Visible)
            return;

        robotMapUpdateTimer += delta;
        if (robotMapUpdateTimer < RobotMapUpdateInterval)
            return;

        // The timer is reset to zero instead of subtracting the interval, so time past 0.2 seconds
        // is dropped rather than carried over.
        robotMapUpdateTimer = 0;
        UpdateVisibleRobotTiles();
    }

    public void ShowMap()
    {
        // ShowMap does nothing while hidden, so it must be called after the panel becomes visible.
        if (!Visible)
            return;

        // Old cells must go first because GridContainer places children in the order they are
        // added, filling from the top-left.
        ClearGrid();
        robotMapUpdateTimer = 0;

        Tile[,] currentLayerTiles = GameData.map[GameData.currentLayer].tiles;
        int size = GameData.layerSize;

        // The snapshot is replaced so later polls compare against what this build draws.
        visibleRobots = BuildVisibleRobots();

        // Index -1 in either loop produces a header cell, and z is the outer loop so cells fill
        // row by row; for size 3 this gives a 4 by 4 grid whose top row is the corner label then
        // 0, 1, 2.
        for (int z = -1; z < size; z++)
        {
            for (int x = -1; x < size; x++)
            {
                // Headers
                if (z == -1 || x == -1)
                {
                    grid.AddChild(CreateHeaderLabel(x, z));
                    continue;
                }

                // Actual tile
                Vector2I tilePosition = new(x, z);
                TextureRect tileTexture = CreateTileTexture(currentLayerTiles[x, z], GetRobotsOnTile(visibleRobots, tilePosition));
                textureMap[currentLayerTiles[x, z]] = tileTexture;
                // Subscribing only once keeps repeated ShowMap calls from stacking handlers on the
                // same tile.
                if (!handledTiles.Contains(currentLayerTiles[x, z]))
                {
                    currentLayerTiles[x, z].OnTileVisited += OnTileVisited;
                    handledTiles.Add(currentLayerTiles[x, z]);
                }
                tileTexture.SizeFlagsHorizontal = TextureRect.SizeFlags.ExpandFill;
                tileTexture.SizeFlagsVertical = TextureRect.SizeFlags.ExpandFill;
                tileTexture.StretchMode = TextureRect.StretchModeEnum.Scale;
                grid.AddChild(tileTexture);
            }
        }
    }

    private void UpdateVisibleRobotTiles()
    {
        var updatedVisibleRobots = BuildVisibleRobots();
        if (HasSameVisibleRobots(visibleRobots, updatedVisibleRobots))
            return;

        // Both old and new positions are repainted: a robot moving from (1, 2) to (1, 3) clears
        // the border on the first and draws it on the second.
        List<Vector2I> affectedTiles = GetAffectedRobotTiles(visibleRobots, updatedVisibleRobots);
        // The snapshot is swapped in so the next poll compares against the current state.
        visibleRobots = updatedVisibleRobots;

        foreach (Vector2I tilePosition in affectedTiles)
            UpdateTileAtPosition(tilePosition);
    }

    /// <summary>
    /// Equal key counts plus every old key being present in the new map means both maps hold the
    /// same tiles, then each tile's robots are compared.
    /// </summary>
    private bool HasSameVisibleRobots(
        Dictionary<Vector2I, List<Robot>> oldRobots,
        Dictionary<Vector2I, List<Robot>> newRobots)
    {
        if (oldRobots.Count != newRobots.Count)
            return false;

        foreach (KeyValuePair<Vector2I, List<Robot>> pair in oldRobots)
        {
            if (!newRobots.ContainsKey(pair.Key))
                return false;
            if (!ContainsSameRobots(pair.Value, newRobots[pair.Key]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compares by count and membership, so the same robots in a different order count as equal.
    /// </summary>
    private bool ContainsSameRobots(List<Robot> oldRobots, List<Robot> newRobots)
    {
        if (oldRobots.Count != newRobots.Count)
            return false;

        foreach(Robot oldRobot in oldRobots)
        {
            if (!newRobots.Contains(oldRobot))
                return false;
        }

        return true;
    }

    private List<Vector2I> GetAffectedRobotTiles(
        Dictionary<Vector2I, List<Robot>> oldRobots,
        Dictionary<Vector2I, List<Robot>> newRobots)
    {
        List<Vector2I> affectedTiles = new();

        foreach (Vector2I tilePosition in oldRobots.Keys)
            AddAffectedTile(affectedTiles, tilePosition);
        foreach (Vector2I tilePosition in newRobots.Keys)
            AddAffectedTile(affectedTiles, tilePosition);

        return affectedTiles;
    }

    /// <summary>
    /// The linear Contains keeps the list free of duplicates so a tile is repainted once per poll.
    /// </summary>
    private void AddAffectedTile(List<Vector2I> affectedTiles, Vector2I tilePosition)
    {
        if (affectedTiles.Contains(tilePosition))
            return;

        affectedTiles.Add(tilePosition);
    }

    private void UpdateTileAtPosition(Vector2I tilePosition)
    {
        // Positions come from pathfinding coordinates, so these checks keep any out-of-range X or
        // Z from indexing the tiles array.
        if (tilePosition.X < 0 || tilePosition.X >= GameData.layerSize)
            return;
        if (tilePosition.Y < 0 || tilePosition.Y >= GameData.layerSize)
            return;

        Tile tile = GameData.map[GameData.currentLayer].tiles[tilePosition.X, tilePosition.Y];
        // Tiles with no texture yet, because ShowMap has not drawn them, are skipped.
        if (!textureMap.ContainsKey(tile))
            return;

        UpdateMap(tile, textureMap[tile]);
    }

    // Build robot tile lookup once per refresh
    private Dictionary<Vector2I, List<Robot>> BuildVisibleRobots()
    {
        Dictionary<Vector2I, List<Robot>> visibleRobots = new();
        foreach (Robot robot in GameData.robots)
        {
            if (!robot.showOnMap)
                continue;

            // A robot is placed on the tile of its nearest pathfinding point, whose Y is the layer
            // and whose X and Z give the grid column and row.
            Vector3I currentPoint = Pathfinding.GetClosestStartPoint(robot.Position);
            if (currentPoint.Y != GameData.currentLayer)
                continue;

            Vector2I tilePosition = new(currentPoint.X, currentPoint.Z);
            if (!visibleRobots.ContainsKey(tilePosition))
                visibleRobots.Add(tilePosition, new List<Robot>());

            visibleRobots[tilePosition].Add(robot);
        }
        return visibleRobots;
    }

    private List<Robot> GetRobotsOnTile(Dictionary<Vector2I, List<Robot>> visibleRobots, Vector2I tilePosition)
    {
        // Unoccupied tiles get an empty list, so callers can test Count without a null check.
        if (!visibleRobots.ContainsKey(tilePosition))
            return new List<Robot>();

        return visibleRobots[tilePosition];
    }

    private void ClearGrid()
    {
        foreach (Node child in grid.GetChildren())
        {
            // Removing the child takes it out of the layout at once, while QueueFree only frees it
            // at the end of the frame.
            grid.RemoveChild(child);
            child.QueueFree();
        }
    }

    private Label CreateHeaderLabel(int x, int z)
    {
        Label label = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };

        // The corner cell shows the axis directions; the top row labels X values and the left
        // column labels Z values.
        if (z == -1 && x == -1)
            label.Text = "↓ Z | → X";
        else if (z == -1)
            label.Text = x.ToString();
        else
            label.Text = z.ToString();

        return label;
    }

    private TextureRect CreateTileTexture(Tile tile, List<Robot> robotsOnTile)
    {
        TextureRect textureRect = new TextureRect
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            StretchMode = TextureRect.StretchModeEnum.Scale
        };

        UpdateTileTexture(tile, textureRect, robotsOnTile);

        return textureRect;
    }

    private void OnTileVisited(object sender, EventArgs e)
    {
        if (sender is not Tile tile)
            return;
        // Visits to tiles that were never drawn, such as tiles on another layer, are ignored.
        if(textureMap.TryGetValue(tile, out TextureRect texture))
            UpdateMap(tile, texture);
    }

    public void UpdateMap(Tile tile, TextureRect texture)
    {
        if (!GodotObject.IsInstanceValid(texture))
            return;

        // The robot lookup is rebuilt here instead of reusing the snapshot, so a visit repaint
        // reflects current positions even between polls; GridPosition serves as the (X, Z) key.
        UpdateTileTexture(tile, texture, GetRobotsOnTile(BuildVisibleRobots(), tile.GridPosition));
    }

    private void UpdateTileTexture(Tile tile, TextureRect texture, List<Robot> robotsOnTile)
    {
        Texture2D tileTexture;
        string tileTooltip;
        // Debug mode reveals unexplored tiles.
        if (!tile.wasVisited && !GameData.debugMode)
        {
            tileTexture = GenerateTexture(TileTextureSize, new Color(0f, 0f, 0f, 1f));
            tileTooltip = "Not explored";
        }
        else if (tile.containsResource)
        {
            tileTexture = ResourceDistributor.resources[tile.resource.name];
            tileTooltip = tile.resource.item.GetReadableName() + GetPositionTooltip(tile);
        }
        else
        {
            // A fully transparent 32 by 32 texture, so the panel background shows through visited
            // empty tiles.
            tileTexture = GenerateTexture(TileTextureSize, new Color(0f, 0f, 0, 0f));
            tileTooltip = "";
        }

        if (robotsOnTile.Count > 0)
        {
            // The bordered result is a new ImageTexture, assigned only to this tile's TextureRect.
            tileTexture = AddBorder(tileTexture, UIStyle.GetBorderColor(), RobotBorderWidth);
            // The separator is added only after existing text: a visited empty tile gives
            // "Robots:\r- Name", while a resource tile appends "\rRobots:" after its name and
            // position.
            tileTooltip += GetRobotTooltip(robotsOnTile, tileTooltip.Length > 0);
        }

        texture.Texture = tileTexture;
        texture.TooltipText = tileTooltip;
    }

    public Texture2D GenerateTexture(int size, Color fillColor)
    {
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        image.Fill(fillColor);
        return ImageTexture.CreateFromImage(image);
    }

    public Texture2D AddBorder(Texture2D texture, Color borderColor, int borderWidth)
    {
        if(texture == null)
            return null;
        if (borderWidth <= 0)
            return texture;

        Image image = texture.GetImage();
        if(image == null)
            return texture;
        if(image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);

        int width = image.GetWidth();
        int height = image.GetHeight();

        // The border is clamped to half the shorter side, so a 32 by 32 image keeps width 2 while
        // a 3 by 3 image gets width 1.
        int currentBorderWidth = Math.Min(borderWidth, Math.Min(width, height) / 2);

        // Top and bottom
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < currentBorderWidth; y++)
            {
                image.SetPixel(x, y, borderColor); // top
                image.SetPixel(x, height - 1 - y, borderColor); // bottom
            }
        }

        // Left and Right
        for (int y = currentBorderWidth; y < height - currentBorderWidth; y++)
        {
            for (int x = 0; x < currentBorderWidth; x++)
            {
                image.SetPixel(x, y, borderColor); // left
                image.SetPixel(width - 1 - x, y, borderColor); // right
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    private string GetPositionTooltip(Tile tile)
    {
        // Lines are separated with "\r"; Y shows the layer, while Z comes from GridPosition.Y,
        // which holds the tile's Z coordinate.
        return $"\r" +
                $"(X: {tile.GridPosition.X}," +
                $"Y: {GameData.currentLayer}," +
                $"Z: {tile.GridPosition.Y})";
    }

    private string GetRobotTooltip(List<Robot> robotsOnTile, bool addSeparator)
    {
        string robotTooltip = addSeparator ? "\rRobots:" : "Robots:";
        foreach (var robot in robotsOnTile)
            robotTooltip += "\r- " + robot.Name;
        return robotTooltip;
    }
}
