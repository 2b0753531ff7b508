/*
 * Holds the static tile rules for the wave-function-collapse map and the walkability checks built
 * on them. tileConnections lists the open sides of each tile key, and CanConnect compares two keys
 * across a side. FillAdjacencies turns that comparison into a per-key, per-direction table of
 * allowed neighbours, while weights drives Tile's random choice. After collapse, CanWalk,
 * CanWalk3D and IsMapConnected reuse the same open-side data in a stricter mode to test movement
 * and layer reachability. GetBorderPossibilities limits edge cells to tiles with no opening to the
 * outside.
 */
using System;
using System.Collections.Generic;
using Godot;

public static class WFC {
    /// <summary>
    /// None is not in dirs and no tile lists it; Opposite maps it to itself.
    /// </summary>
    public enum Direction {
        Backward,
        Forward,
        Left,
        Right,
        None,
        Up,
        Down
    }

    /// <summary>
    /// Empty until FillAdjacencies runs.
    /// </summary>
    public static Dictionary<string, Dictionary<Direction, List<string>>> adjacency = new();

    /// <summary>
    /// IsMapConnected pairs dirs[i] with offsets2D[i], so the first four entries must stay in the
    /// same order as offsets2D.
    /// </summary>
    public static readonly Direction[] dirs = {
        Direction.Backward, Direction.Forward, Direction.Left, Direction.Right, Direction.Up, Direction.Down
    };
    /// <summary>
    /// X and Y here are the grid's X and Z: Backward is -Z, Forward +Z, Left -X, Right +X, matching
    /// the directions CanWalk3D derives from dx and dz.
    /// </summary>
    public static readonly Vector2I[] offsets2D = {
        new(0, -1), new(0, 1), new(-1, 0), new(1, 0)
    };
    public static readonly Vector3I[] offsets3D = {
        new(0, 0, -1), new(0, 0, 1), new(-1, 0, 0), new(1, 0, 0), new(0, -1, 0), new(0, 1, 0)
    };

    public static Direction Opposite(Direction dir) =>
        dir switch {
            Direction.Backward => Direction.Forward,
            Direction.Forward => Direction.Backward,
            Direction.Left => Direction.Right,
            Direction.Right => Direction.Left,
            Direction.Up => Direction.Down,
            Direction.Down => Direction.Up,
            _ => dir
        };

    /// <summary>
    /// Open sides per tile key. Every key but spawn is open Up, and only gate is open Down, so in
    /// matching mode the Up neighbour of any tile that is open Up can only be gate.
    /// </summary>
    public static Dictionary<string, HashSet<Direction>> tileConnections = new() {
        ["t_right"] = new() { Direction.Backward, Direction.Forward, Direction.Right, Direction.Up },
        ["t_left"] = new() { Direction.Backward, Direction.Forward, Direction.Left, Direction.Up },
        ["t_up"] = new() { Direction.Left, Direction.Right, Direction.Backward, Direction.Up },
        ["t_down"] = new() { Direction.Left, Direction.Right, Direction.Forward, Direction.Up },
        ["end_up"] = new() { Direction.Backward, Direction.Up },
        ["end_down"] = new() { Direction.Forward, Direction.Up },
        ["end_left"] = new() { Direction.Left, Direction.Up },
        ["end_right"] = new() { Direction.Right, Direction.Up },
        ["straight_left_right"] = new() { Direction.Left, Direction.Right, Direction.Up },
        ["straight_up_down"] = new() { Direction.Backward, Direction.Forward, Direction.Up },
        ["corner_up_left"] = new() { Direction.Backward, Direction.Left, Direction.Up },
        ["corner_up_right"] = new() { Direction.Backward, Direction.Right, Direction.Up },
        ["corner_down_left"] = new() { Direction.Forward, Direction.Left, Direction.Up },
        ["corner_down_right"] = new() { Direction.Forward, Direction.Right, Direction.Up },
        ["junction"] = new() { Direction.Backward, Direction.Forward, Direction.Left, Direction.Right, Direction.Up },
        ["gate"] = new() { Direction.Backward, Direction.Forward, Direction.Left, Direction.Right, Direction.Up, Direction.Down },
        ["spawn"] = new() { Direction.Forward, Direction.Left }
    };

