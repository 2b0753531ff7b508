/*
 * Builds and drives the layered world at startup. It optionally loads a save, then turns tile
 * template nodes into shared meshes and placeholder transforms and generates every layer in order.
 * Gate rules, saved data and the pathfinding graph are applied next, then the visible layer is
 * rendered and robots are spawned. Each frame, the layer_up and layer_down inputs change the
 * current layer, which is redrawn through one shared multimesh per tile mesh. Tile content is
 * scattered at random the first time a layer is shown.
 */
using Godot;
using System.Collections.Generic;

public partial class World : Node3D
{
	/// <summary>
	/// Loaded in the field initializer, so it is ready before _Ready runs.
	/// </summary>
	private PackedScene layerPrefab = ResourceLoader.LoadLayerPrefab();

	public Dictionary<string, MeshInstance3D> tileMeshes;
	public Dictionary<string, MeshInstance3D> contentMeshes;
	/// <summary>
	/// Keyed by tile mesh key like tileMeshes; BuildRenderData looks tiles up by collapsedMesh, so
	/// every collapsed mesh key must appear here.
	/// </summary>
	public Dictionary<string, List<Placeholder>> tilePlaceholders;
	/// <summary>
	/// Replaced in _Ready by CreateMultiMeshes.
	/// </summary>
	private Dictionary<string, MultiMeshInstance3D> multiMeshes = new();
	private Dictionary<string, Mesh> meshLibrary = new();
	private MultiMeshHandler multiMeshHandler;

    public override void _Ready()
    {
		var loadSave = GameData.loadSaveOnStart && SaveGameManager.SaveExists();
		SaveGameData saveData = loadSave ? SaveGameManager.LoadSaveData() : null;

		if (saveData != null)
		{
			// The seed is copied before ResetRunState and generation run, so any of those steps
			// that read GameData.seed see the saved value.
			GameData.seed = saveData.Seed;
		}

		// run state first, then worldgen
		GameData.ResetRunState();

		// generate the world
		WFC.FillAdjacencies();
		tileMeshes = ResourceLoader.LoadTiles();
		contentMeshes = ResourceLoader.LoadDecorations();
		tilePlaceholders = new Dictionary<string, List<Placeholder>>();
		foreach (var tilePair in tileMeshes) {
			tilePlaceholders[tilePair.Key] = new List<Placeholder>();
			// The foreach cast requires every child of a tile template to be a Node3D. Only its
			// name and local transform are kept before the template is freed.
			foreach (Node3D placeholder in tilePair.Value.GetChildren()) {
				tilePlaceholders[tilePair.Key].Add(new Placeholder(placeholder.Name, placeholder.Transform));
			}
			meshLibrary[tilePair.Key] = tilePair.Value.Mesh;
			tilePair.Value.QueueFree();
		}
		multiMeshes = CreateMultiMeshes(meshLibrary);
		multiMeshHandler = new MultiMeshHandler(multiMeshes);

		// Sized before GenerateWorld, which fills it index by index.
		GameData.map = new Layer[GameData.ruinSize];
		GenerateWorld();
		GateRequirementGenerator.ApplyGateRequirements(GameData.map);
		if (loadSave && saveData != null)
		{
			// Applied after generation and gate requirements, so saved world data overrides the
			// freshly generated state.
			SaveGameManager.ApplyWorldData(saveData);
		}
		// Built only after any saved world data is applied, so the graph starts from the final
		// map.
		Pathfinding.BuildAStarGraph();
		HandleRenderData(BuildRenderData(GameData.visibleLayer));
		if (loadSave && saveData != null)
		{
			SpawnSavedRobots(saveData.Robots);
		}
		else
		{
			SpawnDefaultRobot();
		}
		// Cleared so the save is read only on the first _Ready after the flag is set.
		GameData.loadSaveOnStart = false;
    }

