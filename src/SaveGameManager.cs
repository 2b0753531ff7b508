using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

public static class SaveGameManager {
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
		WriteIndented = true
	};

	private const String SaveDirectory = "user://savegame";
	private const String GameDataPath = "user://savegame/gamedata.json";
	private const String RobotsPath = "user://savegame/robots.json";
	private const String ResearchPath = "user://savegame/research.json";
	private const String LayerPrefix = "user://savegame/layer_";
	private const String JsonExtension = ".json";

	public static Boolean SaveExists() {
		return FileAccess.FileExists(GameDataPath);
	}

	public static void SaveGame() {
		SaveGameData saveGame = CreateSaveData();

		CreateSaveDirectory();
		// Old layer files are deleted first, so a level missing from the current map does not come
		// back on load.
		ClearOldLayerFiles();

		SaveJson(
			GameDataPath,
			SaveGameDataFactory.CreateCoreSaveData(saveGame)
		);

		SaveJson(
			RobotsPath,
			saveGame.Robots
		);

		SaveJson(
			ResearchPath,
			saveGame.Research
		);

		foreach (LayerSaveData layer in saveGame.Layers) {
			SaveJson(
				GetLayerPath(layer.Level),
				layer
			);
		}
	}

	public static SaveGameData LoadSaveData() {
		if (!SaveExists()) {
			return null;
		}

		// A null core record aborts the whole load.
		SaveGameData saveGame = LoadJson<SaveGameData>(GameDataPath);

		if (saveGame == null) {
			return null;
		}
		
		// Missing or null robot and research files become empty lists instead of failing the load.
		saveGame.Robots = LoadJson<List<RobotSaveData>>(RobotsPath) ?? new List<RobotSaveData>();
		saveGame.Research = LoadJson<List<ResearchSaveData>>(ResearchPath) ?? new List<ResearchSaveData>();
		saveGame.Layers = LoadLayerSaveData();

		return saveGame;		
	}

	public static SaveGameData CreateSaveData() {
		return SaveGameDataFactory.CreateSaveData();
	}

	public static void ApplyWorldData(SaveGameData saveGame) {
		SaveGameDataApplier.ApplyWorldData(saveGame);
	}

	private static List<LayerSaveData> LoadLayerSaveData() {
		List<LayerSaveData> layers = new List<LayerSaveData>();

		// Only levels 0 to ruinSize-1 are probed, using the current GameData.ruinSize, which is
		// not part of the save.
		for (Int32 level = 0; level < GameData.ruinSize; level++) {
			String layerPath = GetLayerPath(level);

			if (!FileAccess.FileExists(layerPath)) {
				continue;
			}

			LayerSaveData layerData = LoadJson<LayerSaveData>(layerPath);

			if (layerData != null) {
				layers.Add(layerData);
			}
		}

		return layers;
	}

	private static String GetLayerPath(Int32 level) {
		return LayerPrefix + level + JsonExtension;
	}

	private static void CreateSaveDirectory() {
		DirAccess.MakeDirRecursiveAbsolute(SaveDirectory);
	}

	private static void ClearOldLayerFiles() {
		DirAccess directory = DirAccess.Open(SaveDirectory);

		if (directory == null) {
			return;
		}
		
		directory.ListDirBegin();

		while (true) {
			String fileName = directory.GetNext();

			if (fileName == "") {
				break;
			}

			if (directory.CurrentIsDir()) {
				continue;
			}

			// Only layer_*.json files are removed; the core, robot and research files stay and are
			// overwritten.
			if (fileName.StartsWith("layer_") && fileName.EndsWith(JsonExtension)) {
				directory.Remove(fileName);
			}
		}

		directory.ListDirEnd();
	}

	private static void SaveJson<T>(String path, T data) {
		String json = JsonSerializer.Serialize(data, JsonOptions);

		using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Write);

		// A failed open drops the data without error.
		if (file == null) {
			return;
		}

		file.StoreString(json);
		file.Flush();
	}

	private static T LoadJson<T>(String path) {
		if (!FileAccess.FileExists(path)) {
			// A missing file gives default, which is null for the reference types loaded here.
			return default;
		}

		using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Read);

		if (file == null) {
			return default;
		}

		return JsonSerializer.Deserialize<T>(file.GetAsText());
	}
}
