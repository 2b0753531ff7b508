/*
 * Runs a fixed list of game checks as soon as this node enters the tree, prints a summary and
 * quits the engine with exit code 0 only when no check failed, or 1 otherwise. _Ready hands each
 * check to Run. Run resets the shared GameData run state first, counts a pass when the check
 * returns and a failure when it throws, and then frees every other child of the tree root. The
 * checks drive global GameData, save files, program nodes and whole game scenes directly. The
 * assertion helpers at the end report failure by throwing an Exception that carries a message.
 */
using System;
using System.Collections.Generic;
using Godot;

public partial class TestRunner : Node
{
    /// <summary>
    /// Number of checks that returned without throwing; it is printed in the summary.
    /// </summary>
    private int passedTests;
    /// <summary>
    /// Number of checks that threw; any value above zero turns the exit code into 1.
    /// </summary>
    private int failedTests;

    /// <summary>
    /// Godot calls this once the runner is in the tree. Every check runs synchronously inside this
    /// one call, one after another in the order listed, and the quit request comes only after the
    /// last check.
    /// </summary>
    public override void _Ready()
    {
        // Each Run call gets a label that is printed with the result and the check method to call.
        Run("Inventory adds, stacks and removes items", TestInventoryStacksAndRemovesItems);
        Run("Inventory crafting checks stacked totals", TestInventoryCanCraftAcrossStacks);
        Run("Survival consumes stored food and water", TestSurvivalConsumesFoodAndWater);
        Run("Survival grace period prevents early death", TestSurvivalGracePeriodPreventsEarlyDeath);
        Run("Survival death disables movement", TestSurvivalDeathDisablesMovement);
        Run("Robot research effects change robot stats", TestRobotResearchEffects);
        Run("Research completion applies effects once", TestResearchCompletionAppliesEffectsOnce);
        Run("Research execution pays resources and finishes", TestResearchExecutionPaysResourcesAndFinishes);
        Run("Research cannot start without resources", TestResearchCannotStartWithoutResources);
        Run("Inventory add failure keeps inventory unchanged", TestInventoryAddFailureKeepsInventoryUnchanged);
        Run("Saved scripts can be deleted", TestSavedScriptsCanBeDeleted);
        Run("Resource extraction and save data roundtrip", TestResourceSaveRoundtrip);
        Run("Endless resources extract slower", TestEndlessResourcesExtractSlower);
        Run("Robot save data roundtrip keeps robot state", TestRobotSaveRoundtrip);
        Run("Maintain node consumes matching gear", TestMaintainNodeConsumesMatchingGear);
        Run("Sacrifice node makes resource endless", TestSacrificeNodeMakesResourceEndless);
        Run("No robot recovery detects loss", TestNoRobotRecoveryDetectsLoss);
        Run("Robot item prevents no robot loss", TestRobotItemPreventsNoRobotLoss);
        Run("Save data captures and restores options", TestSaveDataRestoresOptions);
        Run("Save data captures and restores global state", TestSaveDataRestoresGlobalState);
        Run("Save data restores survival timer", TestSaveDataRestoresSurvivalTimer);
        Run("Split save files store and load data", TestSplitSaveFilesRoundtrip);
        Run("Split save files include one file per saved layer", TestSplitSaveFilesIncludeLayerFiles);
        Run("If node evaluates inventory comparisons", TestIfNodeEvaluatesInventoryComparisons);
        Run("While node reports false conditions", TestWhileNodeReportsFalseConditions);
        Run("For node stops after configured amount", TestForNodeStopsAfterConfiguredAmount);
        Run("Runtime node keeps editor id without sharing state", TestRuntimeNodeKeepsEditorIdWithoutSharingState);
        Run("Start node succeeds immediately", TestStartNodeSucceedsImmediately);
        Run("Split node connections restore both branches", TestSplitNodeConnectionsRestoreBothBranches);
        Run("Linear node connection restores next node", TestLinearNodeConnectionRestoresNextNode);
        Run("Paused world does not drain survival", TestPausedWorldDoesNotDrainSurvival);
        Run("Open gate hides gate content", TestOpenGateHidesGateContent);
        Run("Layer generation succeeds above threshold", TestLayerGenerationSuccessRate);
        Run("Item data readable names are stable", TestItemDataReadableNames);
        Run("Resource files load core game data", TestResourceFilesLoadCoreData);
        Run("Deep layers draw more than one resource", TestDeepLayersDrawSeveralResources);
        Run("Explore reaches the layer behind the open gate", TestExploreTargetsLowestOpenLayer);
        Run("Lights move toward their tile", TestLightMovesTowardTile);
        Run("World setup turns a text seed into the game seed", TestWorldSetupStartsWithTextSeed);
        Run("New game builds the ruin, a robot and the HUD", TestNewGameBuildsWorld);
        Run("Gate opens only after paying its ingredients", TestGateOpensAfterPayment);
        Run("Coding window runs a program on the robot", TestCodingWindowRunsProgram);
        Run("Coding window saves, loads and deletes scripts", TestCodingWindowScriptFiles);
        Run("Harvest, craft and explore nodes change world and inventory", TestWorkNodesChangeWorldAndInventory);
        Run("Map shows tiles and robots", TestMapShowsTilesAndRobots);
        Run("Robot list spawns and follows robots", TestRobotListSpawnsAndFollows);
        Run("Camera pans no further than the ruin's edges", TestCameraStopsAtRuinEdges);
        Run("Research graph pays and finishes a topic", TestResearchGraphFinishesTopic);
        Run("Inventory panel lists stacks and space", TestInventoryPanelListsStacks);
        Run("Options change settings and lights", TestOptionsChangeSettings);
        Run("Saved game loads from the main menu", TestSavedGameLoadsFromMenu);
        Run("Game over and tutorial panels", TestGameOverAndTutorial);

        // The totals are printed before quitting, so the log ends with one line that counts passes
        // and failures.
        GD.Print($"Tests passed: {passedTests}, failed: {failedTests}");
        // The exit code lets whatever launched the engine tell the outcome: 0 when failedTests
        // stayed at zero, 1 otherwise.
        GetTree().Quit(failedTests == 0 ? 0 : 1);
    }

    /// <summary>
    /// Wraps one check. An exception thrown by an assertion or by game code counts as a failure,
    /// and its message is printed. Because the exception is caught here, one failing check never
    /// stops the rest of the list.
    /// </summary>
    private void Run(string name, Action test)
    {
        try
        {
            // The reset comes before the check rather than after it, so each check starts from
            // fresh GameData even when the previous check threw half-way through.
            GameData.ResetRunState();
            test();
            // Reached only when test() returned without throwing.
            passedTests++;
            GD.Print("[PASS] " + name);
        }
        catch (Exception exception)
        {
            failedTests++;
            // PrintErr sends the failing check's name and exception message to the error output.
            GD.PrintErr("[FAIL] " + name + ": " + exception.Message);
        }
        finally
        {
            // Scenes a check added under the root are freed, even when the check failed.
            foreach (Node scene in GetTree().Root.GetChildren())
            {
                // The runner is itself a child of the root and must survive to run the remaining
                // checks and to quit.
                if (scene != this)
                {
                    // Free removes the node at once rather than at the end of the frame. The next
                    // check's AddScene therefore never finds the previous game still under the
                    // root. GetChildren returns an array, so freeing children during the loop does
                    // not disturb it.
                    scene.Free();
                }
            }
        }
    }

    /// <summary>
    /// Adding StackSize + 5 stones must fill one whole stack and start a second one. For example, a
    /// StackSize of 20 gives stacks of 20 and 5, 25 in total, and items.Count becomes 2 because it
    /// counts stacks, not kinds of item.
    /// </summary>
    private void TestInventoryStacksAndRemovesItems()
    {
        ItemData stoneData = GameData.availableItems["stone"];

        GameData.inventory.AddItem(new Item { data = stoneData }, stoneData.StackSize + 5);

        AssertEqual(stoneData.StackSize + 5, GameData.inventory.GetItemAmount("stone"), "stone amount");
        AssertEqual(2, GameData.inventory.items.Count, "stone stack count");

        // Removing exactly one stack's worth must succeed and leave 5 in total, whichever stack
        // the removal drew from.
        bool removed = GameData.inventory.TryRemoveItem("stone", stoneData.StackSize);

        AssertTrue(removed, "remove should succeed");
        AssertEqual(5, GameData.inventory.GetItemAmount("stone"), "remaining stone amount");
    }