	private Dictionary<string, MultiMeshInstance3D> CreateMultiMeshes(Dictionary<string, Mesh> meshLibrary)
{
    var multiMeshes = new Dictionary<string, MultiMeshInstance3D>();

    foreach (var entry in meshLibrary)
    {
        // One MultiMesh per mesh key; each instance is added as a child of this node so it renders
        // with the world.
        var multiMesh = new MultiMesh()
        {
            Mesh = entry.Value,
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D
        };

        var instance = new MultiMeshInstance3D()
        {
            Multimesh = multiMesh
        };

        AddChild(instance);
        multiMeshes[entry.Key] = instance;
    }

    return multiMeshes;
}

	public override void _Process(double delta)
    {
		UpdateGameLoop(delta);
    }

	public void UpdateGameLoop(double delta)
	{
		// Paused skips everything, survival included; canMove false still ticks survival but
		// blocks layer changes.
		if (GameData.isPaused)
		{
			return;
		}

		GameData.survival.Update(delta);

		if (!GameData.canMove)
		{
			return;
		}

		if (Input.IsActionJustPressed("layer_up"))
		{
			if (GameData.currentLayer > 0)
			{
				GameData.currentLayer--;
			}
		}
		if (Input.IsActionJustPressed("layer_down"))
		{
			// Going down needs a layer below and an open gate on the current layer. With ruinSize
			// 5, layer 4 never goes down.
			if (GameData.currentLayer < GameData.ruinSize - 1 && GameData.map[GameData.currentLayer].isGateOpen)
			{
				GameData.currentLayer++;
			}
		}

		// Redraws only when the layer really changed, not on every frame.
		if (GameData.currentLayer != GameData.visibleLayer)
		{
			ShowLayer(GameData.currentLayer);
		}
	}

	public void RefreshVisibleLayer()
	{
		ShowLayer(GameData.visibleLayer);
	}

	public void OpenGate(int layerIndex)
	{
		// Out-of-range indexes are ignored. Hidden layers pick up the open gate on their next
		// ShowLayer, because BuildRenderData reads isGateOpen every time.
		if (layerIndex < 0 || layerIndex >= GameData.map.Length)
		{
			return;
		}

		GameData.map[layerIndex].OpenGate();
		Pathfinding.UpdateGatePoint(layerIndex, true);
		if (layerIndex == GameData.visibleLayer)
		{
			RefreshVisibleLayer();
		}
	}

	private void SpawnDefaultRobot()
	{
		var robotPrefab = ResourceLoader.LoadRobotPrefab();
		Robot instance = (Robot)robotPrefab.Instantiate();
		instance.Name = "Robot #1";
		// Uses the start tile that SetupSpawn marks visited and lit.
		instance.Position = GameData.map[0].tiles[0, 0].Position;
		AddChild(instance);
		GameData.robots.Add(instance);
	}

	private void SpawnSavedRobots(List<RobotSaveData> savedRobots)
	{
		// A missing or empty robot list falls back to the default robot.
		if (savedRobots == null || savedRobots.Count == 0)
		{
			SpawnDefaultRobot();
			return;
		}

		foreach (RobotSaveData robotData in savedRobots)
		{
			var robotPrefab = ResourceLoader.LoadRobotPrefab();
			Robot instance = (Robot)robotPrefab.Instantiate();
			instance.LoadSaveData(robotData);
			AddChild(instance);
			GameData.robots.Add(instance);
		}
	}

	private void GenerateWorld()
	{
		for (int i = 0; i < GameData.ruinSize; i++)
		{
			Layer layer = (Layer)layerPrefab.Instantiate();
			AddChild(layer);
			if (i == 0)
			{
				layer.SetupLayer(GameData.layerSize, i, tileMeshes);
			}
			else
			{
				// Layers after the first get the previous layer's gateCoordinate, so layers must
				// be built in order with map[i-1] already stored.
				layer.SetupLayer(GameData.layerSize, i, tileMeshes, GameData.map[i-1].gateCoordinate);
			}
			GameData.map[i] = layer;
		}
		SetupSpawn();
	}

