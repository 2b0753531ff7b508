/*
 * Keeps a shared list of omni lights and recolours them together, dropping lights whose nodes were
 * freed.
 */
using System.Collections.Generic;

using Godot;

public static class LightHandler
{
    public static List<OmniLight3D> lights = new List<OmniLight3D>();

    public static void RedrawLights(Color color)
    {
        List<OmniLight3D> remainingLights = new();

        foreach (var light in lights)
        {
            if (GodotObject.IsInstanceValid(light))
            {
                light.LightColor = color;
                remainingLights.Add(light);
            }
        }

        // Replacing the list removes freed lights, so later redraws skip them.
        lights = remainingLights;
    }
}
