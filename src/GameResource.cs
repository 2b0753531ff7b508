/*
 * Models a source of one item that Extract drains over time, either from a finite stock or
 * endlessly. A new resource starts full at a random maximum. FromSaveData rebuilds one from a
 * ResourceSaveData snapshot, and CreateSaveData writes it back field for field. MakeEndless stops
 * the stock from counting down and slows output to one unit per four seconds.
 */
using System.Text.Json;

public class GameResource
{
    private const float NormalExtractionSpeed = 1f;
    private const float EndlessExtractionSpeed = 4f;

    public string name;
    public ItemData item;

    int currentAmount;
    int maxAmount;
    bool isEndless = false;

    /// <summary>
    /// Seconds that must build up before one unit comes out: 1 for normal resources and 4 for
    /// endless ones.
    /// </summary>
    float extractionSpeed = NormalExtractionSpeed;            // seconds per extraction
    double timeSinceLastExtraction = 0;

    public GameResource(string name)
    {
        this.name = name;
        this.maxAmount = GameData.rand.Next(1000, 10000);
        this.currentAmount = maxAmount;
        isEndless = false;
        extractionSpeed = NormalExtractionSpeed;

        item = GameData.availableItems[name];
    }

    public static GameResource FromSaveData(ResourceSaveData saveData)
    {
        // The constructor runs first, so a load still draws a random amount and looks up the item
        // before the saved values overwrite them.
        var resource = new GameResource(saveData.Name)
        {
            currentAmount = saveData.CurrentAmount,
            maxAmount = saveData.MaxAmount,
            isEndless = saveData.IsEndless,
            extractionSpeed = saveData.ExtractionSpeed,
            timeSinceLastExtraction = saveData.TimeSinceLastExtraction
        };

        resource.NormalizeExtractionSpeed();
        return resource;
    }

    public ResourceSaveData CreateSaveData()
    {
        return new ResourceSaveData
        {
            Name = name,
            CurrentAmount = currentAmount,
            MaxAmount = maxAmount,
            IsEndless = isEndless,
            ExtractionSpeed = extractionSpeed,
            TimeSinceLastExtraction = timeSinceLastExtraction
        };
    }

    public bool Extract(double delta)
    {
        timeSinceLastExtraction += delta;
        if (timeSinceLastExtraction < extractionSpeed)
        {
            return false;
        }

        // Resetting to zero drops any overshoot. At speed 1 with steps of 0.4, the timer reads
        // 0.4, 0.8 and 1.2, then fires, and the extra 0.2 is lost.
        timeSinceLastExtraction = 0;

        if (isEndless)
        {
            return true;
        }

        if (currentAmount <= 0)
        {
            return false;
        }

        currentAmount--;
        return true;
    }

    public bool CanExtract()
    {
        // Unlike Extract, this also requires the item's research to be RESEARCHED.
        return (isEndless || currentAmount > 0) && GameData.availableResearch[item.Research].state == ResearchState.RESEARCHED;
    }

    public void MakeEndless()
    {
        isEndless = true;
        extractionSpeed = EndlessExtractionSpeed;
    }

    public bool IsEndless()
    {
        return isEndless;
    }

    public float GetExtractionSpeed()
    {
        return extractionSpeed;
    }

    /// <summary>
    /// Keeps loaded endless resources at least as slow as the endless rate. A saved speed of 1 or
    /// less becomes 4, while any speed above 1 is kept.
    /// </summary>
    void NormalizeExtractionSpeed()
    {
        if (!isEndless)
        {
            return;
        }

        if (extractionSpeed > NormalExtractionSpeed)
        {
            return;
        }

        extractionSpeed = EndlessExtractionSpeed;
    }
}