	private void ShowLayer(int layer)
	{
		// The old layer's decorations are cleared before the new one is built. visibleLayer
		// changes last, so it still names the old layer during the rebuild.
		GameData.map[GameData.visibleLayer].ClearDecorations();

		HandleRenderData(BuildRenderData(layer));
		GameData.visibleLayer = layer;
	}

	private void SetupSpawn()
	{
		// The start tile counts as lit and decorated before any content is scattered, so the
		// random loops skip it for those two, but it can still receive a resource.
		GameData.map[0].tiles[0, 0].wasVisited = true;
		GameData.map[0].tiles[0, 0].containsDecoration = true;
		GameData.map[0].tiles[0, 0].containsLight = true;
		GameData.map[0].tiles[0, 0].containsResource = false;
		GameData.map[0].tiles[0, 0].ContentNode.Visible = true;
	}

	private List<TileRenderData> BuildRenderData(int layerIndex)
	{
		List<TileRenderData> renderDataList = new();
		Layer currentLayer = GameData.map[layerIndex];
		currentLayer.ClearDecorations();

		for (int i = 0; i < GameData.layerSize; i++)
		{
			for (int j = 0; j < GameData.layerSize; j++)
			{
				Tile tile = currentLayer.tiles[i, j];
				// An opened gate tile is left out, so it vanishes from the render.
				if (currentLayer.isGateOpen && tile.collapsedMesh == "gate")
				{
					// skip the gate tile once the gate is open
				}
				else
				{
					renderDataList.Add(new TileRenderData
					{
						Tile = tile,
						MeshKey = tile.collapsedMesh,
						Transform = new Transform3D(Basis.Identity, tile.Position),
						Placeholders = tilePlaceholders[tile.collapsedMesh]
					});
				}
			}
		}

		// Content is scattered once per layer, the first time it is shown, and kept afterwards.
		if (!currentLayer.hasContentGenerated)
		{
			DistributeTileContent(currentLayer);
			currentLayer.hasContentGenerated = true;
		}

		return renderDataList;
	}

	private void DistributeTileContent(Layer layer)
	{
		int decorations = 0;
		int lights = 0;
		int resources = 0;
		// 3 * because many tiles can't display lights
		while (lights < GameData.layerSize * 3)
		{
			int x = GameData.rand.Next(GameData.layerSize);
			int y = GameData.rand.Next(GameData.layerSize);
			if (!CannotContainLight(layer.tiles[x, y]) && !layer.tiles[x, y].containsLight)
			{
				layer.tiles[x, y].containsLight = true;
				lights++;
			}
		}
		while (decorations < GameData.layerSize)
		{
			int x = GameData.rand.Next(GameData.layerSize);
			int y = GameData.rand.Next(GameData.layerSize);
			if (!layer.tiles[x, y].containsDecoration)
			{
				layer.tiles[x, y].containsDecoration = true;
				decorations++;
			}
		}
		while (resources < GameData.layerSize)
		{
			int x = GameData.rand.Next(GameData.layerSize);
			int y = GameData.rand.Next(GameData.layerSize);
			if (!layer.tiles[x, y].containsResource)
			{
				layer.tiles[x, y].containsResource = true;
				layer.tiles[x, y].resource = new GameResource(ResourceDistributor.GetResource(layer.level));
				// One name is added for each resource placed.
				layer.currentResources.Add(layer.tiles[x, y].resource.name);
				resources++;
			}
		}
	}

	private bool CannotContainLight(Tile tile)
	{
		return tile.collapsedMesh == "junction" || tile.collapsedMesh == "gate";
	}

	private void HandleRenderData(List<TileRenderData> renderData)
	{
		// Positions all mesh instances first, then spawns each tile's content at that tile's
		// transform and placeholders.
		multiMeshHandler.Build(renderData);
		foreach (TileRenderData data in renderData)
		{
			data.Tile.SpawnContent(contentMeshes, data.Transform, data.Placeholders);
		}
	}
}
