/*
 * Starts the Steam API through GodotSteam when enabled. Only after a zero init status does it pump
 * callbacks each frame and shut Steam down when the node leaves the tree; isSteamInitialized gates
 * both.
 */
using Godot;
using GodotSteam;

public partial class SteamworksHandler : Node
{
    [Export]
    private bool enableSteam = true;
    private bool isSteamInitialized;

    public override void _Ready()
    {
        if (!enableSteam) return;

        var initStatus = Steam.SteamInitEx(false);
        // Any nonzero status leaves isSteamInitialized false, so _Process and _ExitTree skip Steam
        // entirely.
        if ((int)initStatus.Status != 0) return;

        isSteamInitialized = true;
    }

    public override void _Process(double delta)
    {
        if (!isSteamInitialized) return;

        Steam.RunCallbacks();
    }

    public override void _ExitTree()
    {
        if (!isSteamInitialized) return;

        Steam.SteamShutdown();
    }
}
