/*
 * Holds research bonuses that scale the robots' base rates, and a table of per-type multipliers.
 * Robot passes its base constants to the getters, then multiplies the results by its type entry.
 * Reductions are capped at 0.8, so a cost never falls below 20% of its base. Speed and cooling
 * bonuses have no cap. Apply adds effects cumulatively, so applying the same list twice stacks it.
 */
using System;
using System.Collections.Generic;

public class RobotStats
{
	private const float BaseMinimumEfficiency = 0.35f;

	private float speedBonus = 0;
	private float energyUseReduction = 0;
	private float heatGainReduction = 0;
	private float coolingBonus = 0;
	private float maintenanceLossReduction = 0;
	private float minimumEfficiencyBonus = 0;

	/// <summary>
	/// Positional order: speed, energy use, heat gain, cooling, maintenance loss,
	/// minimum-efficiency bonus. Copper and tin share the neutral 1.0 baseline.
	/// </summary>
	public readonly Dictionary<string, RobotTypeStats> RobotTypes = new()
	{
		{ "stone_robot", new RobotTypeStats(0.75f, 0.6f, 0.8f, 0.8f, 1.4f, -0.1f) },
		{ "copper_robot", new RobotTypeStats(1f, 1f, 1f, 1f, 1f, 0f) },
		{ "tin_robot", new RobotTypeStats(1f, 1f, 1f, 1f, 1f, 0f) },
		{ "bronze_robot", new RobotTypeStats(1.15f, 1.1f, 0.9f, 1.1f, 0.8f, 0.05f) },
		{ "iron_robot", new RobotTypeStats(1.35f, 1.25f, 1.15f, 1.2f, 0.65f, 0.1f) }
	};

	public float GetMovementSpeed(float baseSpeed)
	{
		return baseSpeed * (1f + speedBonus);
	}

	public float GetEnergyUse(float baseEnergyUse)
	{
		// With a reduction of 1.0, the clamp to 0.8 gives 0.3 × 0.2 = 0.06 energy per second as
		// the floor.
		return baseEnergyUse * (1f - Math.Clamp(energyUseReduction, 0f, 0.8f));
	}

	public float GetHeatGain(float baseHeatGain)
	{
		return baseHeatGain * (1f - Math.Clamp(heatGainReduction, 0f, 0.8f));
	}

	public float GetCoolingRate(float baseCoolingRate)
	{
		return baseCoolingRate * (1f + coolingBonus);
	}

	public float GetMaintenanceLoss(float baseMaintenanceLoss)
	{
		return baseMaintenanceLoss * (1f - Math.Clamp(maintenanceLossReduction, 0f, 0.8f));
	}

	public float GetMinimumEfficiency()
	{
		// The result stays in [0.35, 0.85]: a bonus of 0.6 gives 0.95, clamped to 0.85, and a
		// negative total bonus cannot go below 0.35.
		return Math.Clamp(BaseMinimumEfficiency + minimumEfficiencyBonus, BaseMinimumEfficiency, 0.85f);
	}

	public void Apply(List<ResearchEffect> effects)
	{
		if(effects == null)
		{
			return;
		}

		foreach(ResearchEffect effect in effects)
		{
			Apply(effect);
		}
	}

	private void Apply(ResearchEffect effect)
	{
		if(effect == null)
		{
			return;
		}

		// Unknown stat names fall through and change nothing.
		switch(effect.Stat)
		{
			case "robot_speed_bonus":
				speedBonus += effect.Value;
				break;
			case "robot_energy_use_reduction":
				energyUseReduction += effect.Value;
				break;
			case "robot_heat_gain_reduction":
				heatGainReduction += effect.Value;
				break;
			case "robot_cooling_bonus":
				coolingBonus += effect.Value;
				break;
			case "robot_maintenance_loss_reduction":
				maintenanceLossReduction += effect.Value;
				break;
			case "robot_minimum_efficiency_bonus":
				minimumEfficiencyBonus += effect.Value;
				break;
			case "robot_count_increase":
				// The value is truncated to an int, so 1.9 adds 1, and this writes the global
				// limit directly, not a field here.
				GameData.maxRobotCount += (int)effect.Value;
				break;
		}
	}
}

/// <summary>
/// Immutable per-type tuning, read by Robot through its type lookup.
/// </summary>
public readonly struct RobotTypeStats
{
	public readonly float SpeedMultiplier;
	public readonly float EnergyUseMultiplier;
	public readonly float HeatGainMultiplier;
	public readonly float CoolingMultiplier;
	public readonly float MaintenanceLossMultiplier;
	public readonly float MinimumEfficiencyBonus;

	public RobotTypeStats(
		float speedMultiplier,
		float energyUseMultiplier,
		float heatGainMultiplier,
		float coolingMultiplier,
		float maintenanceLossMultiplier,
		float minimumEfficiencyBonus)
	{
		SpeedMultiplier = speedMultiplier;
		EnergyUseMultiplier = energyUseMultiplier;
		HeatGainMultiplier = heatGainMultiplier;
		CoolingMultiplier = coolingMultiplier;
		MaintenanceLossMultiplier = maintenanceLossMultiplier;
		MinimumEfficiencyBonus = minimumEfficiencyBonus;
	}
}
