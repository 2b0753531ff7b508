/*
 * Draws tiles by instancing: Build groups the render data by mesh key and writes each group's
 * transforms into the MultiMeshInstance3D supplied for that key at construction. Each Build call
 * replaces everything drawn by the previous one.
 */
using Godot;
using System.Collections.Generic;

/// <summary>
/// One tile to draw: its mesh key picks the multimesh, and its placeholders tell where content goes.
/// </summary>
public class TileRenderData
{
    public Tile Tile;
    public string MeshKey;
    public Transform3D Transform;
    public List<Placeholder> Placeholders;
}

public class MultiMeshHandler
{
    private readonly Dictionary<string, MultiMeshInstance3D> multiMeshes;

    public MultiMeshHandler(Dictionary<string, MultiMeshInstance3D> multiMeshes)
    {
        this.multiMeshes = multiMeshes;
    }

    public void Build(List<TileRenderData> tiles)
    {
        // Every multimesh is emptied first, so a mesh key missing from this batch shows no
        // leftover instances.
        foreach (MultiMeshInstance3D multiMeshInstance in multiMeshes.Values)
            multiMeshInstance.Multimesh.InstanceCount = 0;

        var batches = new Dictionary<string, List<Transform3D>>();

        foreach (var tile in tiles)
        {
            if (!batches.ContainsKey(tile.MeshKey))
                batches[tile.MeshKey] = new List<Transform3D>();

            batches[tile.MeshKey].Add(tile.Transform);
        }

        foreach (var pair in batches)
        {
            // Each MeshKey in the input must exist in the dictionary given to the constructor, or
            // this indexer throws KeyNotFoundException.
            var multiMesh = multiMeshes[pair.Key].Multimesh;
            var transforms = pair.Value;

            // The instance count is set before any transform is written, and instance i gets the
            // i-th transform in input order.
            multiMesh.InstanceCount = transforms.Count;

            for (int i = 0; i < transforms.Count; i++)
                multiMesh.SetInstanceTransform(i, transforms[i]);
        }
    }
}
