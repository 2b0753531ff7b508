using Godot;
using System.Collections.Generic;

public static class ResourceDistributor
{
    public static Dictionary<string, Texture2D> resources = ResourceLoader.LoadResourceSymbols();
    public static Dictionary<string, float[]> weights = ResourceLoader.LoadResourceWeights();

    public static string GetResource(int layer)
    {
        return ChooseWeighted(layer);
    }

    private static string ChooseWeighted(int layer)
    {
        // Sum of all weights -> normalization factor
        float normalization = 0f;
        foreach(string res in resources.Keys)
            normalization += GetWeight(res, layer);

        // Random roll
        float rand = (float)(GameData.rand.NextDouble() * normalization);

        float curr = 0f;
        foreach (string res in resources.Keys)
        {
            curr += GetWeight(res, layer);
            if(rand <= curr)
                return res;
        }

        // Reached only when rounding leaves the roll above the final sum or no weights exist.
        return "stone";
    }

    private static float GetWeight(string resource, int layer)
    {
        // Lerp with the layer as t: weights [1, 3] give 1 at layer 0, 3 at layer 1, and 5 at layer
        // 2, since it is not clamped.
        return Mathf.Lerp(weights[resource][0], weights[resource][1], layer);
    }
}
