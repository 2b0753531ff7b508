/*
 * Runs one robot each frame: while not paused, it either steps through a program or cools down
 * while idle, then shows itself only on the visible layer. A program is a chain of ProgramNode
 * objects. Each step is gated by CanExecute, which takes energy from the shared survival pool and
 * adds heat and wear. The node's result picks the next node through nextNode or NegativeNode.
 * Rates combine the global research modifiers in GameData.robotStats with this robot's per-type
 * multipliers.
 */
using Godot;
using System;
using System.Collections.Generic;

[ScriptPath("res://Scripts/Gameplay/Robots/Robot.cs")]
public partial class Robot : Node3D
{
	private const float EnergyUsePerSecond = 0.3f;
	private const float HeatGainPerSecond = 2.5f;
	private const float ActiveHeatLossPerSecond = 22f;
	private const float IdleHeatLossPerSecond = 12f;
	private const float CooldownTarget = 35;
	private const float MaintenanceLossPerSecond = 0.025f;
	public bool isExecuting = false;
	public string currentMessage = "";
	public ProgramNode programStartNode = null;
	public ProgramNode currentNode = null;
	public string currentProgram;
	public float heat = 0;
	public float maintenance = 100;
	public bool isCoolingDown = false;
	public bool isBroken = false;
	public string robotType = "iron_robot";
	public bool showOnMap = true;
	/// <summary>
	/// Looks up the stats for robotType on every read; an unknown type falls back to the
	/// stone_robot entry.
	/// </summary>
	private RobotTypeStats TypeStats =>
		GameData.robotStats.RobotTypes.TryGetValue(robotType, out RobotTypeStats stats)
			? stats
			: GameData.robotStats.RobotTypes["stone_robot"];

	public override void _Process(double delta)
	{
		if(GameData.isPaused) return;
		
		if(isExecuting)
		{
			UpdateExecution(delta);
		}
		else
		{
			UpdateIdle(delta);
		}
		
		// Hide objects out of layer
		Visible = Math.Round(Math.Abs(Position.Y / GameData.tileHeight), 0) == GameData.visibleLayer;
	}

	private void UpdateExecution(double delta)
	{
		if(!CanExecute(delta))
		{
			return;
		}


		NodeResult result = currentNode.Execute(this, delta);
		ApplyNodeResult(result);
	}

	private void ApplyNodeResult(NodeResult result)
	{
		// On RUNNING, currentNode is kept, so the same node runs again next frame. On FAILURE, the
		// node pointers are left as they are and only isExecuting is cleared.
		switch(result)
		{
			case NodeResult.SUCCESS:
				MoveToNextNode(currentNode.nextNode);
				break;
			case NodeResult.CONDITIONFALSE:
				MoveToNextNode(currentNode.NegativeNode);
				break;
			case NodeResult.FAILURE:
				isExecuting = false;
				currentMessage = "(FAILED)"+currentNode.lastExecutionMessage;
				break;
			case NodeResult.RUNNING:
				currentMessage = "";
				break;
		}
	}

	private void MoveToNextNode(ProgramNode nextNode)
	{
		currentNode = nextNode;

		// A null successor is how a chain ends, so reaching it stops execution normally with no
		// message.
		if(currentNode == null)
		{
			isExecuting = false;
		}
	}

	private void UpdateIdle(double delta)
	{
		// Idle robots cool at the idle base rate (12/s before modifiers), slower than the 22/s
		// used while overheated during execution.
		CoolDown(delta, GameData.robotStats.GetCoolingRate(IdleHeatLossPerSecond) * TypeStats.CoolingMultiplier);

		// Only an empty message is replaced, so a failure or stop message stays visible while
		// idle.
		if(currentMessage.Length <= 0)
		{
			currentMessage = "No script executing";
		}
	}

	public void SetupExecution(List<ProgramNode> nodes)
	{
		// An empty list is ignored and leaves any current execution untouched; only nodes[0] is
		// used, and later nodes are reached through their links.
		if(nodes.Count <= 0)
		{
			return;
		}

		isExecuting = true;
		programStartNode = nodes[0];
		currentNode = nodes[0];
		currentMessage = "";
	}

	public void StopExecution(string message)
	{
		isExecuting = false;
		programStartNode = null;
		currentNode = null;
		currentMessage = message;
	}

	public float GetMovementSpeed()
	{
		return GameData.robotStats.GetMovementSpeed(GameData.robotSpeed)
			* TypeStats.SpeedMultiplier
			* GetWorkEfficiency();
	}

