using Godot;
using System.Text.Json.Serialization;

/// <summary>
/// A topic's progress. BLOCKED is the state a topic starts in before its parent is known to be
/// done; it is the same value as UNDEFINED.
/// </summary>
public enum ResearchState
{
    UNDEFINED,
    BLOCKED = UNDEFINED,
    AVAILABLE,
    LOCKED,
    RESEARCHING,
    RESEARCHED
}

/// <summary>
/// FINISHED_PARENT ends a topic and puts it back to AVAILABLE.
/// </summary>
public enum ResearchResult
{
    FAILED,
    RESEARCHING,
    FINISHED,
    FINISHED_PARENT
}

public class Research
{
    /// <summary>
    /// reference to the data for this research item
    /// </summary>
    public ResearchData data;

    /// <summary>
    /// how much time has been invested into research
    /// </summary>
    public double elapsedResearchTime;

    /// <summary>
    /// whether this research item paid for the necessary resources
    /// </summary>
    public bool paidResources;

    /// <summary>
    /// the current state of this research
    /// </summary>
    public ResearchState state;

    public Research(ResearchData data)
    {
        this.data = data;

        // Only the research with id "basics" starts available; all others begin blocked.
        state = data.Id == "basics" ? ResearchState.AVAILABLE : ResearchState.BLOCKED;
    }

    /// <summary>
    /// Pays the inputs once on the first successful call, then accumulates time until the craft
    /// time is reached.
    /// </summary>
    public ResearchResult Execute(double delta)
    {
        // The paid flag keeps later calls from charging the inputs again.
        if (!paidResources)
        {
            if(!CanStart())
            {
                return ResearchResult.FAILED;
            }

            PayResources();
            paidResources = true;
        }

        elapsedResearchTime += delta;

        if (elapsedResearchTime >= data.CraftTime)
        {
            Complete();
            return ResearchResult.FINISHED;
        }

        return ResearchResult.RESEARCHING;
    }

    public bool CanStart()
    {
        return GameData.inventory.CanCraft(data.Inputs, 1);
    }

    public void PayResources()
    {
        foreach (Ingredient ingredient in data.Inputs)
        {
            GameData.inventory.RemoveItem(ingredient.Item, ingredient.Amount);
        }
    }

    public void Complete()
    {
        // Guards against applying the stat effects more than once.
        if (state == ResearchState.RESEARCHED)
        {
            return;
        }

        state = ResearchState.RESEARCHED;
        GameData.robotStats.Apply(data.Effects);
    }

    public static string GetReadableName(string input) => ItemData.GetReadableName(input);
}
