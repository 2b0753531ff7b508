/*
 * Holds one grid cell of the wave-function-collapse map and the content spawned onto it. Its
 * candidate mesh keys must first be set with SetMeshes or Reset. Propagate then narrows them as
 * neighbours settle, and Collapse reduces them to a single key. Once the cell is collapsed, both
 * methods return early. The contains flags decide what SpawnContent places under ContentNode, and
 * VisitTile later reveals that node and raises OnTileVisited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public class Tile {
    /// <summary>
    /// Remaining candidate keys for this cell; Collapse empties it, and Propagate can empty it when
    /// nothing fits.
    /// </summary>
    public Dictionary<string, MeshInstance3D> tileMeshes;
    /// <summary>
    /// Null until Collapse runs; a non-null value makes Collapse and Propagate return early.
    /// </summary>
    public string collapsedMesh;
    public Vector3 Position;
    public Vector2I GridPosition;
    public Node3D ContentNode;

    public bool containsLight;
    public bool containsDecoration;
    public bool containsResource;

    public GameResource resource;
    public bool wasVisited;
    public event EventHandler OnTileVisited;

    public void SetMeshes(Dictionary<string, MeshInstance3D> tileMeshes) {
        // Copies the dictionary so that Collapse and Propagate, which remove keys, never alter the
        // caller's shared set.
        this.tileMeshes = new(tileMeshes);
    }

    /// <summary>
    /// Returns "" if already collapsed and "ERR" when no candidates remain; otherwise it returns
    /// the chosen key. A non-empty tile argument is taken as given, even if it is not among the
    /// candidates.
    /// </summary>
    public string Collapse(string tile) {
        if (collapsedMesh != null)
            return "";

        if (tileMeshes.Keys.Count <= 0)
            return "ERR";

        if (tile.Length > 0)
            collapsedMesh = tile;
        else
            collapsedMesh = ChooseWeighted();

        tileMeshes.Clear();
        return collapsedMesh;
    }

    /// <summary>
    /// Roulette choice over the remaining keys using WFC.weights. Example: candidates junction (3)
    /// and straight_left_right (2) give a total of 5; r = 3.5 passes junction at 3 and lands on
    /// straight_left_right at 5. If every candidate weighs 0, r is 0 and the first key is returned.
    /// </summary>
    private string ChooseWeighted() {
        float totalWeight = 0;
        foreach (var key in tileMeshes.Keys)
            totalWeight += WFC.weights[key];

        float r = (float)(GameData.rand.NextDouble() * totalWeight);
        float cumulative = 0;

        foreach (var key in tileMeshes.Keys) {
            cumulative += WFC.weights[key];
            if (r <= cumulative)
                return key;
        }

        // Reached only if r exceeds the final cumulative sum.
        return "junction";
    }

    /// <summary>
    /// Drops every candidate not in possibleKeys and returns how many were dropped. It returns 0
    /// for a collapsed tile, or int.MaxValue when no candidate survives, so a contradiction stands
    /// apart from a plain count.
    /// </summary>
    public int Propagate(HashSet<string> possibleKeys) {
        int changes = 0;
        if (collapsedMesh != null)
            return 0;

        // ToList snapshots the keys because removing from a dictionary while enumerating it
        // throws.
        foreach (var key in tileMeshes.Keys.ToList()) {
            if (possibleKeys.Contains(key))
                continue;

            tileMeshes.Remove(key);
            changes++;
        }

        if (tileMeshes.Count == 0)
            return int.MaxValue;

        return changes;
    }

    public void Reset(Dictionary<string, MeshInstance3D> tileMeshes) {
        collapsedMesh = null;
        containsLight = false;
        containsDecoration = false;
        containsResource = false;
        resource = null;
        wasVisited = false;
        SetMeshes(tileMeshes);
    }

    /// <summary>
    /// Each placeholder gets at most one kind of content; light and resource placeholders never
    /// fall through to decorations, even when their own flag is false.
    /// </summary>
    public void SpawnContent(Dictionary<string, MeshInstance3D> contentMeshes, Transform3D transform, List<Placeholder> placeholders) {
        foreach (var placeholder in placeholders) {
            if (containsLight && placeholder.name == "light")
                SpawnLight(contentMeshes["light"], placeholder, transform);

            else if (containsResource && placeholder.name == "resource")
                SpawnResource(contentMeshes["resource"], placeholder, transform);

            else if (containsDecoration && placeholder.name != "light" && placeholder.name != "resource")
                SpawnDecorations(contentMeshes, placeholder, transform);
        }
    }

    private void SpawnLight(MeshInstance3D lightMesh, Placeholder placeholder, Transform3D transform) {
        var newLightMesh = new MeshInstance3D() {
            Mesh = lightMesh.Mesh,
            Position = placeholder.transform.Origin
        };

        var newLight = new OmniLight3D() {
            OmniAttenuation = 2,
            LightColor = GameData.lightColor,
            ShadowEnabled = true,
            LightEnergy = 100f,
            LightIndirectEnergy = 1.5f,
            OmniRange = 20,
            Position = placeholder.transform.Origin
        };

        // The light is moved a little from the placeholder toward the tile.
        newLight.Position = newLight.Position.MoveToward(transform.Origin, 0.1f);
        // Recorded in LightHandler.lights in addition to being placed in the scene.
        LightHandler.lights.Add(newLight);
        newLightMesh.AddChild(newLight);
        ContentNode.AddChild(newLightMesh);
        // LookAt runs after AddChild because it works from the global transform, which needs the
        // node in the scene tree; it turns the mesh toward the tile's origin.
        newLightMesh.LookAt(transform.Origin, Vector3.Up);
    }

    private void SpawnResource(MeshInstance3D resourceMesh, Placeholder placeholder, Transform3D transform) {
        var newResourceMesh = new MeshInstance3D() {
            Mesh = resourceMesh.Mesh,
            Position = placeholder.transform.Origin
        };

        ContentNode.AddChild(newResourceMesh);
        newResourceMesh.LookAt(transform.Origin, Vector3.Up);
    }

    private void SpawnDecorations(Dictionary<string, MeshInstance3D> contentMeshes, Placeholder placeholder, Transform3D transform) {
        foreach (var key in contentMeshes.Keys) {
            // Keys are lower-cased before comparing, so a key "Rock" matches placeholder name
            // "rock", but placeholder names are not lower-cased; every matching key adds one mesh
            // instance.
            if (key.ToLower() != placeholder.name)
                continue;

            MeshInstance3D meshInst = new() {
                Mesh = contentMeshes[key].Mesh,
                Position = placeholder.transform.Origin
            };

            ContentNode.AddChild(meshInst);
        }
    }

    /// <summary>
    /// Sets the flag before raising OnTileVisited, so handlers already see wasVisited as true.
    /// </summary>
    public void VisitTile() {
        wasVisited = true;
        OnTileVisited?.Invoke(this, EventArgs.Empty);
        ContentNode.Visible = true;
    }
}
