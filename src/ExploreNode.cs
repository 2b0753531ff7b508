/*
 * Moves the robot to randomly chosen unvisited tiles and marks each tile visited as it reaches
 * path points. Each Execute call either picks a target and builds a path through Pathfinding, or
 * moves one frame along the stored pathPoints. That list is state kept between calls and is set
 * back to null when used up, so the next call picks a fresh target. Between targets the node keeps
 * returning RUNNING. It ends with SUCCESS once sampling finds no unvisited tile, or with FAILURE
 * when the chosen target has no path.
 */
using Godot;
using System;
using System.Collections.Generic;

public class ExploreNode : ProgramNode
{
    public Vector3 startPosition;
    public Vector3I targetPosition;
    public List<Vector3> pathPoints;

    public ExploreNode()
    {
        DisplayText = "Explore";
        TooltipText = "Explores nearby unknown tiles around the robot and reveals them for future navigation. \rContinues exploration until no unvisited tile is left.";
    }

    public override NodeResult Execute(Robot robot, double delta)
    {
        // TrySelectTarget runs only when no path is in progress, because of the short-circuit; it
        // also sets targetPosition, which the path request below uses.
        if (pathPoints == null && !TrySelectTarget())
        {
            lastExecutionMessage = "No tiles left to explore";
            return NodeResult.SUCCESS;
        }

        if (pathPoints == null)
        {
            Vector3I startPoint = Pathfinding.GetClosestStartPoint(robot.Position);
            pathPoints = new List<Vector3>(Pathfinding.GetPath(startPoint, targetPosition));
        }

        // An empty path from Pathfinding means the chosen target can't be reached from the robot's
        // start tile.
        if (pathPoints.Count <= 0)
        {
            lastExecutionMessage = "No path available " + targetPosition;
            return NodeResult.FAILURE;
        }

        return MoveAlongPath(robot, delta);
    }

    private bool TrySelectTarget()
    {
        // The search is random, not a full scan: with layerSize 10 the budget is 10²·2 = 200 and
        // the <= loop makes 201 draws. A false result means no unvisited tile was drawn within
        // that budget.
        int maxAttempts = (int)Math.Pow(GameData.layerSize, 2) * 2;
        // Y ranges over every layer the open gates reach, 0 to lowestLayer, and never past the last
        // layer.
        int maxY = Math.Min(GameData.lowestLayer, GameData.ruinSize - 1);

        for (int i = 0; i <= maxAttempts; i++)
        {
            targetPosition = new Vector3I(
                GameData.rand.Next(GameData.layerSize),
                GameData.rand.Next(maxY + 1),
                GameData.rand.Next(GameData.layerSize)
            );

            // The map is indexed by layer Y first, then tiles[X, Z].
            if (!GameData.map[targetPosition.Y].tiles[targetPosition.X, targetPosition.Z].wasVisited)
            {
                return true;
            }
        }

        return false;
    }

    private NodeResult MoveAlongPath(Robot robot, double delta)
    {
        startPosition = robot.Position;

        Vector3 toTarget = pathPoints[0] - startPosition;
        float distance = toTarget.Length();
        float speed = robot.GetMovementSpeed();

        // The arrival tolerance grows with speed: at speed 4 the robot snaps once within 0.1·√4 =
        // 0.2 units, so faster robots snap from farther away.
        if (distance < 0.1f * Mathf.Sqrt(speed))
        {
            return FinishCurrentStep(robot);
        }

        Vector3 direction = toTarget / distance;
        RotateRobot(robot, direction);
        // Movement is frame-rate independent: delta·speed units per call along the unit direction.
        robot.GlobalPosition += direction * (float)delta * speed;
        return NodeResult.RUNNING;
    }

    private NodeResult FinishCurrentStep(Robot robot)
    {
        // Snapping to the exact point clears leftover drift before the tile lookup and the next
        // segment.
        robot.Position = pathPoints[0];
        VisitCurrentTile(robot);
        pathPoints.RemoveAt(0);

        if (pathPoints.Count > 0)
        {
            lastExecutionMessage = "";
            return NodeResult.RUNNING;
        }

        lastExecutionMessage = "Current exploration finished";
        // A null path makes the next Execute pick a new target; returning RUNNING keeps the node
        // active so exploration goes on.
        pathPoints = null;
        return NodeResult.RUNNING;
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
        // Mostly vertical steps, such as moves between layers, keep the current facing, because
        // flattening them leaves almost no horizontal direction to look along.
        if (rotationDirection.Length() <= 0.1f) return;

        robot.LookAt(robot.GlobalPosition + rotationDirection, Vector3.Up);
    }

    public override ProgramNode Duplicate()
    {
        // Only the target is copied; the copy starts with no path and picks its own target.
        return new ExploreNode()
        {
            targetPosition = targetPosition
        };
    }

    public override string Save()
    {
        return "Name: " + DisplayText;
    }
}
