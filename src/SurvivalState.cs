/*
 * Simulates the player's hunger, thirst and energy; energy is also the pool robots draw from. Each
 * Update drains all three, at 35% during the first 15 minutes when the grace period is enabled. It
 * then auto-uses inventory items for any stat at or below 30, refreshes the status text and checks
 * for death. Death sets isDead, which stops further updates, blocks robot execution and turns off
 * player movement.
 */
using Godot;

public class SurvivalState
{
	private const float HungerDrainPerSecond = 0.012f;
	private const float ThirstDrainPerSecond = 0.018f;
	private const float PassiveEnergyDrainPerSecond = 0.01f;
	private const float AutoConsumeThreshold = 30f;
	/// <summary>
	/// 900 seconds, counted from elapsedSeconds, which advances only inside Update.
	/// </summary>
	private const double GracePeriodSeconds = 15f * 60f;

	public float hunger = 100f;
	public float thirst = 100f;
	public float energy = 100f;
	public float maxHunger = 100f;
	public float maxThirst = 100f;
	public float maxEnergy = 100f;
	public bool isDead = false;
	public string deathReason = "";
	public string currentStatus = "";
	public bool gracePeriodEnabled = true;
	public double elapsedSeconds = 0;

	public void Update(double delta)
	{
		if(isDead) return;

		elapsedSeconds += delta;
		// Uses the grace state for this frame's elapsed time, so the slow drain ends exactly when
		// the grace period does.
		float drainMultiplier = IsInGracePeriod() ? 0.35f : 1f;
		hunger = Mathf.Clamp(hunger - HungerDrainPerSecond * drainMultiplier * (float)delta, 0, maxHunger);
		thirst = Mathf.Clamp(thirst - ThirstDrainPerSecond * drainMultiplier * (float)delta, 0, maxThirst);
		energy = Mathf.Clamp(energy - PassiveEnergyDrainPerSecond * drainMultiplier * (float)delta, 0, maxEnergy);

		// Refills run before CheckDeath, so a stat that hit 0 is restored from stock before death
		// is tested.
		TryAutoConsumeFood();
		TryAutoConsumeWater();
		TryAutoConsumeEnergy();
		UpdateStatus();
		CheckDeath();
	}

	public bool TryConsumeEnergy(float amount)
	{
		// Zero or negative requests succeed without changing energy. Otherwise it is all or
		// nothing: partial energy is never taken.
		if(amount <= 0)
		{
			return true;
		}

		if(energy < amount)
		{
			return false;
		}

		energy -= amount;
		return true;
	}

	private void TryAutoConsumeFood()
	{
		if(hunger > AutoConsumeThreshold)
		{
			return;
		}

		if(!GameData.inventory.TryRemoveItem("mushroom", 1))
		{
			return;
		}

		hunger = Mathf.Clamp(hunger + 45f, 0, maxHunger);
	}

	private void TryAutoConsumeWater()
	{
		if(thirst > AutoConsumeThreshold)
		{
			return;
		}

		if(!GameData.inventory.TryRemoveItem("water", 1))
		{
			return;
		}

		thirst = Mathf.Clamp(thirst + 50f, 0, maxThirst);
	}

	private void TryAutoConsumeEnergy()
	{
		if(energy > AutoConsumeThreshold)
		{
			return;
		}

		// Tries the highest-yield source first and uses at most one item per Update: energy 30
		// with only battery_v1 becomes 95.
		if(GameData.inventory.TryRemoveItem("battery_v2", 1))
		{
			energy = Mathf.Clamp(energy + 90f, 0, maxEnergy);
		}
		else if(GameData.inventory.TryRemoveItem("battery_v1", 1))
		{
			energy = Mathf.Clamp(energy + 65f, 0, maxEnergy);
		}
		else if(GameData.inventory.TryRemoveItem("steam", 1))
		{
			energy = Mathf.Clamp(energy + 40f, 0, maxEnergy);
		}
		else if(GameData.inventory.TryRemoveItem("coal", 1))
		{
			energy = Mathf.Clamp(energy + 10f, 0, maxEnergy);
		}
	}

	private void UpdateStatus()
	{
		// Only one warning is shown, in priority order hunger, thirst, energy, even when several
		// are low.
		if(hunger <= AutoConsumeThreshold)
		{
			currentStatus = "Food supply critical";
		}
		else if(thirst <= AutoConsumeThreshold)
		{
			currentStatus = "Water supply critical";
		}
		else if(energy <= AutoConsumeThreshold)
		{
			currentStatus = "Energy reserves critical";
		}
		else
		{
			currentStatus = "Survival stable";
		}
	}

	private void CheckDeath()
	{
		// During grace, all three stats are floored at 1, so none can reach 0 and death cannot
		// happen.
		if(IsInGracePeriod())
		{
			hunger = Mathf.Max(hunger, 1f);
			thirst = Mathf.Max(thirst, 1f);
			energy = Mathf.Max(energy, 1f);
			return;
		}

		// Only the first depleted stat, in order hunger, thirst, energy, sets the death reason.
		if(hunger <= 0)
		{
			KillPlayer("Starved");
		}
		else if(thirst <= 0)
		{
			KillPlayer("Died of thirst");
		}
		else if(energy <= 0)
		{
			KillPlayer("Life support lost power");
		}
	}

	private void KillPlayer(string reason)
	{
		isDead = true;
		deathReason = reason;
		currentStatus = "Survival failed: " + reason;
		GameData.canMove = false;
	}

	private bool IsInGracePeriod()
	{
		return gracePeriodEnabled && elapsedSeconds < GracePeriodSeconds;
	}
}
