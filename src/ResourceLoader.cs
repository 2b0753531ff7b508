using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

public static class ResourceLoader {
    private const String LayerPrefabPath = "res://Prefabs/Layer.tscn";
    private const String RobotPrefabPath = "res://Prefabs/Robot/Robot.tscn";
    private const String RobotDisplayPath = "res://Prefabs/Robot/RobotDisplay.tscn";
    private const String ItemDisplayPath = "res://Prefabs/Crafting/ItemDisplay.tscn";
    private const String RecipesPath = "res://Assets/Recipes.json";
    private const String ResearchPath = "res://Assets/Research.json";

    public static PackedScene LoadLayerPrefab() {
        return GD.Load<PackedScene>(ResourceLoader.LayerPrefabPath);
    }

    public static PackedScene LoadRobotPrefab() {
        return GD.Load<PackedScene>(ResourceLoader.RobotPrefabPath);
    }

    public static PackedScene LoadRobotDisplay() {
        return GD.Load<PackedScene>(ResourceLoader.RobotDisplayPath);
    }

    public static PackedScene LoadItemDisplay() {
        return GD.Load<PackedScene>(ResourceLoader.ItemDisplayPath);
    }

    /// <summary>
    /// Loads any texture by a path the caller supplies.
    /// </summary>
    public static Texture2D LoadPath(string path) {
        return GD.Load<Texture2D>(path);
    }
    
    public static Dictionary<String, MeshInstance3D> LoadTiles() {
        Dictionary<String, MeshInstance3D> tiles = new();
        // Each call instantiates a new node tree. Every child must be a MeshInstance3D or the
        // foreach cast throws, and child names that differ only in case collide in Add, because
        // keys are lowercased.
        foreach(MeshInstance3D tile in GD.Load<PackedScene>("res://Assets/Objects/Tiles.glb").Instantiate().GetChildren()) {
            tiles.Add(tile.Name.ToString().ToLower(), tile);
        }
        return tiles;
    }

    public static Dictionary<String, MeshInstance3D> LoadDecorations() {
        Dictionary<String, MeshInstance3D> decorations = new();
        // Same pattern as LoadTiles, with names lowercased so lookups by lowercase key work.
        foreach(MeshInstance3D decoration in GD.Load<PackedScene>("res://Assets/Objects/Decorations.glb").Instantiate().GetChildren()) {
            decorations.Add(decoration.Name.ToString().ToLower(), decoration);
        }
        return decorations;
    }

    public static Dictionary<ProgramNode, PackedScene> LoadDSLNodes() {
        // Each call creates new node instances as keys, one for each of the ten program-node
        // types, each paired with the scene that draws it.
        return new() {
            { new StartNode(), GD.Load<PackedScene>("res://Prefabs/DSL/StartNode.tscn") },
            { new MoveNode(), GD.Load<PackedScene>("res://Prefabs/DSL/MoveNode.tscn") },
            { new HarvestNode(), GD.Load<PackedScene>("res://Prefabs/DSL/HarvestNode.tscn") },
            { new CraftNode(), GD.Load<PackedScene>("res://Prefabs/DSL/CraftNode.tscn") },
            { new ExploreNode(), GD.Load<PackedScene>("res://Prefabs/DSL/ExploreNode.tscn") },
            { new IfNode(), GD.Load<PackedScene>("res://Prefabs/DSL/IfNode.tscn") },
            { new ForNode(), GD.Load<PackedScene>("res://Prefabs/DSL/ForNode.tscn") },
            { new WhileNode(), GD.Load<PackedScene>("res://Prefabs/DSL/WhileNode.tscn") },
            { new MaintainNode(), GD.Load<PackedScene>("res://Prefabs/DSL/MaintainNode.tscn") },
            { new SacrificeNode(), GD.Load<PackedScene>("res://Prefabs/DSL/SacrificeNode.tscn") },
        };
    }

    public static  Dictionary<string, Texture2D> LoadResourceSymbols() {
        // Keys are resource ids, e.g. "iron_ore", and match the key set of LoadResourceWeights.
        return new Dictionary<string, Texture2D> {
            {"iron_ore", GD.Load<Texture2D>("res://Assets/Images/Resources/IronSymbol.png")},
            {"tin_ore", GD.Load<Texture2D>("res://Assets/Images/Resources/TinSymbol.png")},
            {"copper_ore", GD.Load<Texture2D>("res://Assets/Images/Resources/CopperSymbol.png")},
            {"mushroom", GD.Load<Texture2D>("res://Assets/Images/Resources/MushroomSymbol.png")},
            {"spider_silk", GD.Load<Texture2D>("res://Assets/Images/Resources/SpiderSilkSymbol.png")},
            {"coal", GD.Load<Texture2D>("res://Assets/Images/Resources/CoalSymbol.png")},
            {"water", GD.Load<Texture2D>("res://Assets/Images/Resources/WaterSymbol.png")},
            {"stone", GD.Load<Texture2D>("res://Assets/Images/Resources/StoneSymbol.png")}
        };
    }

    public static Dictionary<string, float[]> LoadResourceWeights() {
        // Each resource id maps to a pair of weights in fixed order, e.g. iron_ore to 0.05 and 1,
        // so the position of each value inside an array carries meaning.
        return new Dictionary<string, float[]> {
            {"iron_ore", new float[] {0.05f,  1f}},
            {"tin_ore", new float[] {0.3f, 0.7f}},
            {"copper_ore", new float[] {0.3f, 0.7f}},
            {"mushroom", new float[] {0.3f, 0.1f}},
            {"spider_silk", new float[] {0.8f, 0.4f}},
            {"coal", new float[] {1f, 0.3f}},
            {"water", new float[] {0.4f, 0.2f}},
            {"stone", new float[] {1f, 0.5f}}
        };
    }

    public static SortedDictionary<String, ItemData> LoadItems() {
        using FileAccess file = FileAccess.Open(RecipesPath, FileAccess.ModeFlags.Read);
        
        // A missing or unopenable recipe file yields an empty item table instead of an error.
        if(file == null) {
            return new();
        }
        String json = file.GetAsText();
        // Items stay ordered by id under the default string comparer.
        SortedDictionary<String, ItemData> items = new();
        // Malformed JSON makes Deserialize throw; a literal null gives null, handled below.
        List<ItemData> loadedItems = JsonSerializer.Deserialize<List<ItemData>>(json);

        if (loadedItems == null) {
            return items;
        }

        foreach(var item in loadedItems) {
            // Add throws if two entries share an Id, so ids in the file must be unique.
            items.Add(item.Id, item);
        }

        return items;
    }

    public static Dictionary<String, Research> LoadResearch() {
        using FileAccess file = FileAccess.Open(ResearchPath, FileAccess.ModeFlags.Read);
        
        if(file == null) {
            return new();
        }
        String json = file.GetAsText();

        Dictionary<String, Research> research = new();
        // Same flow as LoadItems: no file gives an empty table, and a null list gives an empty
        // result.
        List<ResearchData> loadedResearch = JsonSerializer.Deserialize<List<ResearchData>>(json);

        if (loadedResearch == null) {
            return research;
        }

        foreach(var researchData in loadedResearch) {
            // Each definition is wrapped in a new Research object that carries run progress;
            // duplicate ids make Add throw.
            research.Add(researchData.Id, new Research(researchData));
        }

        return research;
    }

    public static Texture2D LoadDSLTooltip(string title) {
        return GD.Load<Texture2D>("res://Assets/Images/Nodes/" + title.ToLower() + ".png");
    }
}