    /// <summary>
    /// Checks that CanCraft adds up the amount over every stack of an item instead of looking at a
    /// single stack.
    /// </summary>
    private void TestInventoryCanCraftAcrossStacks()
    {
        ItemData stoneData = GameData.availableItems["stone"];
        // A StackSize of 5 splits the 8 stones into stacks of 5 and 3. The recipe for 8 then
        // passes only if the count is summed across both stacks.
        stoneData.StackSize = 5;
        GameData.inventory.AddItem(new Item { data = stoneData }, 8);

        List<Ingredient> recipe = new List<Ingredient>
        {
            new Ingredient { Item = "stone", Amount = 8 }
        };

        AssertTrue(GameData.inventory.CanCraft(recipe, 1), "crafting should see both stacks");
    }

    /// <summary>
    /// Hunger and thirst start at 30 with one mushroom and one water in stock. After a single 0.1
    /// second update, hunger must be above 60 and thirst above 65, and both items must be gone from
    /// the inventory.
    /// </summary>
    private void TestSurvivalConsumesFoodAndWater()
    {
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["mushroom"] }, 1);
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["water"] }, 1);
        GameData.survival.hunger = 30.0f;
        GameData.survival.thirst = 30.0f;

        GameData.survival.Update(0.1);

        AssertTrue(GameData.survival.hunger > 60.0f, "hunger should recover");
        AssertTrue(GameData.survival.thirst > 65.0f, "thirst should recover");
        AssertEqual(0, GameData.inventory.GetItemAmount("mushroom"), "mushroom consumed");
        AssertEqual(0, GameData.inventory.GetItemAmount("water"), "water consumed");
    }

    /// <summary>
    /// With the grace period off, a nearly empty energy value must lead to death during one update.
    /// </summary>
    private void TestSurvivalDeathDisablesMovement()
    {
        GameData.canMove = true;
        GameData.survival.gracePeriodEnabled = false;
        // The check expects energy of 0.01 to run out within the 2 second step. That must set
        // isDead and clear the global canMove flag.
        GameData.survival.energy = 0.01f;

        GameData.survival.Update(2.0);

        AssertTrue(GameData.survival.isDead, "survival should be dead");
        AssertFalse(GameData.canMove, "movement should be disabled");
    }

    /// <summary>
    /// gracePeriodEnabled is left as ResetRunState set it. Even so, zero hunger, thirst and energy
    /// must neither kill nor block movement after one second, and each stat must end up above zero.
    /// </summary>
    private void TestSurvivalGracePeriodPreventsEarlyDeath()
    {
        GameData.canMove = true;
        GameData.survival.hunger = 0.0f;
        GameData.survival.thirst = 0.0f;
        GameData.survival.energy = 0.0f;

        GameData.survival.Update(1.0);

        AssertFalse(GameData.survival.isDead, "survival should not fail during grace period");
        AssertTrue(GameData.canMove, "movement should stay enabled during grace period");
        AssertTrue(GameData.survival.hunger > 0.0f, "hunger should be clamped above zero");
        AssertTrue(GameData.survival.thirst > 0.0f, "thirst should be clamped above zero");
        AssertTrue(GameData.survival.energy > 0.0f, "energy should be clamped above zero");
    }

    /// <summary>
    /// Applies three research effects to a fresh RobotStats and reads each one back against a base
    /// value of 10.
    /// </summary>
    private void TestRobotResearchEffects()
    {
        RobotStats stats = new RobotStats();
        List<ResearchEffect> effects = new List<ResearchEffect>
        {
            new ResearchEffect { Stat = "robot_speed_bonus", Value = 0.25f },
            new ResearchEffect { Stat = "robot_energy_use_reduction", Value = 0.2f },
            new ResearchEffect { Stat = "robot_cooling_bonus", Value = 0.5f }
        };

        stats.Apply(effects);

        // Worked numbers: a speed bonus of 0.25 gives 10 * 1.25 = 12.5, an energy-use reduction of
        // 0.2 gives 10 * 0.8 = 8, and a cooling bonus of 0.5 gives 10 * 1.5 = 15.
        AssertClose(12.5f, stats.GetMovementSpeed(10.0f), 0.001f, "movement speed");
        AssertClose(8.0f, stats.GetEnergyUse(10.0f), 0.001f, "energy use");
        AssertClose(15.0f, stats.GetCoolingRate(10.0f), 0.001f, "cooling");
    }

    /// <summary>
    /// Builds a research topic with no inputs and a single effect: robot speed +0.1.
    /// </summary>
    private void TestResearchCompletionAppliesEffectsOnce()
    {
        ResearchData data = new ResearchData
        {
            Id = "test_research",
            Inputs = new List<Ingredient>(),
            Research = "basics",
            CraftTime = 1.0,
            Texture = "",
            Effects = new List<ResearchEffect>
            {
                new ResearchEffect { Stat = "robot_speed_bonus", Value = 0.1f }
            }
        };
        Research research = new Research(data);

        // Complete is called twice on purpose. The global robotStats must show 10 * 1.1 = 11
        // afterwards, and a second application of the effect would push the value past 11.
        research.Complete();
        research.Complete();

        // This reads GameData.robotStats rather than the research object, so Complete is expected
        // to write its effects into that shared instance.
        AssertClose(11.0f, GameData.robotStats.GetMovementSpeed(10.0f), 0.001f, "research effect applied once");
    }

    /// <summary>
    /// Extracts from a stone resource, turns it into save data, rebuilds a resource from that data
    /// and compares name and amount.
    /// </summary>
    private void TestResourceSaveRoundtrip()
    {
        GameResource original = new GameResource("stone");
        original.Extract(2.0);
        ResourceSaveData saveData = original.CreateSaveData();

        GameResource loaded = GameResource.FromSaveData(saveData);

        // Both values are read from a fresh CreateSaveData on the loaded resource, so the round
        // trip goes through the same save format that produced it.
        AssertEqual(saveData.Name, loaded.CreateSaveData().Name, "resource name");
        AssertEqual(saveData.CurrentAmount, loaded.CreateSaveData().CurrentAmount, "resource amount");
    }

    /// <summary>
    /// Extract returns true once enough time has built up. A normal stone yields after 1 second.
    /// After MakeEndless, 1 second is not enough, but 1 + 3 = 4 seconds is. Time therefore carries
    /// over between calls instead of resetting on a false result.
    /// </summary>
    private void TestEndlessResourcesExtractSlower()
    {
        GameResource resource = new GameResource("stone");

        bool normalExtracted = resource.Extract(1.0);
        resource.MakeEndless();
        bool endlessExtractedTooEarly = resource.Extract(1.0);
        bool endlessExtracted = resource.Extract(3.0);

        AssertTrue(normalExtracted, "normal resource should extract after one second");
        AssertFalse(endlessExtractedTooEarly, "endless resource should not extract after one second");
        AssertTrue(endlessExtracted, "endless resource should extract after four total seconds");
        AssertTrue(resource.IsEndless(), "resource should be endless");
        // GetExtractionSpeed is treated as a duration here: above 1 second means slower than the
        // normal resource.
        AssertTrue(resource.GetExtractionSpeed() > 1.0f, "endless extraction speed should be slower");
    }

    /// <summary>
    /// Saves a robot with every listed field set to a value other than the default, then loads the
    /// data into a fresh Robot.
    /// </summary>
    private void TestRobotSaveRoundtrip()
    {
        Robot robot = new Robot
        {
            Name = "Ada",
            Position = new Vector3(1.0f, 2.0f, 3.0f),
            heat = 44.0f,
            maintenance = 55.0f,
            isBroken = true,
            isCoolingDown = true,
            currentProgram = "Mining",
            currentMessage = "Needs care",
            robotType = "bronze_robot"
        };

        RobotSaveData saveData = robot.CreateSaveData();
        // LoadSaveData fills a default Robot, so each value checked below has to come from the
        // save data and not from a constructor default.
        Robot loaded = new Robot();
        loaded.LoadSaveData(saveData);

        // Name is a StringName, so it is turned into a string before comparing it with a string
        // literal.
        AssertEqual("Ada", loaded.Name.ToString(), "robot name");
        AssertEqual("Mining", loaded.currentProgram, "robot program");
        AssertEqual("bronze_robot", loaded.robotType, "robot type");
        AssertClose(44.0f, loaded.heat, 0.001f, "robot heat");
        AssertClose(55.0f, loaded.maintenance, 0.001f, "robot maintenance");
        AssertTrue(loaded.isBroken, "robot broken state");
        AssertTrue(loaded.isCoolingDown, "robot cooling state");
    }

    /// <summary>
    /// A broken copper_robot at 50 maintenance receives a matching copper_gear.
    /// </summary>
    private void TestMaintainNodeConsumesMatchingGear()
    {
        Robot robot = new Robot
        {
            robotType = "copper_robot",
            maintenance = 50.0f,
            isBroken = true
        };
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["copper_gear"] }, 1);
        MaintainNode node = new MaintainNode();

        // A delta of zero must still finish the node at once: maintenance goes from 50 to 60,
        // isBroken is cleared and the gear is removed from the inventory.
        NodeResult result = node.Execute(robot, 0.0);

        AssertEqual(NodeResult.SUCCESS, result, "maintain should succeed");
        AssertClose(60.0f, robot.maintenance, 0.001f, "maintenance repaired by 10");
        AssertFalse(robot.isBroken, "robot should be usable again");
        AssertEqual(0, GameData.inventory.GetItemAmount("copper_gear"), "gear should be consumed");
    }

    /// <summary>
    /// Builds a one-tile world: ruinSize and layerSize of 1, a single test layer whose tile holds
    /// stone, and a robot standing on that tile at the origin.
    /// </summary>
    private void TestSacrificeNodeMakesResourceEndless()
    {
        GameData.ruinSize = 1;
        GameData.layerSize = 1;
        GameData.map = new Layer[1];
        GameData.map[0] = CreateTestLayer(0, "spawn");
        GameData.map[0].tiles[0, 0].resource = new GameResource("stone");
        GameData.map[0].tiles[0, 0].containsResource = true;
        // The pathfinding graph is rebuilt after GameData.map is replaced, so that it matches this
        // one-tile world.
        Pathfinding.BuildAStarGraph();
        Robot robot = new Robot { Position = Vector3.Zero };
        // The robot is put into GameData.robots so the check can see the sacrifice remove it
        // again.
        GameData.robots.Add(robot);
        SacrificeNode node = new SacrificeNode();

        // One execution must turn the tile's resource endless and remove the sacrificed robot from
        // the list.
        NodeResult result = node.Execute(robot, 0.0);

        AssertEqual(NodeResult.SUCCESS, result, "sacrifice should succeed");
        AssertTrue(GameData.map[0].tiles[0, 0].resource.IsEndless(), "resource should become endless");
        AssertEqual(0, GameData.robots.Count, "robot should be removed");
        GameData.map[0].Free();
    }

    /// <summary>
    /// Straight after ResetRunState there are no robots and no robot items, and HasNoRobotRecovery
    /// must call that a loss.
    /// </summary>
    private void TestNoRobotRecoveryDetectsLoss()
    {
        AssertTrue(GameData.HasNoRobotRecovery(), "no robots and no robot items should be a loss");
    }

    private void TestRobotItemPreventsNoRobotLoss()
    {
        // A single stone_robot item in the inventory is enough to count as a way to recover.
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["stone_robot"] }, 1);

        AssertFalse(GameData.HasNoRobotRecovery(), "robot item should prevent loss");
    }

    /// <summary>
    /// Captures inventory, survival, the lowest layer and a completed research in save data, wipes
    /// everything, then applies the saved data again.
    /// </summary>
    private void TestSaveDataRestoresGlobalState()
    {
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["stone"] }, 12);
        GameData.survival.hunger = 42.0f;
        GameData.survival.thirst = 43.0f;
        GameData.survival.energy = 44.0f;
        GameData.lowestLayer = 3;
        GameData.availableResearch["stoneage"].Complete();

        SaveGameData saveData = SaveGameManager.CreateSaveData();
        // Resetting between capture and apply makes sure every checked value comes from saveData
        // and not from state left behind.
        GameData.ResetRunState();
        SaveGameManager.ApplyWorldData(saveData);

        AssertEqual(12, GameData.inventory.GetItemAmount("stone"), "saved inventory");
        AssertClose(42.0f, GameData.survival.hunger, 0.001f, "saved hunger");
        AssertEqual(3, GameData.lowestLayer, "saved layer");
        // Completing stoneage before the capture must come back as RESEARCHED, not just as an
        // available topic.
        AssertEqual(ResearchState.RESEARCHED, GameData.availableResearch["stoneage"].state, "saved research");
    }

    /// <summary>
    /// Here the live options are overwritten with different values instead of being reset. Each
    /// assertion can then tell the saved value from the overwrite: screen mode 1 against 2, volume
    /// 0.35 against 0.8, and the colour channels against white.
    /// </summary>
    private void TestSaveDataRestoresOptions()
    {
        GameData.screenMode = 1;
        GameData.soundVolume = 0.35f;
        GameData.lightColor = new Color(0.2f, 0.4f, 0.6f);

        SaveGameData saveData = SaveGameManager.CreateSaveData();
        GameData.screenMode = 2;
        GameData.soundVolume = 0.8f;
        GameData.lightColor = Colors.White;
        SaveGameManager.ApplyWorldData(saveData);

        AssertEqual(1, GameData.screenMode, "saved screen mode");
        AssertClose(0.35f, GameData.soundVolume, 0.001f, "saved sound volume");
        AssertClose(0.2f, GameData.lightColor.R, 0.001f, "saved light red");
        AssertClose(0.4f, GameData.lightColor.G, 0.001f, "saved light green");
        AssertClose(0.6f, GameData.lightColor.B, 0.001f, "saved light blue");
    }

    private void TestSaveDataRestoresSurvivalTimer()
    {
        // elapsedSeconds is a double. 321.5 is exactly representable as a float, so the float cast
        // with a tolerance of 0.001 is enough for the check.
        GameData.survival.elapsedSeconds = 321.5;

        SaveGameData saveData = SaveGameManager.CreateSaveData();
        GameData.ResetRunState();
        SaveGameManager.ApplyWorldData(saveData);

        AssertClose(321.5f, (float)GameData.survival.elapsedSeconds, 0.001f, "saved survival timer");
    }

    /// <summary>
    /// There are 5 stones, the cost is 3, and the research lasts 1 second. A single Execute of 1.0
    /// second must pay and finish together: 5 - 3 = 2 stones remain and the state is RESEARCHED
    /// after one call.
    /// </summary>
    private void TestResearchExecutionPaysResourcesAndFinishes()
    {
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["stone"] }, 5);
        ResearchData data = new ResearchData
        {
            Id = "stone_counterweight",
            Inputs = new List<Ingredient>
            {
                new Ingredient { Item = "stone", Amount = 3 }
            },
            Research = "basics",
            CraftTime = 1.0,
            Texture = "",
            Effects = new List<ResearchEffect>()
        };
        Research research = new Research(data);

        ResearchResult result = research.Execute(1.0);

        AssertEqual(ResearchResult.FINISHED, result, "research result");
        AssertEqual(2, GameData.inventory.GetItemAmount("stone"), "research cost");
        AssertEqual(ResearchState.RESEARCHED, research.state, "research state");
    }

    /// <summary>
    /// The inventory is limited to one stack, while StackSize + 1 stones need two stacks. The add
    /// must fail as a whole and leave neither a full stack nor a partial one behind.
    /// </summary>
    private void TestInventoryAddFailureKeepsInventoryUnchanged()
    {
        GameData.maxRobotCount = 1;
        GameData.inventory.maxInventorySize = 1;
        ItemData stoneData = GameData.availableItems["stone"];

        bool added = GameData.inventory.AddItem(new Item { data = stoneData }, stoneData.StackSize + 1);

        AssertFalse(added, "add should fail");
        AssertEqual(0, GameData.inventory.GetItemAmount("stone"), "failed add should be atomic");
        AssertEqual(0, GameData.inventory.items.Count, "failed add should not create stacks");
    }

    /// <summary>
    /// Writes a minimal empty program under a fixed name. The check then covers listing it,
    /// deleting it, reading it back as an empty string, and a second delete that returns false
    /// because the file is gone.
    /// </summary>
    private void TestSavedScriptsCanBeDeleted()
    {
        string programName = "delete_test_script";
        FileHandler.SaveProgram(programName, "{\"Nodes\":[],\"Connections\":[]}");

        AssertTrue(FileHandler.LoadProgramNames().Contains(programName), "script should be listed");
        AssertTrue(FileHandler.DeleteProgram(programName), "delete should succeed");
        AssertEqual("", FileHandler.LoadProgram(programName), "deleted script should be empty");
        AssertFalse(FileHandler.DeleteProgram(programName), "second delete should fail");
    }

    /// <summary>
    /// There is no stone in the inventory, so a cost of 3 stones cannot be paid.
    /// </summary>
    private void TestResearchCannotStartWithoutResources()
    {
        ResearchData data = new ResearchData
        {
            Id = "missing_stones",
            Inputs = new List<Ingredient>
            {
                new Ingredient { Item = "stone", Amount = 3 }
            },
            Research = "basics",
            CraftTime = 1.0,
            Texture = "",
            Effects = new List<ResearchEffect>()
        };
        Research research = new Research(data);

        // Execute is called before CanStart, so the check also shows that a failed Execute does
        // not move the topic out of UNDEFINED, the state a freshly built Research holds here.
        ResearchResult result = research.Execute(1.0);

        AssertFalse(research.CanStart(), "research should not be startable");
        AssertEqual(ResearchResult.FAILED, result, "research should fail without resources");
        AssertEqual(ResearchState.UNDEFINED, research.state, "research state should stay unchanged");
    }

    private void TestSplitSaveFilesRoundtrip()
    {
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["water"] }, 7);
        GameData.survival.energy = 77.0f;

        SaveGameManager.SaveGame();
        SaveGameData loaded = SaveGameManager.LoadSaveData();

        AssertTrue(SaveGameManager.SaveExists(), "save folder should exist");
        AssertTrue(FileAccess.FileExists("user://savegame/gamedata.json"), "gamedata file");
        AssertTrue(FileAccess.FileExists("user://savegame/robots.json"), "robots file");
        AssertTrue(FileAccess.FileExists("user://savegame/research.json"), "research file");
        // Inventory[0] is the water stack because ResetRunState left the inventory empty before
        // the 7 water were added.
        AssertEqual(7, loaded.Inventory[0].Amount, "saved file inventory");
        AssertClose(77.0f, loaded.Survival.Energy, 0.001f, "saved file energy");
    }

    /// <summary>
    /// Two hand-built one-tile layers with different mesh names show that each layer goes to its
    /// own layer_N.json file and comes back at the same index.
    /// </summary>
    private void TestSplitSaveFilesIncludeLayerFiles()
    {
        GameData.ruinSize = 2;
        GameData.map = new Layer[2];
        GameData.map[0] = CreateTestLayer(0, "spawn");
        GameData.map[1] = CreateTestLayer(1, "gate");

        SaveGameManager.SaveGame();
        SaveGameData loaded = SaveGameManager.LoadSaveData();

        AssertTrue(FileAccess.FileExists("user://savegame/layer_0.json"), "layer 0 file");
        AssertTrue(FileAccess.FileExists("user://savegame/layer_1.json"), "layer 1 file");
        AssertEqual(2, loaded.Layers.Count, "loaded layer count");
        AssertEqual("spawn", loaded.Layers[0].Tiles[0].CollapsedMesh, "layer 0 tile");
        AssertEqual("gate", loaded.Layers[1].Tiles[0].CollapsedMesh, "layer 1 tile");
        GameData.map[0].Free();
        GameData.map[1].Free();
    }

    /// <summary>
    /// There are 5 stones in stock. 'is bigger than' 3 gives SUCCESS, and raising the amount to 8
    /// on the same node gives CONDITIONFALSE. Passing null as the robot shows that this condition
    /// does not need one.
    /// </summary>
    private void TestIfNodeEvaluatesInventoryComparisons()
    {
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["stone"] }, 5);
        IfNode node = new IfNode
        {
            selectedItem = new Item { data = GameData.availableItems["stone"] },
            amount = 3,
            comparator = "is bigger than"
        };

        AssertEqual(NodeResult.SUCCESS, node.Execute(null, 0.0), "if condition true");
        node.amount = 8;
        AssertEqual(NodeResult.CONDITIONFALSE, node.Execute(null, 0.0), "if condition false");
    }

    /// <summary>
    /// 2 waters against 'is bigger than or equal to' 5 is false, so the node must report
    /// CONDITIONFALSE and not SUCCESS.
    /// </summary>
    private void TestWhileNodeReportsFalseConditions()
    {
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["water"] }, 2);
        WhileNode node = new WhileNode
        {
            selectedItem = new Item { data = GameData.availableItems["water"] },
            amount = 5,
            comparator = "is bigger than or equal to"
        };

        AssertEqual(NodeResult.CONDITIONFALSE, node.Execute(null, 0.0), "while condition false");
    }

    private void TestForNodeStopsAfterConfiguredAmount()
    {
        // The iteration count lives inside the node. With amount 2, it reports SUCCESS (the top
        // branch) for two calls and CONDITIONFALSE (the bottom branch) on the third.
        ForNode node = new ForNode { amount = 2 };

        AssertEqual(NodeResult.SUCCESS, node.Execute(null, 0.0), "first iteration");
        AssertEqual(NodeResult.SUCCESS, node.Execute(null, 0.0), "second iteration");
        AssertEqual(NodeResult.CONDITIONFALSE, node.Execute(null, 0.0), "loop finished");
    }

    /// <summary>
    /// DuplicateForRuntime must return a separate object that carries the given editor id and the
    /// same move target, so that running the copy cannot change the node shown in the editor.
    /// </summary>
    private void TestRuntimeNodeKeepsEditorIdWithoutSharingState()
    {
        MoveNode original = new MoveNode { targetPosition = new Vector3I(1, 0, 1) };
        ProgramNode runtimeNode = original.DuplicateForRuntime("MoveNode42");
        // If the copy is not a MoveNode, 'as' yields null. The last assertion would then throw a
        // NullReferenceException, which Run still counts as a failure.
        MoveNode runtimeMove = runtimeNode as MoveNode;

        AssertFalse(ReferenceEquals(original, runtimeNode), "runtime node should be a copy");
        AssertEqual("MoveNode42", runtimeNode.EditorNodeId, "runtime node editor id");
        AssertEqual(original.targetPosition, runtimeMove.targetPosition, "runtime node parameters");
    }

    private void TestStartNodeSucceedsImmediately()
    {
        StartNode node = new StartNode();

        AssertEqual(NodeResult.SUCCESS, node.Execute(null, 0.0), "start should succeed");
        // Start has no parameters, so its saved text is only its name line.
        AssertEqual("Name: Start", node.Save(), "start save");
    }

    /// <summary>
    /// The same connection list is given to If, While and For. Each must map output port 0 to
    /// nextNode and output port 1 to NegativeNode.
    /// </summary>
    private void TestSplitNodeConnectionsRestoreBothBranches()
    {
        MoveNode successNode = new MoveNode();
        MoveNode negativeNode = new MoveNode();
        // The keys are StringName values, the same type CreateConnection uses for to_node, so the
        // lookup by target name can match them.
        Dictionary<StringName, ProgramNode> nodesByName = new Dictionary<StringName, ProgramNode>
        {
            { new StringName("success"), successNode },
            { new StringName("negative"), negativeNode }
        };
        List<Godot.Collections.Dictionary> connections = new List<Godot.Collections.Dictionary>
        {
            CreateConnection("split", 0, "success", 0),
            CreateConnection("split", 1, "negative", 0)
        };

        IfNode ifNode = new IfNode();
        ifNode.SetNextNode(connections, nodesByName);
        AssertTrue(ReferenceEquals(successNode, ifNode.nextNode), "if success branch");
        AssertTrue(ReferenceEquals(negativeNode, ifNode.NegativeNode), "if negative branch");

        WhileNode whileNode = new WhileNode();
        whileNode.SetNextNode(connections, nodesByName);
        AssertTrue(ReferenceEquals(successNode, whileNode.nextNode), "while success branch");
        AssertTrue(ReferenceEquals(negativeNode, whileNode.NegativeNode), "while negative branch");

        ForNode forNode = new ForNode();
        forNode.SetNextNode(connections, nodesByName);
        AssertTrue(ReferenceEquals(successNode, forNode.nextNode), "for success branch");
        AssertTrue(ReferenceEquals(negativeNode, forNode.NegativeNode), "for negative branch");
    }

    /// <summary>
    /// Start has a single output. Its port 0 link must fill nextNode and leave NegativeNode null.
    /// </summary>
    private void TestLinearNodeConnectionRestoresNextNode()
    {
        MoveNode targetNode = new MoveNode();
        StartNode startNode = new StartNode();
        Dictionary<StringName, ProgramNode> nodesByName = new Dictionary<StringName, ProgramNode>
        {
            { new StringName("target"), targetNode }
        };
        List<Godot.Collections.Dictionary> connections = new List<Godot.Collections.Dictionary>
        {
            CreateConnection("start", 0, "target", 0)
        };

        startNode.SetNextNode(connections, nodesByName);

        AssertTrue(ReferenceEquals(targetNode, startNode.nextNode), "linear next node");
        AssertTrue(startNode.NegativeNode == null, "linear node should not have negative branch");
    }

    /// <summary>
    /// With isPaused set, a 100 second game loop step must leave energy at 100. The World is
    /// created with new and is only stepped through UpdateGameLoop here; it is never added to the
    /// tree.
    /// </summary>
    private void TestPausedWorldDoesNotDrainSurvival()
    {
        GameData.isPaused = true;
        GameData.canMove = false;
        GameData.survival.energy = 100.0f;
        World world = new World();

        world.UpdateGameLoop(100.0);

        AssertClose(100.0f, GameData.survival.energy, 0.001f, "energy should not drain while paused");
    }

    /// <summary>
    /// The gate coordinate points at the layer's only tile, whose content node starts out visible.
    /// </summary>
    private void TestOpenGateHidesGateContent()
    {
        Layer layer = CreateTestLayer(0, "gate");
        layer.gateCoordinate = new Vector2I(0, 0);
        layer.tiles[0, 0].ContentNode = new Node3D { Visible = true };

        // OpenGate must set isGateOpen and hide the content node of the gate tile.
        layer.OpenGate();

        AssertTrue(layer.isGateOpen, "gate should be open");
        AssertFalse(layer.tiles[0, 0].ContentNode.Visible, "gate content should be hidden");
        layer.tiles[0, 0].ContentNode.Free();
        layer.Free();
    }

    /// <summary>
    /// Generates 1000 layers of 20 by 20 and requires at least 90% of them to be valid. For
    /// example, 905 valid layers give 0.905 and pass, while 899 give 0.899 and fail.
    /// </summary>
    private void TestLayerGenerationSuccessRate()
    {
        int attempts = 1000;
        float minimumSuccessRate = 0.9f;

        GameData.layerSize = 20;
        // The adjacency rules and the tile set are prepared once and shared by every attempt.
        WFC.FillAdjacencies();
        var tiles = ResourceLoader.LoadTiles();
        int successfulLayers = 0;

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            Layer layer = new Layer();
            // _Ready is called by hand because the layer never enters the tree, which is where
            // Godot would call it.
            layer._Ready();
            layer.SetupLayer(GameData.layerSize, 0, tiles, new Vector2I(0, 0));

            if (IsGeneratedLayerValid(layer))
            {
                successfulLayers++;
            }

            // Each layer is freed straight after it is judged, so 1000 attempts do not pile up
            // nodes.
            layer.Free();
        }

        // The cast to float comes before the division. Integer division would give 0 for any count
        // below 1000.
        float actualSuccessRate = (float)successfulLayers / attempts;
        GD.Print($"Layer generation success rate: {successfulLayers}/{attempts} ({actualSuccessRate:P2})");
        AssertTrue(actualSuccessRate >= minimumSuccessRate,
            $"layer generation success rate should be at least {minimumSuccessRate:P0}, got {actualSuccessRate:P2}");

        // A 4-wide border often leaves no open cell that allows the gate; that attempt is retried,
        // so each small layer still ends valid.
        GameData.layerSize = 4;
        // Unlike the rate check above, every one of these 10 small layers has to be valid.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Layer layer = new Layer();
            layer._Ready();
            layer.SetupLayer(GameData.layerSize, 0, tiles, new Vector2I(0, 0));
            AssertTrue(IsGeneratedLayerValid(layer), "small layer generated");
            layer.Free();
        }
    }

    /// <summary>
    /// The examples show the two mappings. GetReadableName turns underscores into spaces and
    /// capitalises only the first letter. GetIndex maps 'Iron Gear' back to 'iron_gear', so it
    /// lowercases the whole text as well.
    /// </summary>
    private void TestItemDataReadableNames()
    {
        AssertEqual("Iron gear", ItemData.GetReadableName("iron_gear"), "readable name");
        AssertEqual("iron_gear", ItemData.GetIndex("Iron Gear"), "index name");
    }

    /// <summary>
    /// The item and research tables must already be filled from data files when a check runs.
    /// </summary>
    private void TestResourceFilesLoadCoreData()
    {
        AssertTrue(GameData.availableItems.ContainsKey("stone"), "stone item loaded");
        AssertTrue(GameData.availableItems.ContainsKey("water"), "water item loaded");
        AssertTrue(GameData.availableResearch.ContainsKey("basics"), "basics research loaded");
        AssertTrue(GameData.availableResearch.ContainsKey("iron_robotics"), "iron robotics research loaded");

        // The DSL node prefabs are loaded as a map from a ProgramNode to its scene, and only the
        // keys are inspected.
        Dictionary<ProgramNode, PackedScene> dslNodes = ResourceLoader.LoadDSLNodes();
        bool hasStartNode = false;
        bool allNodesHaveTooltips = true;
        foreach (ProgramNode programNode in dslNodes.Keys)
        {
            if (programNode is StartNode)
            {
                hasStartNode = true;
            }
            // Both a null and an empty tooltip count as missing.
            if (programNode.TooltipText == null || programNode.TooltipText.Length == 0)
            {
                allNodesHaveTooltips = false;
            }
        }

        AssertTrue(hasStartNode, "start node prefab loaded");
        AssertTrue(allNodesHaveTooltips, "dsl nodes have tooltip text");
    }

    private void TestDeepLayersDrawSeveralResources()
    {
        // Half-way down the ruin every weight lies between its top and bottom value, so the draws
        // must not all be the same resource.
        HashSet<string> drawn = new HashSet<string>();
        for (int i = 0; i < 50; i++)
        {
            // Integer division picks the middle layer; for example, a ruinSize of 10 gives layer
            // 5.
            drawn.Add(ResourceDistributor.GetResource(GameData.ruinSize / 2));
        }

        AssertTrue(drawn.Count > 1, "deep layer draws should vary");
    }

    private void TestExploreTargetsLowestOpenLayer()
    {
        // Layer 0's only tile is explored and the first gate is open, so only layer 1 is left.
        GameData.ruinSize = 2;
        GameData.layerSize = 1;
        GameData.lowestLayer = 1;
        GameData.map = new Layer[] { CreateTestLayer(0, "spawn"), CreateTestLayer(1, "spawn") };
        // Marking the tile visited leaves nothing unexplored on layer 0.
        GameData.map[0].tiles[0, 0].wasVisited = true;
        Pathfinding.BuildAStarGraph();
        ExploreNode node = new ExploreNode();

        // One Execute is enough to pick a target. The check reads targetPosition.Y as the index of
        // the chosen layer.
        node.Execute(new Robot { Position = Vector3.Zero }, 0.0);

        AssertEqual(1, node.targetPosition.Y, "explore target layer");
        GameData.map[0].Free();
        GameData.map[1].Free();
    }

    private void TestLightMovesTowardTile()
    {
        // The tile gets a content node so that SpawnContent has somewhere to put the spawned
        // light.
        Tile tile = new Tile { containsLight = true, ContentNode = new Node3D() };
        // The content node is added under the runner itself, which Run's cleanup spares, so the
        // check frees it on its own at the end.
        AddChild(tile.ContentNode);
        Transform3D placeholder = new Transform3D(Basis.Identity, new Vector3(0, 2, 0));

        // The mesh table offers a 'light' mesh, and the single placeholder named Light_1 sits 2
        // units above the origin.
        tile.SpawnContent(new Dictionary<string, MeshInstance3D> { { "light", new MeshInstance3D() } },
            Transform3D.Identity, new List<Placeholder> { new Placeholder("Light_1", placeholder) });

        // The light starts at the placeholder and is moved 0.1 toward the tile's origin.
        AssertClose(1.9f, LightHandler.lights[LightHandler.lights.Count - 1].Position.Y, 0.001f, "light moved toward tile");
        tile.ContentNode.Free();
    }

    private void TestWorldSetupStartsWithTextSeed()
    {
        // AddScene puts the setup screen under the root, so Run frees it after the check.
        WorldSetup setup = AddScene<WorldSetup>("res://Scenes/WorldSetup.tscn");
        setup.GetNode<LineEdit>("SeedInput").Text = "a";

        // The text is set in the field and OnSeedChanged is also called, so the preview label is
        // updated before Start is pressed.
        setup.OnSeedChanged("a");
        setup.OnStartPressed();

        // "a" is not a number, so it becomes 17 * 31 + 97 = 624.
        AssertEqual("Selected seed: 624", setup.GetNode<RichTextLabel>("SeedPreview").Text, "seed preview");
        AssertEqual(624, GameData.seed, "game seed");
    }

    private void TestNewGameBuildsWorld()
    {
        // Loading the game scene builds the whole world. One UI _Process call refreshes the top
        // bar before its label is read.
        Node game = AddScene<Node>(GameScene);
        game.GetNode<UIHandler>("UI")._Process(0.0);

        // The default run builds 10 layers, each with at least one gate ingredient, and a single
        // robot on the spawn tile.
        AssertEqual(10, GameData.map.Length, "layer count");
        foreach (Layer layer in GameData.map)
        {
            AssertTrue(layer.gateIngredients.Count > 0, "gate requirements");
        }
        AssertEqual(1, GameData.robots.Count, "robot count");
        AssertEqual(GameData.map[0].tiles[0, 0].Position, GameData.robots[0].Position, "robot on spawn tile");
        // The label counts layers from 1, so layer index 0 shows as '1/10'.
        AssertEqual("Layer: 1/10", game.GetNode<RichTextLabel>("UI/TopBar/Layer").Text, "layer label");
    }

    private void TestGateOpensAfterPayment()
    {
        Node game = AddScene<Node>(GameScene);
        World world = game.GetNode<World>("World");
        // A pressed action counts as just pressed for the rest of this frame.
        Input.ActionPress("layer_down");

        // While the gate is still closed, the held layer_down action must leave currentLayer at 0.
        world.UpdateGameLoop(0.0);
        AssertEqual(0, GameData.currentLayer, "closed gate keeps the layer");

        // Each gate ingredient is added in exactly its required amount, so paying for the gate
        // leaves the inventory with no stacks.
        foreach (Ingredient ingredient in GameData.map[0].gateIngredients)
        {
            GameData.inventory.AddItem(new Item { data = GameData.availableItems[ingredient.Item] }, ingredient.Amount);
        }
        // UnlockLayer takes the ingredients from the inventory and opens the gate of the current
        // layer.
        game.GetNode<UIHandler>("UI").UnlockLayer();
        // The action is still held, so this second loop step goes down through the now open gate
        // to layer 1 and shows that layer.
        world.UpdateGameLoop(0.0);
        // The action is released so that later checks do not start with layer_down still pressed.
        Input.ActionRelease("layer_down");

        AssertTrue(GameData.map[0].isGateOpen, "gate open");
        AssertEqual(0, GameData.inventory.items.Count, "gate ingredients paid");
        AssertEqual(1, GameData.currentLayer, "went down a layer");
        AssertEqual(1, GameData.visibleLayer, "lower layer shown");
    }

    /// <summary>
    /// Compiles Start linked to Move onto the first robot. Robot and window are then stepped at 60
    /// frames a second, for at most 600 frames or 10 seconds of game time, until the robot stops
    /// executing.
    /// </summary>
    private void TestCodingWindowRunsProgram()
    {
        Node game = AddScene<Node>(GameScene);
        CodingWindow window = OpenMoveProgram(game);
        Robot robot = GameData.robots[0];
        Tile target = GameData.map[0].tiles[0, 1];

        window.CompileProgram();
        AssertTrue(robot.isExecuting, "robot executes the program");
        for (int i = 0; i < 600 && robot.isExecuting; i++)
        {
            robot._Process(1.0 / 60.0);
            window._Process(1.0 / 60.0);
        }

        AssertEqual(target.Position, robot.Position, "robot reached the target");
        AssertTrue(target.wasVisited, "target tile visited");
        // A white SelfModulate on the Move block is taken to mean that no block is highlighted.
        AssertEqual(Colors.White, window.GetNode<Control>("Editor/MoveNode").SelfModulate, "no block highlighted after the run");

        // Deleting the running block drops its highlight, so the freed block is never touched.
        window.GetNode<SpinBox>("Editor/MoveNode/Values/CoordinateZ").Value = 0;
        // The target is changed to z 0 and the program recompiled. One frame of robot and window
        // then starts the run before the block is selected and deleted.
        window.CompileProgram();
        robot._Process(1.0 / 60.0);
        window._Process(1.0 / 60.0);
        // The block is selected through the editor's node_selected signal, as a click would do.
        // delete_node is held for only one window frame and then released.
        window.GetNode("Editor").EmitSignal("node_selected", window.GetNode("Editor/MoveNode"));
        Input.ActionPress("delete_node");
        window._Process(0.0);
        Input.ActionRelease("delete_node");
        AssertTrue(window.highlightedNode == null, "deleted block not highlighted");
    }

    /// <summary>
    /// Saves the Start-to-Move program as job_test_script, clears the editor, and loads the script
    /// again by finding its entry in the Scripts dropdown.
    /// </summary>
    private void TestCodingWindowScriptFiles()
    {
        Node game = AddScene<Node>(GameScene);
        CodingWindow window = OpenMoveProgram(game);
        GraphEdit editor = window.GetNode<GraphEdit>("Editor");
        OptionButton scripts = window.GetNode<OptionButton>("Scripts");
        window.GetNode<LineEdit>("ScriptName").Text = "job_test_script";

        window.SaveProgram();
        window.ClearWindow();
        AssertEqual(0, editor.GetConnectionList().Count, "window cleared");
        // Every dropdown entry is scanned, because the script's index depends on which other saved
        // scripts exist.
        for (int i = 0; i < scripts.ItemCount; i++)
        {
            if (scripts.GetItemText(i) == "job_test_script")
            {
                window.LoadProgram(i);
            }
        }

        AssertEqual(1, editor.GetConnectionList().Count, "link loaded");
        // The SpinBox value is a double and is cast to float for the tolerance check against the
        // saved z of 1.
        AssertClose(1.0f, (float)editor.GetNode<SpinBox>("MoveNode/Values/CoordinateZ").Value, 0.001f, "move target loaded");

        // Deleting the linked Move block drops its link and the selection, so Start takes a new one.
        editor.EmitSignal("node_selected", editor.GetNode("MoveNode"));
        Input.ActionPress("delete_node");
        window._Process(0.0);
        Input.ActionRelease("delete_node");
        AssertEqual(0, editor.GetConnectionList().Count, "deleted block's link dropped");
        AssertTrue(window.selectedNode == null, "selection forgotten");
        // Pressing Move again adds a new block under the name MoveNode, which the following
        // connect call links from Start.
        window.GetNode("Blocks/Move").EmitSignal("pressed");
        window.OnNodeConnect("StartNode", 0, "MoveNode", 0);
        AssertEqual(1, editor.GetConnectionList().Count, "new link from start");

        // DeleteProgram removes the saved file, so the name drops out of what LoadProgramNames
        // returns.
        window.DeleteProgram();
        AssertFalse(FileHandler.LoadProgramNames().Contains("job_test_script"), "script deleted");
    }

    private void TestWorkNodesChangeWorldAndInventory()
    {
        // Harvesting runs on a hand-built one-tile layer holding stone, with a robot at the origin
        // on that tile.
        GameData.ruinSize = 1;
        GameData.layerSize = 1;
        GameData.map = new Layer[] { CreateTestLayer(0, "spawn") };
        Pathfinding.BuildAStarGraph();
        GameData.availableResearch["basics"].Complete();
        Robot robot = new Robot { Position = Vector3.Zero };

        // Harvest: one stone from the tile into the inventory once a second has passed.
        AssertEqual(NodeResult.SUCCESS, new HarvestNode().Execute(robot, 1.0), "harvest result");
        AssertEqual(1, GameData.inventory.GetItemAmount("stone"), "harvested stone");
        // The test layer is freed before the game scene is loaded further down, since GameData.map
        // is replaced by the real ruin there.
        GameData.map[0].Free();

        // Craft: ingredients for exactly two steam make two, one unit a craft time.
        ItemData steam = GameData.availableItems["steam"];
        foreach (Ingredient ingredient in steam.Inputs)
        {
            GameData.inventory.AddItem(new Item { data = GameData.availableItems[ingredient.Item] }, ingredient.Amount * 2);
        }
        CraftNode craft = new CraftNode { selectedItem = new Item { data = steam }, amount = 2 };
        // Each Execute with a delta equal to CraftTime makes one unit. The first call returns
        // RUNNING with one of the two made, and the second returns SUCCESS.
        AssertEqual(NodeResult.RUNNING, craft.Execute(null, steam.CraftTime), "first unit");
        AssertEqual(NodeResult.SUCCESS, craft.Execute(null, steam.CraftTime), "craft result");
        AssertEqual(2, GameData.inventory.GetItemAmount("steam"), "crafted steam");
        // Two stacks remain, which the check takes to mean that all the stacks of added
        // ingredients were used up.
        AssertEqual(2, GameData.inventory.items.Count, "ingredients consumed");

        // Explore: the robot walks the generated ruin and reveals tiles beyond the spawn tile.
        GameData.seed = 624;
        Node game = AddScene<Node>(GameScene);
        ExploreNode explore = new ExploreNode();
        // At most 3000 frames of 1/60 second, 50 seconds of game time, stopping as soon as three
        // tiles on layer 0 are visited.
        for (int i = 0; i < 3000 && VisitedTiles(GameData.map[0]) < 3; i++)
        {
            explore.Execute(GameData.robots[0], 1.0 / 60.0);
        }
        AssertTrue(VisitedTiles(GameData.map[0]) >= 3, "explored tiles");
    }

    private void TestMapShowsTilesAndRobots()
    {
        Node game = AddScene<Node>(GameScene);
        Map map = game.GetNode<Map>("UI/Content/Map");

        // The panel is shown and ShowMap is called so that the grid is filled before it is
        // counted.
        map.Show();
        map.ShowMap();

        // A header row and column come first, so the spawn tile (0, 0) is child layerSize + 2.
        Node grid = map.GetNode("Grid");
        // The grid has one header row and one header column, giving (layerSize + 1) squared cells;
        // for example, a layerSize of 20 gives 441.
        AssertEqual((GameData.layerSize + 1) * (GameData.layerSize + 1), grid.GetChildCount(), "grid size");
        // With a layerSize of 20, cells 0 to 20 are the header row and cell 21 is the header of
        // row 1, so cell 22 is tile (0, 0), where the first robot stands.
        AssertTrue(((TextureRect)grid.GetChild(GameData.layerSize + 2)).TooltipText.Contains("Robot #1"), "robot on map");
    }

    private void TestRobotListSpawnsAndFollows()
    {
        Node game = AddScene<Node>(GameScene);
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["stone_robot"] }, 1);
        RobotList list = game.GetNode<RobotList>("UI/Content/RobotList");

        list.Show();
        // Entry 1 of the list is selected before spawning, and the stone_robot item has to be
        // taken from the inventory.
        list.OnRobotSelect(1);
        list.SpawnRobot();

        // The new robot is at index 1 because the game starts with exactly one robot.
        Robot robot = GameData.robots[1];
        AssertTrue(robot.GetParent() == game.GetNode("World"), "robot spawned in world");
        AssertEqual("stone_robot", robot.robotType, "robot type");
        AssertEqual(0, GameData.inventory.GetItemAmount("stone_robot"), "robot item taken");

        ((RobotDisplay)list.GetNode("Robots").GetChild(1)).OnFollowToClicked();
        Camera3d camera = game.GetNode<Camera3d>("Camera");
        camera.MoveCamera(0.1);
        // A single 0.1 second MoveCamera step is enough to place the camera at the robot's Z plus
        // 4.
        AssertClose(robot.Position.Z + 4, camera.Position.Z, 0.001f, "camera follows robot");
    }

    private void TestCameraStopsAtRuinEdges()
    {
        Node game = AddScene<Node>(GameScene);
        Camera3d camera = game.GetNode<Camera3d>("Camera");
        // This is the distance the camera covers in one 0.1 second step. It serves as the
        // tolerance because the last step can overshoot an edge by up to that much.
        float step = camera.Speed * 0.1f;

        // Backward stops at layerSize * 6 and forward at 0, each at most one step past the edge.
        Input.ActionPress("move_backward");
        // The check expects 400 steps of 0.1 seconds each to reach the edge from wherever the
        // camera starts.
        for (int i = 0; i < 400; i++)
        {
            camera.MoveCamera(0.1);
        }
        Input.ActionRelease("move_backward");
        // The back edge lies at layerSize * 6 on Z; for example, a layerSize of 20 gives 120.
        AssertClose(GameData.layerSize * 6, camera.Position.Z, step, "back edge");

        Input.ActionPress("move_forward");
        for (int i = 0; i < 400; i++)
        {
            camera.MoveCamera(0.1);
        }
        Input.ActionRelease("move_forward");
        AssertClose(0f, camera.Position.Z, step, "front edge");
    }

    private void TestResearchGraphFinishesTopic()
    {
        Node game = AddScene<Node>(GameScene);
        Research stoneAge = GameData.availableResearch["stoneage"];
        // The inventory receives exactly stoneage's inputs, so paying for the topic empties it.
        foreach (Ingredient input in stoneAge.data.Inputs)
        {
            GameData.inventory.AddItem(new Item { data = GameData.availableItems[input.Item] }, input.Amount);
        }
        ResearchList research = game.GetNode<ResearchList>("UI/Content/Research");
        research.Show();
        // SetupGraph builds one graph node per topic, named after the research id, which the
        // lookup below depends on.
        research.SetupGraph();

        // The graph node holds the topic's icon, then its button.
        research.GetNode("Graph/stoneage").GetChild(1).EmitSignal("pressed");
        // One _Process of exactly CraftTime finishes the topic, after which its child
        // iron_robotics becomes AVAILABLE.
        research._Process(stoneAge.data.CraftTime);

        AssertEqual(0, GameData.inventory.items.Count, "research inputs paid");
        AssertEqual(ResearchState.RESEARCHED, stoneAge.state, "topic researched");
        AssertEqual(ResearchState.AVAILABLE, GameData.availableResearch["iron_robotics"].state, "child available");
    }

    private void TestInventoryPanelListsStacks()
    {
        Node game = AddScene<Node>(GameScene);
        ItemData stoneData = GameData.availableItems["stone"];
        // StackSize + 5 stones make one full stack and one stack of 5.
        GameData.inventory.AddItem(new Item { data = stoneData }, stoneData.StackSize + 5);
        InventoryDisplay inventory = game.GetNode<InventoryDisplay>("UI/Content/Inventory");

        inventory.Show();

        Node items = inventory.GetNode("Items");
        // One row per stack, so 2 rows. The second row shows 5 out of StackSize, and the used
        // space counts stacks against the 100 shown in the label.
        AssertEqual(2, items.GetChildCount(), "one row a stack");
        AssertEqual("5/" + stoneData.StackSize, ((ItemDisplay)items.GetChild(1)).amount.Text, "stack amount");
        AssertEqual("Used space: 2/100", inventory.GetNode<RichTextLabel>("Space").Text, "used space");
    }

    private void TestOptionsChangeSettings()
    {
        Node game = AddScene<Node>(GameScene);
        OptionsMenu options = game.GetNode<OptionsMenu>("UI/Options");
        Color red = new Color(1, 0, 0);

        options.OnScreenModeSelected(1);
        // The volume arrives as 50 and is stored as 50 / 100 = 0.5.
        options.OnSoundVolumeChanged(50);
        options.OnLightColorChanged(red);

        AssertEqual(1, GameData.screenMode, "screen mode");
        AssertClose(0.5f, GameData.soundVolume, 0.001f, "sound volume");
        AssertEqual(red, GameData.lightColor, "light color");
        // The game scene lights the spawn tile, so at least one light exists that can be
        // recoloured.
        AssertTrue(LightHandler.lights.Count > 0, "the spawn tile is lit");
        AssertTrue(LightHandler.lights.TrueForAll(light => light.LightColor == red), "lights recoloured");

        // Windowed fullscreen is borderless and not exclusive.
        options.OnScreenModeSelected(2);
        // Mode index 2 must result in DisplayServer's Fullscreen mode.
        AssertEqual(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode(), "windowed fullscreen mode");
    }

    private void TestSavedGameLoadsFromMenu()
    {
        Node game = AddScene<Node>(GameScene);
        GameData.inventory.AddItem(new Item { data = GameData.availableItems["water"] }, 7);
        // stoneage is completed before the save, so its RESEARCHED state has to survive the load.
        GameData.availableResearch["stoneage"].Complete();
        // iron_robotics is saved half-way through its research, with its inputs paid.
        Research ironRobotics = GameData.availableResearch["iron_robotics"];
        ironRobotics.state = ResearchState.RESEARCHING;
        ironRobotics.paidResources = true;
        ironRobotics.elapsedResearchTime = ironRobotics.data.CraftTime / 2;
        GameData.robots[0].robotType = "bronze_robot";
        // Opening the gate of layer 0 is saved along with the rest, and the path check below
        // depends on it.
        game.GetNode<World>("World").OpenGate(0);
        // The UI's SaveGame writes the save files that the main menu reads later.
        game.GetNode<UIHandler>("UI").SaveGame();
        // The first game is freed at once, so only the menu and then the reloaded game are under
        // the root afterwards.
        game.Free();

        MainMenu menu = AddScene<MainMenu>("res://Scenes/MainMenu.tscn");
        // Pressing Load must set loadSaveOnStart. The menu is freed straight after, so the check
        // loads the game scene itself.
        menu.OnLoadPressed();
        menu.Free();
        AssertTrue(GameData.loadSaveOnStart, "load requested");
        // The new game scene sees loadSaveOnStart and restores the saved world instead of building
        // a fresh one.
        Node loaded = AddScene<Node>(GameScene);
        // Stepping the research list by the other half of CraftTime finishes iron_robotics. That
        // only works if both the elapsed time and the paid inputs were restored.
        loaded.GetNode<ResearchList>("UI/Content/Research")._Process(ironRobotics.data.CraftTime / 2);

        AssertEqual(7, GameData.inventory.GetItemAmount("water"), "inventory restored");
        AssertEqual(ResearchState.RESEARCHED, GameData.availableResearch["stoneage"].state, "research restored");
        AssertEqual(ResearchState.RESEARCHED, GameData.availableResearch["iron_robotics"].state, "saved research finished");
        AssertEqual("bronze_robot", GameData.robots[0].robotType, "robot restored");
        // The gate opened before the save leads down to layer 1 after the load.
        Vector2I gate = GameData.map[0].gateCoordinate;
        // A path of exactly two points from the gate cell on layer 0 to the same x and z on layer
        // 1 means the two cells are joined directly.
        AssertEqual(2, Pathfinding.GetPath(new Vector3I(gate.X, 0, gate.Y), new Vector3I(gate.X, 1, gate.Y)).Count, "open gate passable");
    }

    private void TestGameOverAndTutorial()
    {
        // The tutorial flag is set before the scene loads so that the tutorial panel starts out
        // shown.
        GameData.showTutorial = true;
        Node game = AddScene<Node>(GameScene);
        // Removing every robot without any robot item leaves nothing to recover with, so the next
        // UI frame must show the game over panel.
        GameData.robots.Clear();

        game.GetNode<UIHandler>("UI")._Process(0.0);
        AssertTrue(game.GetNode<PanelContainer>("UI/GameOver").Visible, "game over shown");

        TutorialBubble tutorial = game.GetNode<TutorialBubble>("UI/Tutorial");
        tutorial.GetNode("Next").EmitSignal("pressed");
        // Next moves the progress from the first step to '2/21'.
        AssertEqual("2/21", tutorial.GetNode<RichTextLabel>("Progress").Text, "tutorial advanced");
        // Skip hides the bubble whatever step the tutorial is on.
        tutorial.GetNode("Skip").EmitSignal("pressed");
        AssertFalse(tutorial.Visible, "tutorial hidden");
    }

    /// <summary>
    /// Scene path shared by every check that loads the full game.
    /// </summary>
    private const string GameScene = "res://Scenes/Game.tscn";

    /// <summary>
    /// Instantiates a scene and adds it under the tree's root, as a scene change does.
    /// </summary>
    private T AddScene<T>(string path) where T : Node
    {
        T scene = GD.Load<PackedScene>(path).Instantiate<T>();
        // The scene is added under the root and not under the runner, which is what lets Run's
        // cleanup free it after the check.
        GetTree().Root.AddChild(scene);
        return scene;
    }

    /// <summary>
    /// Opens the coding window for the first robot and builds Start linked to a Move to tile
    /// (0, 0, 1), which the spawn tile always opens onto.
    /// </summary>
    private CodingWindow OpenMoveProgram(Node game)
    {
        CodingWindow window = game.GetNode<CodingWindow>("UI/Content/CodingWindow");
        // The window is bound to the first robot before it is shown, so the compiled program runs
        // on that robot.
        window.SetRobot(GameData.robots[0]);
        window.Show();
        window.GetNode("Blocks/Start").EmitSignal("pressed");
        window.GetNode("Blocks/Move").EmitSignal("pressed");
        window.GetNode<SpinBox>("Editor/MoveNode/Values/CoordinateZ").Value = 1;
        // Connects output port 0 of StartNode to input port 0 of MoveNode, as a drag in the editor
        // would.
        window.OnNodeConnect("StartNode", 0, "MoveNode", 0);
        return window;
    }

    /// <summary>
    /// Counts the tiles of a layer with wasVisited set; foreach over the 2D array visits every cell
    /// once.
    /// </summary>
    private int VisitedTiles(Layer layer)
    {
        int visited = 0;
        foreach (Tile tile in layer.tiles)
        {
            if (tile.wasVisited)
            {
                visited++;
            }
        }
        return visited;
    }

    /// <summary>
    /// Builds a 1x1 layer whose only tile holds stone and uses the given mesh name. It is not
    /// placed in the scene tree, so the check that builds it frees it.
    /// </summary>
    private Layer CreateTestLayer(int level, string collapsedMesh)
    {
        // The level is set so that save files and pathfinding can tell the layers apart.
        Layer layer = new Layer { level = level };
        layer.currentResources = new List<string> { "stone" };
        // An empty ingredient list gives the layer a gate that costs nothing.
        layer.gateIngredients = new List<Ingredient>();
        layer.tiles = new Tile[1, 1];

        Tile tile = new Tile
        {
            GridPosition = new Vector2I(0, 0),
            Position = Vector3.Zero,
            collapsedMesh = collapsedMesh,
            containsResource = true,
            resource = new GameResource("stone")
        };

        layer.tiles[0, 0] = tile;
        return layer;
    }

    /// <summary>
    /// A layer counts as valid only when every tile collapsed to a mesh, at least one tile is the
    /// gate, and WFC.IsMapConnected accepts the tiles.
    /// </summary>
    private bool IsGeneratedLayerValid(Layer layer)
    {
        bool hasGate = false;

        foreach (Tile tile in layer.tiles)
        {
            // A null mesh means the tile never collapsed, so the layer fails at once without
            // looking at the rest.
            if (tile.collapsedMesh == null)
            {
                return false;
            }

            if (tile.collapsedMesh == "gate")
            {
                hasGate = true;
            }
        }

        if (!hasGate)
        {
            return false;
        }

        return WFC.IsMapConnected(layer.tiles, 1.0f);
    }

    /// <summary>
    /// Builds one entry shaped like those in GraphEdit's connection list, with from_node,
    /// from_port, to_node and to_port, and with node names as StringName.
    /// </summary>
    private Godot.Collections.Dictionary CreateConnection(string fromNode, int fromPort, string toNode, int toPort)
    {
        return new Godot.Collections.Dictionary
        {
            ["from_node"] = new StringName(fromNode),
            ["from_port"] = fromPort,
            ["to_node"] = new StringName(toNode),
            ["to_port"] = toPort
        };
    }

    /// <summary>
    /// These helpers throw a plain Exception carrying the message, which Run catches, counts and
    /// prints.
    /// </summary>
    private void AssertTrue(bool value, string message)
    {
        if (!value)
        {
            throw new Exception(message);
        }
    }

    private void AssertFalse(bool value, string message)
    {
        if (value)
        {
            throw new Exception(message);
        }
    }

    /// <summary>
    /// EqualityComparer.Default uses the type's Equals, so values such as Vector3 and Color must
    /// match exactly, with no tolerance.
    /// </summary>
    private void AssertEqual<T>(T expected, T actual, string message)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
        {
            throw new Exception($"{message}: expected {expected}, got {actual}");
        }
    }

    /// <summary>
    /// Passes when the difference is at most the tolerance; for example, expected 12.5, actual
    /// 12.5004 and a tolerance of 0.001 pass.
    /// </summary>
    private void AssertClose(float expected, float actual, float tolerance, string message)
    {
        if (Math.Abs(expected - actual) > tolerance)
        {
            throw new Exception($"{message}: expected {expected}, got {actual}");
        }
    }
}