	public float GetWorkEfficiency()
	{
		if(isBroken)
		{
			return 0;
		}

		// Full efficiency at 50 or above. Below that, with iron (min 0.35 + 0.1 = 0.45) and
		// maintenance 20, the result is 0.45 + 0.2 = 0.65. At 49 it is 0.94, then it jumps to 1 at
		// 50.
		if(maintenance >= 50f)
		{
			return 1f;
		}

		float minimumEfficiency = GameData.robotStats.GetMinimumEfficiency() + TypeStats.MinimumEfficiencyBonus;
		minimumEfficiency = Math.Clamp(minimumEfficiency, 0f, 1f);
		return Math.Clamp(minimumEfficiency + (maintenance / 100f), minimumEfficiency, 1f);
	}

	public void Maintain()
	{
		maintenance = 100;
		isBroken = false;
		currentMessage = "";
	}

	public void Maintain(float amount)
	{
		maintenance = Math.Clamp(maintenance + amount, 0, 100);
		// A negative amount can lower maintenance; the broken flag clears only if the result stays
		// above zero.
		if(maintenance > 0)
		{
			isBroken = false;
		}
		currentMessage = "";
	}

	public RobotSaveData CreateSaveData()
	{
		return new RobotSaveData
		{
			Name = Name,
			CurrentProgram = currentProgram,
			CurrentMessage = currentMessage,
			RobotType = robotType,
			X = Position.X,
			Y = Position.Y,
			Z = Position.Z,
			Heat = heat,
			Maintenance = maintenance,
			IsCoolingDown = isCoolingDown,
			IsBroken = isBroken
		};
	}

	public void LoadSaveData(RobotSaveData saveData)
	{
		Name = saveData.Name;
		currentProgram = saveData.CurrentProgram;
		currentMessage = saveData.CurrentMessage ?? "";
		robotType = saveData.RobotType ?? "stone_robot";
		// isExecuting and the node chain are not restored here; only the currentProgram string is.
		Position = new Vector3(saveData.X, saveData.Y, saveData.Z);
		heat = saveData.Heat;
		maintenance = saveData.Maintenance;
		isCoolingDown = saveData.IsCoolingDown;
		isBroken = saveData.IsBroken;
	}

	private bool CanExecute(double delta)
	{
		if(GameData.survival.isDead)
		{
			currentMessage = "Survival failed";
			return false;
		}

		if(isBroken)
		{
			currentMessage = "Maintenance required";
			return false;
		}

		// While overheated, execution pauses and the faster active cooling rate applies until
		// CoolDown clears the flag.
		if(isCoolingDown)
		{
			CoolDown(delta, GameData.robotStats.GetCoolingRate(ActiveHeatLossPerSecond) * TypeStats.CoolingMultiplier);
			currentMessage = $"Cooling down ({heat:0}%)";
			return false;
		}

		// Energy is spent before wear is checked, so on the frame heat reaches 100 or maintenance
		// reaches 0 the energy is used but no node runs.
		if(!TryConsumeEnergy(delta))
		{
			currentMessage = "Not enough energy";
			return false;
		}

		ApplyWear(delta);

		// Heat is clamped at 100, so this catches the frame it saturates. With iron (2.5 × 1.15 =
		// 2.875/s gain, 22 × 1.2 = 26.4/s cooling), recovery from 100 to 35 takes about 2.5 s.
		if(heat >= 100)
		{
			isCoolingDown = true;
			currentMessage = "Overheated";
			return false;
		}

		if(maintenance <= 0)
		{
			isBroken = true;
			currentMessage = "Maintenance required";
			return false;
		}

		return true;
	}

	private bool TryConsumeEnergy(double delta)
	{
		var energyUse = GameData.robotStats.GetEnergyUse(EnergyUsePerSecond) * TypeStats.EnergyUseMultiplier * (float)delta;
		return GameData.survival.TryConsumeEnergy(energyUse);
	}

	private void ApplyWear(double delta)
	{
		heat = Math.Clamp(heat + GameData.robotStats.GetHeatGain(HeatGainPerSecond) * TypeStats.HeatGainMultiplier * (float)delta, 0f, 100f);
		maintenance = Math.Clamp(maintenance - GameData.robotStats.GetMaintenanceLoss(MaintenanceLossPerSecond) * TypeStats.MaintenanceLossMultiplier * (float)delta, 0f, 100f);
	}

	private void CoolDown(double delta, float heatLossPerSecond)
	{
		heat = Math.Clamp(heat - heatLossPerSecond * (float)delta, 0f, 100f);

		// Gives hysteresis: after overheating, the flag clears only once heat falls to 35. Idle
		// cooling can clear it too.
		if(heat <= CooldownTarget)
		{
			isCoolingDown = false;
		}
	}
}
