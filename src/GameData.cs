/*
 * Holds the game's shared state as public static fields that other classes read and write
 * directly. ResetRunState puts per-run values back to their starting defaults, and
 * RebuildRobotStatsFromResearch derives robot stats from the research entries marked as
 * researched. The two Has... checks answer whether the player can still get a robot.
 */
using System.Collections.Generic;
using System;
using Godot;

public class GameData {
	public static Boolean debugMode = false;

	// World settings
	public static Random rand = new(seed);
	public static Int32 currentLayer = 0;
	public static Int32 visibleLayer = 0;
	public static Int32 lowestLayer = 0;
	public static Layer[] map;
	public static Dictionary<Int32, List<Ingredient>> gateUnlocks;
	public static Boolean canMove = true;
	public static Int32 maxRobotCount = 10;

	// Robot settings
	public static List<Robot> robots = new();
	public static Single robotSpeed = 10;
	public static Single tileWidth = 6;
	public static Single tileHeight = 4;

	// Research, Items
	public static Dictionary<String, Research> availableResearch = ResourceLoader.LoadResearch();
	public static SortedDictionary<String, ItemData> availableItems = ResourceLoader.LoadItems();

	// Survival
	public static SurvivalState survival = new SurvivalState();

	// robot stats based on current research
	public static RobotStats robotStats = new RobotStats();
	// Functions
	public static void ResetRunState() {
		// These match the field initializers, and maxRobotCount 10 must stay in step with the base
		// cap in RebuildRobotStatsFromResearch.
		ruinSize = 10;
		layerSize = 20;
		// A fresh Random built from the current seed repeats generation for the same seed; seed
		// itself is not reset here.
		rand = new Random(seed);
		survival = new SurvivalState();
		robotStats = new RobotStats();
		inventory = new Inventory();
		// Reloading research from the asset file discards all research progress, so saved research
		// has to be applied after this call.
		availableResearch = ResourceLoader.LoadResearch();
		// With map null, SaveGameDataApplier skips saved layers, so the map has to be rebuilt
		// before saved layers are applied.
		map = null;
		robots.Clear();

		currentLayer = 0;
		visibleLayer = 0;
		lowestLayer = 0;
		maxRobotCount = 10;
		canMove = true;
		isPaused = false;
	}

	public static void RebuildRobotStatsFromResearch() {
		robotStats = new RobotStats();
		// Starting from fresh stats and the base cap keeps repeated calls from stacking effects.
		maxRobotCount = 10;

		foreach (Research research in availableResearch.Values) {
			if (research.state != ResearchState.RESEARCHED) {
				continue;
			}

			robotStats.Apply(research.data.Effects);
		}
	}

	public static Boolean HasSpawnableRobotInInventory() {
		foreach (Item item in inventory.items) {
			// An item counts only if its id is a robot type in robotStats and at least one is
			// held.
			if (robotStats.RobotTypes.ContainsKey(item.data.Id) && item.currentAmount > 0) {
				return true;
			}
		}

		return false;
	}

	public static Boolean HasNoRobotRecovery() {
		// True only with zero robots and no spawnable robot item, e.g. 0 robots and every robot
		// item at amount 0.
		return robots.Count <= 0 && !HasSpawnableRobotInInventory();
	}

	// Menu
	public static Boolean loadSaveOnStart = false;
	public static Boolean showTutorial = true;
	public static Boolean isPaused = false;

	// settings
	public static Color primaryColor = new Color("#276ac2");
	public static Color lightColor = new Color("#7efff5");

	public static Int32 screenMode = 2;
	public static Single soundVolume = .8f;

	public static Int32 ruinSize = 10;
	public static Int32 layerSize = 20;
	public static Int32 seed = 12345;
	
	public static Inventory inventory = new();
}