    /// <summary>
    /// Relative odds for Tile.ChooseWeighted; gate and spawn weigh 0, so they add no share to the
    /// total.
    /// </summary>
    public static Dictionary<string, float> weights = new() {
        ["junction"] = 3f,
        ["t_up"] = 3f,
        ["t_down"] = 3f,
        ["t_left"] = 3f,
        ["t_right"] = 3f,
        ["straight_left_right"] = 2f,
        ["straight_up_down"] = 2f,
        ["corner_up_left"] = 0.7f,
        ["corner_up_right"] = 0.7f,
        ["corner_down_left"] = 0.7f,
        ["corner_down_right"] = 0.7f,
        ["end_up"] = 0.2f,
        ["end_down"] = 0.1f,
        ["end_left"] = 0.2f,
        ["end_right"] = 0.3f,
        ["gate"] = 0.0f,
        ["spawn"] = 0.0f
    };

    /// <summary>
    /// With checkWalking, both facing sides must be open; otherwise the sides only have to agree.
    /// Example, going Backward: straight_left_right against junction gives false (closed vs open
    /// Forward), but against straight_left_right gives true (both closed).
    /// </summary>
    public static bool CanConnect(string a, string b, Direction direction, bool checkWalking) {
        var aDirs = tileConnections[a];
        var bDirs = tileConnections[b];

        bool aHasDir = aDirs.Contains(direction);
        bool bHasOpp = bDirs.Contains(Opposite(direction));

        if (checkWalking)
            return aHasDir && bHasOpp;

        return aHasDir == bHasOpp;
    }

    /// <summary>
    /// Tries every ordered pair of keys in every Direction value, including None, Up and Down;
    /// since no tile lists None, each key's None entry holds all keys.
    /// </summary>
    public static void FillAdjacencies() {
        foreach (var tile in tileConnections.Keys) {
            adjacency[tile] = new();
            foreach (Direction dir in Enum.GetValues(typeof(Direction))) {
                var valid = new List<string>();
                foreach (var other in tileConnections.Keys) {
                    if (CanConnect(tile, other, dir, false))
                        valid.Add(other);
                }
                adjacency[tile][dir] = valid;
            }
        }
    }

    /// <summary>
    /// Needs a collapsed tile whose key is in tileConnections; with the current table every entry
    /// is non-empty and none has None, so every known key counts as walkable.
    /// </summary>
    public static bool IsWalkable(Tile tile) {
        var connections = tileConnections[tile.collapsedMesh];
        return connections.Count > 0 && !connections.Contains(Direction.None);
    }

    /// <summary>
    /// Only the target's walkability is checked here; the move then needs both tiles open toward
    /// each other.
    /// </summary>
    public static bool CanWalk(Tile[,] layer, Vector2I from, Vector2I to, Direction dir) {
        Tile tileA = layer[from.X, from.Y];
        Tile tileB = layer[to.X, to.Y];

        if (!IsWalkable(tileB))
            return false;

        return CanConnect(tileA.collapsedMesh, tileB.collapsedMesh, dir, true);
    }

