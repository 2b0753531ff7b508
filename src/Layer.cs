/*
 * Builds one square layer of tiles by wave function collapse. A grid of Tile objects is created,
 * border cells and the spawn and gate cells are collapsed first, then the uncollapsed tile with
 * the fewest options is collapsed repeatedly while Propagate narrows its neighbours breadth-first.
 * A failed attempt resets every tile and is retried, and only afterwards are content nodes created
 * under the decorations root. SetupLayer must run after _Ready, since it adds children to
 * decorationRoot, and before ClearDecorations or OpenGate, which read tiles and their content
 * nodes.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Layer : Node3D
{
    public List<Ingredient> gateIngredients = new();
    private Node3D decorationRoot;

    public Tile[,] tiles;
    private int layerSize;
    public int level;

    /// <summary>
    /// Set when propagation or gate placement cannot be satisfied; only ResetLayer clears it, so a
    /// failed attempt stays failed until the grid is reset.
    /// </summary>
    private bool updateFailed;

    /// <summary>
    /// Sentinel returned by GetSmallestPossibilities when no uncollapsed tile remains; it lies
    /// outside any grid.
    /// </summary>
    private static readonly Vector2I NoPosition = new Vector2I(-100, -100);
    private const int MaxGenerationAttempts = 1000;
    public bool hasContentGenerated = false;

    public Vector2I gateCoordinate;
    public List<string> currentResources;
    public bool isGateOpen;

    public override void _Ready()
    {
        currentResources = new List<string>();
        decorationRoot = new Node3D { Name = "Decorations" };
        AddChild(decorationRoot);
    }

    public void ClearDecorations()
    {
        foreach (Tile tile in tiles)
        {
            var children = tile.ContentNode.GetChildren();
            foreach (var child in children)
            {
                // QueueFree defers deletion to the end of the frame; the tile's own content node
                // is kept, so new decorations can be added to it.
                child.QueueFree();
            }
        }
    }

    public void OpenGate()
    {
        isGateOpen = true;
        // gateCoordinate is set by GenerateNecessaryTiles, and hiding the content node leaves the
        // tile's collapsed mesh unchanged.
        var gateTile = tiles[gateCoordinate.X, gateCoordinate.Y];
        if(gateTile.ContentNode != null)
        {
            gateTile.ContentNode.Visible = false;
        }
    }

    public void SetupLayer(int layerSize, int level, Dictionary<string, MeshInstance3D> tileMeshes, Vector2I collapseOrigin = default)
    {

        this.layerSize = layerSize;
        this.level = level;

        tiles = new Tile[layerSize, layerSize];
        GenerateBaseStructure(tileMeshes);

        // Each failed attempt resets the grid before the next, so up to MaxGenerationAttempts + 1
        // attempts are made.
        int attempts = 0;
        do
        {
            if (GenerateLayer(collapseOrigin)) break;
            ResetLayer(tileMeshes);
            attempts++;
        }
        while (attempts <= MaxGenerationAttempts);

        CreateTileNodes();
    }

    private void GenerateBaseStructure(Dictionary<string, MeshInstance3D> tileMeshes)
    {
        float posX, posZ;
        // Layers stack downward, for example level 2 sits at y = -2 * tileHeight.
        float height = level * GameData.tileHeight * -1f;

        for (int x = 0; x < layerSize; x++)
        {
            posX = x * GameData.tileWidth;

            for (int z = 0; z < layerSize; z++)
            {
                posZ = z * GameData.tileWidth;
                Vector3 position = new Vector3(posX, height, posZ);

                var tile = new Tile();
                tile.SetMeshes(tileMeshes);
                tile.Position = position;
                tile.GridPosition = new Vector2I(x, z);
                tiles[x, z] = tile;
            }
        }
    }

    private void CreateTileNodes()
    {
        foreach (Tile tile in tiles)
        {
            // Only the gate tile's content node starts visible.
            Node3D tileNode = new Node3D { Position = tile.Position, Visible = tile.collapsedMesh != null && tile.collapsedMesh == "gate"};
            decorationRoot.AddChild(tileNode);
            tile.ContentNode = tileNode;
        }
    }

    private void ResetLayer(Dictionary<string, MeshInstance3D> tileMeshes)
    {
        // Without clearing this flag, the next GenerateLayer would fail even on a valid grid.
        this.updateFailed = false;
        for (int x = 0; x < layerSize; x++)
        {
            for (int z = 0; z < layerSize; z++)
            {
                tiles[x, z].Reset(tileMeshes);
            }
        }
    }

    private void GenerateBorder()
    {
        for (int x = 0; x < layerSize; x++)
        {
            for (int z = 0; z < layerSize; z++)
            {
                // On level 0 the corner (0, 0) is left open for the spawn tile placed in
                // GenerateNecessaryTiles.
                if (x == 0 && z == 0 && level == 0) continue;

                if (IsBorder(x, z))
                {
                    Tile tile = tiles[x, z];
                    List<string> possibilities = WFC.GetBorderPossibilities(x, z);
                    // A border cell with no border options is left for the main collapse loop.
                    if (possibilities.Count == 0) continue;
                    tile.Collapse(possibilities[GameData.rand.Next(possibilities.Count)]);
                    // Propagating after each border cell narrows the options of the border cells
                    // visited after it.
                    Propagate(new Vector2I(x, z));
                }
            }
        }
    }

    private bool IsBorder(int x, int z)
    {
        return x == 0 || z == 0 || x == layerSize - 1 || z == layerSize - 1;
    }

    // Generates spawn and gate positions
    private void GenerateNecessaryTiles()
    {
        // set spawn
        if (level == 0)
        {
            tiles[0, 0].Collapse("spawn");
            Propagate(new Vector2I(0, 0));
        }

        // set gate on a tile that is not collapsed yet
        int gateX, gateZ;
        // With no cell left that is uncollapsed and still allows "gate", the attempt fails and
        // is retried; otherwise random cells are drawn until one does.
        bool hasGateCell = false;
        foreach (Tile tile in tiles)
        {
            // The scan covers the whole grid so the random search below is only entered when it
            // can succeed.
            hasGateCell |= tile.collapsedMesh == null && tile.tileMeshes.ContainsKey("gate");
        }
        if (!hasGateCell)
        {
            updateFailed = true;
            return;
        }
        // This loop ends because at least one uncollapsed cell allowing a gate was found above.
        do
        {
            gateX = GameData.rand.Next(layerSize);
            gateZ = GameData.rand.Next(layerSize);
        } while (tiles[gateX, gateZ].collapsedMesh != null || !tiles[gateX, gateZ].tileMeshes.ContainsKey("gate"));

        tiles[gateX, gateZ].Collapse("gate");
        tiles[gateX, gateZ].containsDecoration = true;
        gateCoordinate = new Vector2I(gateX, gateZ);
        Propagate(gateCoordinate);
    }

    public bool GenerateLayer(Vector2I collapseOrigin)
    {
        int possibilitiesCounter = 0;
        GenerateBorder();
        GenerateNecessaryTiles();

        // Start at collapseOrigin if it is still open, otherwise at the most constrained tile.
        Vector2I collapsePos = tiles[collapseOrigin.X, collapseOrigin.Y].collapsedMesh == null ? collapseOrigin : GetSmallestPossibilities();

        while (true)
        {
            // From the checks below, "ERR" means the tile had no options left, "" means nothing
            // was collapsed, and any other value is the chosen mesh.
            string mesh = tiles[collapsePos.X, collapsePos.Y].Collapse("");

            // this is caused by a propagation error which causes 0 possible tile meshes to collapse
            if (mesh == "ERR") return false;

            // if the tile is collapsed
            if (mesh != "")
            {
                Propagate(collapsePos);
                if (updateFailed) break;

                collapsePos = GetSmallestPossibilities();
                if(collapsePos == NoPosition) break;
            }
            else
            {
                // The counter is never reset and collapsePos is unchanged here, so the same tile
                // is retried until layerSize² empty results accumulate, for example 25 on a 5×5
                // layer.
                possibilitiesCounter++;
                // a check to see if none of the tiles are collapsed
                if (possibilitiesCounter == layerSize * layerSize)
                {
                    return false;
                }
            }
        }
        // A fully collapsed grid is still rejected if WFC.IsMapConnected fails.
        return (!updateFailed && WFC.IsMapConnected(tiles, 1f));
    }

    private void Propagate(Vector2I startPos)
    {
        Queue<Vector2I> queue = new Queue<Vector2I>();
        queue.Enqueue(startPos);

        while (queue.Count > 0)
        {
            var currentPos = queue.Dequeue();
            var tile = tiles[currentPos.X, currentPos.Y];
            // A collapsed tile constrains neighbours only through its chosen mesh; an open tile
            // does so through every remaining option.
            HashSet<string> currentPossibilities = tile.collapsedMesh == null ? 
                new HashSet<string>(tile.tileMeshes.Keys) : 
                new HashSet<string> { tile.collapsedMesh };

            for (int i = 0; i < WFC.offsets2D.Length; i++)
            {
                var neighborPos = currentPos + WFC.offsets2D[i];
                // skips if neighborPos is out of bounds
                if (WFC.InBounds(neighborPos, layerSize))
                {
                    var neighbor = tiles[neighborPos.X, neighborPos.Y];
                    HashSet<string> newPossibilities = new HashSet<string>();
                    
                    // A neighbour option survives if at least one current option connects to it in
                    // direction dirs[i]; the break stops after the first match.
                    foreach (string neighborTile in neighbor.tileMeshes.Keys)
                    {
                        foreach (string currentTile in currentPossibilities)
                        {
                            if (WFC.CanConnect(currentTile, neighborTile, WFC.dirs[i], false))
                            {
                                newPossibilities.Add(neighborTile);
                                break;
                            }
                        }
                    }

                    // The return value counts removed options, with int.MaxValue treated as
                    // failure below.
                    int changes = neighbor.Propagate(newPossibilities);

                    // break if failure to update
                    if (changes == int.MaxValue)
                    {
                        updateFailed = true;
                        return;
                    }

                    // if there are any changes, then add to queue to update neighboring tiles
                    if (changes > 0)
                    {
                        // Only changed neighbours are queued, so propagation stops once option
                        // sets stabilise; a tile may be queued more than once.
                        queue.Enqueue(neighborPos);
                    }
                }
            }
        }
    }

    // tile with least amount of possible mesh collapses
    private Vector2I GetSmallestPossibilities()
    {
        var chosenPos = NoPosition;
        // The strict comparison below gives ties to the first tile in x-then-z order, and only
        // tiles with fewer than 100 options can be chosen.
        int count = 100; // some arbitrarily large amount

        for (int x = 0; x < layerSize; x++)
        {
            for (int z = 0; z < layerSize; z++)
            {
                if (tiles[x, z].collapsedMesh == null)
                {
                    int thisPossibilities = tiles[x, z].tileMeshes.Count;
                    if (thisPossibilities < count)
                    {
                        chosenPos = new Vector2I(x, z);
                        count = thisPossibilities;
                    }
                }
            }
        }

        return chosenPos;
    }

    public string DisplayGateIngredients()
    {
        string ingreds = "";
        foreach (Ingredient ingred in gateIngredients)
        {
            // Each entry ends with "\r"; an empty list yields an empty string.
            ingreds += $"{ItemData.GetReadableName(ingred.Item)} ({ingred.Amount})\r";
        }
        return ingreds;
    }
}
