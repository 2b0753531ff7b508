/*
 * Builds an AStar3D graph over the tiles of every layer that have a collapsed mesh, and answers
 * path and nearest-point queries on it. Grid coordinates, with Y as the layer, map to graph ids
 * through two dictionaries filled by GetOrCreateId. BuildAStarGraph must run before GetPath or
 * GetClosestStartPoint: it adds all points, then links neighbours WFC allows walking between, then
 * applies each layer's gate state. Vertical links from gate tiles are recorded per layer, so
 * UpdateGatePoint can open or close them later without a rebuild.
 */
using Godot;
using System.Collections.Generic;

public static class Pathfinding
{
    private static AStar3D aStar = new();
    private static Dictionary<Vector3I, long> coordToId = new();
    private static Dictionary<long, Vector3I> idToCoord = new();
    /// <summary>
    /// Ids start at 1 and restart on every rebuild, so an id is only meaningful for the graph it
    /// was created in.
    /// </summary>
    private static long nextId = 1;
    /// <summary>
    /// Keyed by the gate tile's layer, holding one graph link per layer.
    /// </summary>
    private static Dictionary<int, (long from, long to)> verticalConnections = new();

    private static long GetOrCreateId(Vector3I coord)
    {
        if (coordToId.TryGetValue(coord, out long id))
            return id;

        id = nextId++;
        coordToId[coord] = id;
        idToCoord[id] = coord;
        return id;
    }

    public static void BuildAStarGraph()
    {
        // Everything is cleared so a rebuild, such as after loading, starts from an empty graph.
        aStar.Clear();
        coordToId.Clear();
        idToCoord.Clear();
        verticalConnections.Clear();
        nextId = 1;

        for(int layer = 0; layer < GameData.ruinSize; layer++)
        {
            for(int x = 0; x < GameData.layerSize; x++)
            {
                for(int z = 0; z < GameData.layerSize; z++)
                {
                    AddPointIfValid(x, layer, z);
                }
            }
        }

        // Points are linked only after all of them exist, so each neighbour lookup in coordToId
        // sees the whole graph.
        foreach(var pair in coordToId)
            ConnectPoint(pair.Key, pair.Value);

        // Each gate link follows its layer's gate, so a gate opened before a load stays open.
        for(int layer = 0; layer < GameData.ruinSize; layer++)
            UpdateGatePoint(layer, GameData.map[layer].isGateOpen);
    }

    private static void AddPointIfValid(int x, int y, int z)
    {
        var gridCoord = new Vector3I(x, y, z);
        Tile tile = GameData.map[y].tiles[x, z];
        // Tiles without a collapsed mesh get no point and cannot be reached by any path.
        if (tile == null || tile.collapsedMesh == null)
            return;

        long id = GetOrCreateId(gridCoord);
        // Cost 1 for each tile, can be adjusted to differ between layers
        aStar.AddPoint(id, tile.Position, 1);
    }

    private static void ConnectPoint(Vector3I from, long fromId)
    {
        foreach (Vector3I direction in WFC.offsets3D)
        {
            Vector3I to = new(from.X + direction.X, from.Y + direction.Y, from.Z + direction.Z);
            if (!coordToId.ContainsKey(to))
                continue;
            if (!WFC.CanWalk3D(from, to))
                continue;

            long toId = coordToId[to];
            // Vertical connections are gates, so close off separately
            if (TryRegisterGateConnection(from, to, fromId, toId))
                continue;

            // AStar3D links are bidirectional by default, so when the neighbour later visits this
            // point, ConnectPointsIfNeeded finds the link already there and skips it.
            ConnectPointsIfNeeded(fromId, toId);
        }
    }

    // Track gates that connect two layers together so they can be closed off
    private static bool TryRegisterGateConnection(Vector3I from, Vector3I to, long fromId, long toId)
    {
        if (from.Y == to.Y)
            return false;

        Tile tile = GameData.map[from.Y].tiles[from.X, from.Z];
        // A vertical step counts as a gate only when the starting tile's mesh is "gate"; other
        // vertical steps fall through and are linked permanently.
        if (tile.collapsedMesh != "gate")
            return false;

        verticalConnections[from.Y] = (fromId, toId);

        // A closed gate is still recorded, so opening it later can add the link.
        if (GameData.map[from.Y].isGateOpen)
            ConnectPointsIfNeeded(fromId, toId);

        return true;
    }

    private static void ConnectPointsIfNeeded(long fromId, long toId)
    {
        if (aStar.ArePointsConnected(fromId, toId))
            return;

        aStar.ConnectPoints(fromId, toId);
    }

    // Open or close the transition between the two layers connected by the gate
    public static void UpdateGatePoint(int layer, bool isOpen)
    {
        // Layers with no recorded gate link are ignored.
        if (!verticalConnections.ContainsKey(layer))
            return;

        var (fromId, toId) = verticalConnections[layer];
        if (isOpen)
        {
            ConnectPointsIfNeeded(fromId, toId);
            return;
        }

        if (aStar.ArePointsConnected(fromId, toId))
            aStar.DisconnectPoints(fromId, toId);
    }

    public static List<Vector3> GetPath(Vector3I start, Vector3I end)
    {
        // Coordinates without a graph point return an empty path.
        if (!coordToId.ContainsKey(start) || !coordToId.ContainsKey(end))
            return new();

        long startId = coordToId[start];
        long endId = coordToId[end];
        return new List<Vector3>(aStar.GetPointPath(startId,endId));
    }

    public static Vector3I GetClosestStartPoint(Vector3 robotPosition)
    {
        // The nearest point is found by world position, so a robot between tiles maps to whichever
        // tile point is closer; the graph must already be built.
        long closest = aStar.GetClosestPoint(robotPosition);
        return idToCoord[closest];
    }
}