    /// <summary>
    /// Positions are (X, layer, Z): Y selects the layer in GameData.map and X and Z index its
    /// tiles.
    /// </summary>
    public static bool CanWalk3D(Vector3I from, Vector3I to) {
        Tile tileA = GameData.map[from.Y].tiles[from.X, from.Z];
        Tile tileB = GameData.map[to.Y].tiles[to.X, to.Z];

        if (tileA == null || tileB == null)
            return false;

        // Vertical moves go one layer at a time through a gate: moving to a lower Y needs the
        // target to be a gate, moving to a higher Y needs the source to be one; no side checks
        // apply.
        if (from.Y != to.Y) {
            if (Math.Abs(from.Y - to.Y) != 1)
                return false;

            if (from.Y > to.Y)
                return tileB.collapsedMesh == "gate";

            else
                return tileA.collapsedMesh == "gate";
        }

        int dx = to.X - from.X;
        int dz = to.Z - from.Z;

        // Rejects diagonals and staying put; dx 1 with dz 1 sums to 2.
        if (Math.Abs(dx) + Math.Abs(dz) != 1)
            return false;

        Direction dir;
        if (dx == 1) dir = Direction.Right;
        else if (dx == -1) dir = Direction.Left;
        else if (dz == 1) dir = Direction.Forward;
        else if (dz == -1) dir = Direction.Backward;
        else return false;

        return CanWalk(GameData.map[from.Y].tiles, new Vector2I(from.X, from.Z), new Vector2I(to.X, to.Z), dir);
    }

    /// <summary>
    /// Randomized flood fill from (1, 1) over cells InBounds accepts, following only moves CanWalk
    /// allows. It succeeds once the visited count reaches (size - 1)² × threshold: for a 10×10
    /// layer and 0.8 that is 81 × 0.8 = 64.8, so 65 cells. It fails if the frontier empties or the
    /// iteration cap is passed first.
    /// </summary>
    public static bool IsMapConnected(Tile[,] layer, float accessibilityThreshold) {
        HashSet<Vector2I> visited = new();
        List<Vector2I> toVisit = new() { new(1, 1) };

        int iterations = 0;

        while (toVisit.Count > 0) {
            var current = TakeRandomPosition(toVisit);
            // A position can be queued more than once; repeats are skipped here before they count
            // as an iteration.
            if (!visited.Add(current))
                continue;

            for (int i = 0; i < offsets2D.Length; i++) {
                var neighbor = current + offsets2D[i];
                if (!InBounds(neighbor, layer.GetLength(0)))
                    continue;

                if (!CanWalk(layer, current, neighbor, dirs[i]))
                    continue;

                toVisit.Add(neighbor);
            }

            iterations++;
            if (iterations > layer.Length * 2)
                break;

            if (visited.Count >= Math.Pow(layer.GetLength(0) - 1, 2) * accessibilityThreshold)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Removes a random element in constant time by moving the last element into its slot; list
    /// order is not kept, which the flood fill does not need.
    /// </summary>
    private static Vector2I TakeRandomPosition(List<Vector2I> positions) {
        int index = GameData.rand.Next(positions.Count);
        var value = positions[index];
        positions[index] = positions[^1];
        positions.RemoveAt(positions.Count - 1);
        return value;
    }

    /// <summary>
    /// The lower bound is exclusive, so row and column 0 never pass; valid indices run from 1 to
    /// layerSize - 1.
    /// </summary>
    public static bool InBounds(Vector2I pos, int layerSize) => pos.X > 0 && pos.Y > 0 && pos.X < layerSize && pos.Y < layerSize;

    /// <summary>
    /// Edge cells get tiles with no opening toward the outside. At x 0, z 0 the only choice is
    /// corner_down_right, which is open Forward (+Z) and Right (+X). Other edge cells get a
    /// straight or T piece, and interior cells get an empty list.
    /// </summary>
    public static List<string> GetBorderPossibilities(int x, int z) {
        bool left = x == 0;
        bool right = x == GameData.layerSize - 1;
        bool down = z == 0;
        bool up = z == GameData.layerSize - 1;

        if (left && down) return new() { "corner_down_right" };
        if (left && up) return new() { "corner_up_right" };
        if (right && down) return new() { "corner_down_left" };
        if (right && up) return new() { "corner_up_left" };
        if (down) return new() { "straight_left_right", "t_down" };
        if (up) return new() { "straight_left_right", "t_up" };
        if (left) return new() { "straight_up_down", "t_right" };
        if (right) return new() { "straight_up_down", "t_left" };

        return new();
    }
}
