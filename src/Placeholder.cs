using Godot;
using System;

public class Placeholder
{
    public string name;
    public Transform3D transform;

    public Placeholder(string name, Transform3D transform)
    {
        // Placeholders might be named mesh_index to prevent name collisions
        this.name = name.Split("_")[0].ToLower();
        this.transform = transform;
    }
}
