/*
 * Gives static access to two sound effects and the master volume. The scene node registers itself
 * as instance in _Ready and clears that in _ExitTree only if it is still the registered one. The
 * play methods do nothing when there is no instance or player.
 */
using Godot;

public partial class SoundManager : Node
{
    private static SoundManager instance;

    [Export]
    private AudioStreamPlayer buttonSound;

    [Export]
    private AudioStreamPlayer miningSound;

    public override void _Ready()
    {
        instance = this;
    }

    public override void _ExitTree()
    {
        // A newer manager that registered in the meantime stays in place.
        if (instance == this)
        {
            instance = null;
        }
    }

    public static void PlayButton()
    {
        if (instance == null || instance.buttonSound == null) return;

        instance.buttonSound.Play();
    }

    public static void PlayMining()
    {
        if (instance == null || instance.miningSound == null) return;

        instance.miningSound.Play();
    }

    public static void SetMasterVolume(float percent)
    {
        percent = Mathf.Clamp(percent, 0f, 1f);
        int busIndex = AudioServer.GetBusIndex("Master");
        // A linear 0–1 value is turned into decibels, e.g. 0.5 gives about −6 dB. Zero is muted
        // outright because its decibel value is negative infinity.
        AudioServer.SetBusVolumeDb(busIndex, Mathf.LinearToDb(percent));
        AudioServer.SetBusMute(busIndex, percent <= 0f);
    }
}
