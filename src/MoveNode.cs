/*
 * Walks the robot to a fixed target tile along a path from Pathfinding. The first Execute call
 * builds pathPoints from the tile closest to the robot. Later calls move the robot a frame's
 * distance toward the first point, snap to it when close, mark its tile visited and drop it. The
 * list is reset to null after the last point, so a later run plans afresh. The node returns
 * SUCCESS then, and also at once when the robot already stands on the target.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public class MoveNode : ProgramNode
{
    public Vector3 startPosition;
    public Vector3I targetPosition;
    public List<Vector3> pathPoints;

    public MoveNode()
    {
        DisplayText = "Move";
        TooltipText = "Moves the robot to the selected map coordinate. The path must be reachable from the robot's current position.";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        // The start tile is recomputed on every call but is used only to plan a path or to check
        // an empty one.
        Vector3I start = Pathfinding.GetClosestStartPoint(robot.Position);

        if (pathPoints == null)
        {
            pathPoints = new List<Vector3>(Pathfinding.GetPath(start, targetPosition));
        }

        // An empty non-identical path means the target is outside the currently valid movement graph.
        if (pathPoints.Count <= 0)
        {
            // A zero-length difference means the robot is already on the target, e.g. start
            // (2,0,3) and target (2,0,3).
            if ((start - targetPosition).Length() == 0f)
            {
                lastExecutionMessage = "";
                return NodeResult.SUCCESS;
            }

            lastExecutionMessage = "No path available";
            return NodeResult.FAILURE;
        }

        return MoveAlongPath(robot, delta);
    }

    private NodeResult MoveAlongPath(Robot robot, double delta)
    {
        startPosition = robot.Position;

        Vector3 toTarget = pathPoints[0] - startPosition;
        float distance = toTarget.Length();
        float speed = robot.GetMovementSpeed();

        // Consume the current path point and finish the node when no more movement is required.
        if (distance < 0.1f * Mathf.Sqrt(speed))
        {
            return FinishCurrentStep(robot);
        }

        Vector3 direction = toTarget / distance;
        RotateRobot(robot, direction);
        // Per-call step is direction·delta·speed: at speed 3 and delta 0.016 the robot moves 0.048
        // units.
        robot.GlobalPosition += direction * (float)delta * speed;
        return NodeResult.RUNNING;
    }

    private NodeResult FinishCurrentStep(Robot robot)
    {
        // Setting Position to the exact point clears drift before the tile lookup uses it.
        robot.Position = pathPoints[0];
        VisitCurrentTile(robot);
        pathPoints.RemoveAt(0);
        lastExecutionMessage = "";

        if (pathPoints.Count > 0)
        {
            return NodeResult.RUNNING;
        }

        // Resetting to null makes the next run of this node plan a new path from wherever the
        // robot stands.
        pathPoints = null;
        return NodeResult.SUCCESS;
    }

    private void VisitCurrentTile(Robot robot)
    {
        Vector3I currentTile = Pathfinding.GetClosestStartPoint(robot.Position);
        Tile tile = GameData.map[currentTile.Y].tiles[currentTile.X, currentTile.Z];
        if (!tile.wasVisited)
        {
            tile.VisitTile();
        }
    }

    private void RotateRobot(Robot robot, Vector3 direction)
    {
        Vector3 rotationDirection = new Vector3(direction.X, 0, direction.Z);
        // Mostly vertical steps skip turning, so LookAt never gets a near-zero horizontal
        // direction.
        if (rotationDirection.Length() <= 0.1f) return;

        robot.LookAt(robot.GlobalPosition + rotationDirection, Vector3.Up);
    }

    public override ProgramNode Duplicate()
    {
        // Only targetPosition is copied; the copy plans its own path on its first Execute.
        return new MoveNode()
        {
            targetPosition = targetPosition
        };
    }

    public override string Save()
    {
        // A target of (4,1,7) is saved as "Name: Move, Position: (4|1|7)".
        return $"Name: {DisplayText}, Position: ({targetPosition.X}|{targetPosition.Y}|{targetPosition.Z})";
    }
}
