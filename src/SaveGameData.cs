/*
 * Defines the plain data shapes of a save game and two static classes that move state between
 * those shapes and GameData. SaveGameDataFactory reads the live static state into a SaveGameData
 * tree, and SaveGameDataApplier writes such a tree back into GameData, the survival state,
 * research entries, layer tiles and window settings. The applier only updates objects that already
 * exist, skipping unknown ids and out-of-range levels or tiles, so the map has to be built and
 * research loaded before it runs. Robots are captured by the factory but not restored by
 * ApplyWorldData.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// System.Text.Json maps these public properties by name, so renaming one stops existing save files
/// from filling it.
/// </summary>
public class SaveGameData {
	public Int32 Seed { get; set; }
	public Int32 CurrentLayer { get; set; }
	public Int32 VisibleLayer { get; set; }
	public Int32 LowestLayer { get; set; }
	public Int32 MaxRobotCount { get; set; }
	public Boolean CanMove { get; set; }

	public SettingsSaveData Settings { get; set; }

	public SurvivalSaveData Survival { get; set; }

	public List<ItemSaveData> Inventory { get; set; }
	public List<ResearchSaveData> Research { get; set; }
	public List<LayerSaveData> Layers { get; set; }
	public List<RobotSaveData> Robots { get; set; }
}

public class SettingsSaveData {
	public Int32 ScreenMode { get; set; }
	public Single SoundVolume { get; set; }
	/// <summary>
	/// The light color is split into four float channels, which ApplySettingsData rebuilds into a
	/// Color.
	/// </summary>
	public Single LightColorR { get; set; }
	public Single LightColorG { get; set; }
	public Single LightColorB { get; set; }
	public Single LightColorA { get; set; }
}

public class SurvivalSaveData {
	public Single Hunger { get; set; }
	public Single Thirst { get; set; }
	public Single Energy { get; set; }
	
	public Boolean IsDead { get; set; }
	public String DeathReason { get; set; }
	public String CurrentStatus { get; set; }
	public Double ElapsedSeconds { get; set; }
}

public class ItemSaveData {
	public String Id { get; set; }
	public Int32 Amount { get; set; }
}

public class ResearchSaveData {
	public String Id { get; set; }
	/// <summary>
	/// With default serializer options an enum is written as its number, so reordering
	/// ResearchState members changes what saved states mean.
	/// </summary>
	public ResearchState State { get; set; }
	public Double ElapsedResearchTime { get; set; }
	public Boolean PaidResources { get; set; }
}

public class LayerSaveData {
	public Int32 Level { get; set; }
	public Boolean IsGateOpen { get; set; }
	public Boolean HasContentGenerated { get; set; }
	public List<Ingredient> GateIngredients { get; set; }
	public List<String> CurrentResources { get; set; }
	public List<TileSaveData> Tiles { get; set; }
}

/// <summary>
/// X and Y index the layer's tile grid, and the applier checks them against GameData.layerSize.
/// </summary>
public class TileSaveData {
	public Int32 X { get; set; }
	public Int32 Y { get; set; }
	public String CollapsedMesh { get; set; }
	public Boolean ContainsLight { get; set; }
	public Boolean ContainsDecoration { get; set; }
	public Boolean ContainsResource { get; set; }
	public Boolean WasVisited { get; set; }
	public ResourceSaveData Resource { get; set; }
}

public class ResourceSaveData {
	public String Name { get; set; }
	public Int32 CurrentAmount { get; set; }
	public Int32 MaxAmount { get; set; }
	public Boolean IsEndless { get; set; }
	public Single ExtractionSpeed { get; set; }
	public Double TimeSinceLastExtraction { get; set; }
}

public class RobotSaveData {
	public String Name { get; set; }
	public String CurrentProgram { get; set; }
	public String CurrentMessage { get; set; }
	public String RobotType { get; set; }
	public Single X { get; set; }
	public Single Y { get; set; }
	public Single Z { get; set; }
	
	// Durability & Progression
	public Single Heat { get; set; }
	public Single Maintenance { get; set; }
	public Boolean IsCoolingDown { get; set; }
	public Boolean IsBroken { get; set; }
}

public static class SaveGameDataApplier {
	public static void ApplyWorldData(SaveGameData saveGame) {
		// A null save leaves all state untouched.
		if (saveGame == null) {
			return;
		}

		// Only the stored seed changes; rand is not rebuilt here.
		GameData.seed = saveGame.Seed;
		GameData.currentLayer = saveGame.CurrentLayer;
		GameData.visibleLayer = saveGame.VisibleLayer;
		GameData.lowestLayer = saveGame.LowestLayer;
		GameData.maxRobotCount = saveGame.MaxRobotCount;
		GameData.canMove = saveGame.CanMove;

		// Research comes before layers and rebuilds robot stats; layers need GameData.map to exist
		// already.
		ApplySettingsData(saveGame.Settings);
		ApplySurvivalData(saveGame.Survival);
		ApplyInventoryData(saveGame.Inventory);
		ApplyResearchData(saveGame.Research);
		ApplyLayerData(saveGame.Layers);
	}

	private static void ApplySurvivalData(SurvivalSaveData survival) {
		if (survival == null) {
			return;
		}

		GameData.survival.hunger = survival.Hunger;
		GameData.survival.thirst = survival.Thirst;
		GameData.survival.energy = survival.Energy;
		
		GameData.survival.isDead = survival.IsDead;
		// Null strings from the file become empty strings.
		GameData.survival.deathReason = survival.DeathReason ?? "";
		GameData.survival.currentStatus = survival.CurrentStatus ?? "";
		GameData.survival.elapsedSeconds = survival.ElapsedSeconds;
	}

	private static void ApplySettingsData(SettingsSaveData settings) {
		if (settings == null) {
			return;
		}

		GameData.screenMode = settings.ScreenMode;
		GameData.soundVolume = settings.SoundVolume;

		GameData.lightColor = new Color(
			settings.LightColorR,
			settings.LightColorG,
			settings.LightColorB,
			settings.LightColorA
		);

		// Settings take effect on the window, sound and lights right away, not only in stored
		// fields.
		ApplyScreenMode(settings.ScreenMode);
		SoundManager.SetMasterVolume(settings.SoundVolume);
		LightHandler.RedrawLights(GameData.lightColor);
	}

	private static void ApplyScreenMode(Int32 screenMode) {
		// 0 is fullscreen with a border, 1 is windowed, 2 is borderless fullscreen (the GameData
		// default), and any other value falls back to windowed.
		switch (screenMode) {
			case 0:
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				break;

			case 1:
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				break;

			case 2:
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);
				break;
			
			default:
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				break;
		}
	}

	private static void ApplyInventoryData(List<ItemSaveData> savedItems) {
		// The inventory is replaced even when no list was saved, so a save without one loads with
		// an empty inventory.
		GameData.inventory = new Inventory();

		if (savedItems == null) {
			return;
		}

		foreach (ItemSaveData savedItem in savedItems) {
			// Ids that are not defined in the loaded recipe data are dropped.
			if (!GameData.availableItems.ContainsKey(savedItem.Id)) {
				continue;
			}

			ItemData itemData = GameData.availableItems[savedItem.Id];
			// Each saved stack is added as a new Item that points at the shared ItemData, with the
			// saved amount.
			GameData.inventory.AddItem(new Item {
				data = itemData
			}, savedItem.Amount);
		}
	}

	private static void ApplyResearchData(List<ResearchSaveData> savedResearch) {
		if (savedResearch == null) {
			return;
		}

		// Unknown ids are skipped, and research entries absent from the save keep their current
		// state.
		foreach (ResearchSaveData savedItem in savedResearch) {
			if (!GameData.availableResearch.ContainsKey(savedItem.Id)) {
				continue;
			}

			Research research = GameData.availableResearch[savedItem.Id];
			
			research.state = savedItem.State;
			research.elapsedResearchTime = savedItem.ElapsedResearchTime;
			research.paidResources = savedItem.PaidResources;
    	}
    
    	// Recomputes stats so restored research effects apply; this is skipped when no research
    	// list was saved.
    	GameData.RebuildRobotStatsFromResearch();
	}

	private static void ApplyLayerData(List<LayerSaveData> savedLayers) {
		// If the map has not been built, all saved layer state is ignored.
		if (savedLayers == null || GameData.map == null) {
			return;
		}

		foreach (LayerSaveData savedLayer in savedLayers) {
			// Level is used as an array index, so with 10 layers a level of 10 or -1 is skipped.
			if (savedLayer.Level < 0 || savedLayer.Level >= GameData.map.Length) {
				continue;
			}

			Layer layer = GameData.map[savedLayer.Level];

			layer.isGateOpen = savedLayer.IsGateOpen;
			layer.hasContentGenerated = savedLayer.HasContentGenerated;
			// Null lists become empty lists so later code can iterate them.
			layer.gateIngredients = savedLayer.GateIngredients ?? new List<Ingredient>();
			layer.currentResources = savedLayer.CurrentResources ?? new List<string>();

			ApplyTileData(layer, savedLayer.Tiles);
		}
	}

	private static void ApplyTileData(Layer layer, List<TileSaveData> savedTiles) {
		if (savedTiles == null) {
			return;
		}

		foreach (TileSaveData savedTile in savedTiles) {
			// Tiles outside 0..layerSize-1 are skipped, e.g. with layerSize 20 an X of 20 is
			// dropped; layer.tiles must be at least that large in both dimensions.
			if (
				savedTile.X < 0 ||
				savedTile.X >= GameData.layerSize ||
				savedTile.Y < 0 ||
				savedTile.Y >= GameData.layerSize
			) {
				continue;
			}

			Tile tile = layer.tiles[savedTile.X, savedTile.Y];

			tile.collapsedMesh = savedTile.CollapsedMesh;
			tile.containsLight = savedTile.ContainsLight;
			tile.containsDecoration = savedTile.ContainsDecoration;
			tile.containsResource = savedTile.ContainsResource;
			tile.wasVisited = savedTile.WasVisited;

			tile.resource =
				savedTile.Resource == null
					? null
					: GameResource.FromSaveData(savedTile.Resource);

			// Content shows for visited tiles, and for a gate tile while its layer's gate is
			// closed; an unvisited gate stays visible until the gate opens.
			tile.ContentNode.Visible =
				savedTile.WasVisited ||
				(tile.collapsedMesh == "gate" && !layer.isGateOpen);
		}
	}
}

public static class SaveGameDataFactory {
	public static SaveGameData CreateSaveData() {
		return new SaveGameData {
			Seed = GameData.seed,
			CurrentLayer = GameData.currentLayer,
			VisibleLayer = GameData.visibleLayer,
			LowestLayer = GameData.lowestLayer,
			MaxRobotCount = GameData.maxRobotCount,
			CanMove = GameData.canMove,
			Settings = CreateSettingsSaveData(),
			Survival = CreateSurvivalSaveData(),
			Inventory = CreateInventorySaveData(),
			Research = CreateResearchSaveData(),
			Layers = CreateLayerSaveData(),
			Robots = CreateRobotSaveData()
		};
	}

	/// <summary>
	/// Reuses the settings, survival and inventory objects and leaves research, layers and robots
	/// as empty lists, because SaveGameManager writes those to their own files.
	/// </summary>
	public static SaveGameData CreateCoreSaveData(SaveGameData saveGame) {
		return new SaveGameData {
			Seed = saveGame.Seed,
			CurrentLayer = saveGame.CurrentLayer,
			VisibleLayer = saveGame.VisibleLayer,
			LowestLayer = saveGame.LowestLayer,
			MaxRobotCount = saveGame.MaxRobotCount,
			CanMove = saveGame.CanMove,
			Settings = saveGame.Settings,
			Survival = saveGame.Survival,
			Inventory = saveGame.Inventory,
			Research = new List<ResearchSaveData>(),
			Layers = new List<LayerSaveData>(),
			Robots = new List<RobotSaveData>()
		};
	}

	private static SurvivalSaveData CreateSurvivalSaveData() {
		return new SurvivalSaveData {
			Hunger = GameData.survival.hunger,
			Thirst = GameData.survival.thirst,
			Energy = GameData.survival.energy,
			
			IsDead = GameData.survival.isDead,
			DeathReason = GameData.survival.deathReason,
			CurrentStatus = GameData.survival.currentStatus,
			ElapsedSeconds = GameData.survival.elapsedSeconds
		};
	}

	private static SettingsSaveData CreateSettingsSaveData() {
		return new SettingsSaveData {
			ScreenMode = GameData.screenMode,
			SoundVolume = GameData.soundVolume,
			LightColorR = GameData.lightColor.R,
			LightColorG = GameData.lightColor.G,
			LightColorB = GameData.lightColor.B,
			LightColorA = GameData.lightColor.A
		};
	}

	private static List<ItemSaveData> CreateInventorySaveData() {
		List<ItemSaveData> itemsToSave = new List<ItemSaveData>();

		foreach (Item item in GameData.inventory.items) {
			itemsToSave.Add(new ItemSaveData {
				Id = item.data.Id,
				Amount = item.currentAmount
			});
		}

		return itemsToSave;
	}

	private static List<ResearchSaveData> CreateResearchSaveData() {
		List<ResearchSaveData> researchToSave = new List<ResearchSaveData>();

		foreach (Research research in GameData.availableResearch.Values) {
			researchToSave.Add(new ResearchSaveData {
				Id = research.data.Id,
				State = research.state,
				ElapsedResearchTime = research.elapsedResearchTime,
				PaidResources = research.paidResources
			});
		}

		return researchToSave;
	}

	private static List<LayerSaveData> CreateLayerSaveData() {
		List<LayerSaveData> layersToSave = new List<LayerSaveData>();

		if (GameData.map == null) {
			return layersToSave;
		}

		foreach (Layer layer in GameData.map) {
			// Map slots that are still null are skipped, so only existing layers are saved.
			if (layer == null) {
				continue;
			}

			// Gate and resource lists are copied into new lists, though the Ingredient elements
			// inside are shared.
			layersToSave.Add(new LayerSaveData {
				Level = layer.level,
				IsGateOpen = layer.isGateOpen,
				HasContentGenerated = layer.hasContentGenerated,
				GateIngredients = new List<Ingredient>(layer.gateIngredients),
				CurrentResources = new List<string>(layer.currentResources),
				Tiles = CreateTileSaveData(layer)
			});
		}

		return layersToSave;
	}

	private static List<TileSaveData> CreateTileSaveData(Layer layer) {
		List<TileSaveData> tilesToSave = new List<TileSaveData>();

		Tile[,] tiles = layer.tiles;

		// GetUpperBound is inclusive, hence the <= loops; for a 20-wide grid x runs 0 to 19.
		int maxX = tiles.GetUpperBound(0);
		int maxY = tiles.GetUpperBound(1);

		for (int x = tiles.GetLowerBound(0); x <= maxX; x++) {
			for (int y = tiles.GetLowerBound(1); y <= maxY; y++) {
				Tile tile = tiles[x, y];

				// Coordinates come from GridPosition, not the loop indices, and the applier uses
				// them as indices, so the two must agree.
				tilesToSave.Add(new TileSaveData {
					X = tile.GridPosition.X,
					Y = tile.GridPosition.Y,
					CollapsedMesh = tile.collapsedMesh,
					ContainsLight = tile.containsLight,
					ContainsDecoration = tile.containsDecoration,
					ContainsResource = tile.containsResource,
					WasVisited = tile.wasVisited,
					Resource = tile.resource == null ? null : tile.resource.CreateSaveData()
				});
			}
		}

		return tilesToSave;
	}

	private static List<RobotSaveData> CreateRobotSaveData() {
		List<RobotSaveData> robotsToSave = new List<RobotSaveData>();

		foreach (Robot robot in GameData.robots) {
			robotsToSave.Add(robot.CreateSaveData());
		}

		return robotsToSave;
	}
}
