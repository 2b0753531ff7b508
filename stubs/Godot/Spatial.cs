// Stand-in for the Godot engine's 3D node types, meshes, lights and AStar3D. There is no renderer
// here: meshes, multimeshes and lights keep the state that is set, and transforms and A* compute
// for real.
using System;
using System.Collections.Generic;

namespace Godot
{
	public class Node3D : Node
	{
		private Vector3 rotationDegrees;

		public Vector3 Position { get; set; }
		public bool Visible { get; set; } = true;

		public Vector3 RotationDegrees
		{
			get => rotationDegrees;
			set => rotationDegrees = value;
		}

		public Basis Basis => Basis.FromEuler(new Vector3(Mathf.DegToRad(rotationDegrees.X), Mathf.DegToRad(rotationDegrees.Y), Mathf.DegToRad(rotationDegrees.Z)));

		public Transform3D Transform
		{
			get => new(Basis, Position);
			set { Position = value.Origin; LookAlong(value.Basis * new Vector3(0, 0, -1)); }
		}

		public Transform3D GlobalTransform => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;

		public Vector3 GlobalPosition
		{
			get => GlobalTransform.Origin;
			set => Position = GetParent() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
		}

		/// <summary>
		/// Turns the node so that its -Z axis points at <paramref name="target"/>.
		/// </summary>
		public void LookAt(Vector3 target, Vector3? up = null)
		{
			if (!IsInsideTree())
			{
				GD.PrintErr("Condition \"!is_inside_tree()\" is true.");
				return;
			}
			Vector3 direction = target - GlobalPosition;
			if (GetParent() is Node3D parent)
				direction = parent.GlobalTransform.Basis.Transposed() * direction;
			LookAlong(direction);
		}

		private void LookAlong(Vector3 direction)
		{
			if (direction.Length() < 1e-6f) return;
			direction = direction.Normalized();
			float yaw = MathF.Atan2(-direction.X, -direction.Z);
			float pitch = MathF.Asin(Math.Clamp(direction.Y, -1f, 1f));
			rotationDegrees = new Vector3(Mathf.RadToDeg(pitch), Mathf.RadToDeg(yaw), 0);
		}

		/// <summary>
		/// Moves the node by <paramref name="offset"/> in its own axes.
		/// </summary>
		public void Translate(Vector3 offset) => Position += Basis * offset;
	}

	public class Camera3D : Node3D { }

	public class Mesh : Resource { }

	/// <summary>
	/// A mesh with no surfaces: the art it would hold is missing here.
	/// </summary>
	public class ArrayMesh : Mesh { }

	public class MeshInstance3D : Node3D
	{
		public Mesh Mesh { get; set; }
	}

	public class MultiMesh : Resource
	{
		public enum TransformFormatEnum { Transform2D, Transform3D }

		private Transform3D[] transforms = System.Array.Empty<Transform3D>();

		public Mesh Mesh { get; set; }
		public TransformFormatEnum TransformFormat { get; set; }

		public int InstanceCount
		{
			get => transforms.Length;
			set => transforms = new Transform3D[value];
		}

		public void SetInstanceTransform(int instance, Transform3D transform) => transforms[instance] = transform;
	}

	public class MultiMeshInstance3D : Node3D
	{
		public MultiMesh Multimesh { get; set; }
	}

	public class Light3D : Node3D
	{
		public Color LightColor { get; set; } = Colors.White;
		public float LightEnergy { get; set; } = 1;
		public float LightIndirectEnergy { get; set; } = 1;
		public bool ShadowEnabled { get; set; }
	}

	public class OmniLight3D : Light3D
	{
		public float OmniAttenuation { get; set; } = 1;
		public float OmniRange { get; set; } = 5;
	}

	public class AStar3D : Resource
	{
		private readonly Dictionary<long, (Vector3 position, float weight)> points = new();
		private readonly Dictionary<long, HashSet<long>> links = new();

		public void AddPoint(long id, Vector3 position, float weightScale = 1)
		{
			points[id] = (position, weightScale);
			if (!links.ContainsKey(id)) links[id] = new HashSet<long>();
		}

		public void Clear()
		{
			points.Clear();
			links.Clear();
		}

		public void ConnectPoints(long id, long toId, bool bidirectional = true)
		{
			links[id].Add(toId);
			if (bidirectional) links[toId].Add(id);
		}

		public void DisconnectPoints(long id, long toId, bool bidirectional = true)
		{
			links[id].Remove(toId);
			if (bidirectional) links[toId].Remove(id);
		}

		/// <summary>
		/// With <paramref name="bidirectional"/>, a segment in either direction counts.
		/// </summary>
		public bool ArePointsConnected(long id, long toId, bool bidirectional = true) =>
			links.TryGetValue(id, out var from) && from.Contains(toId)
			|| bidirectional && links.TryGetValue(toId, out var back) && back.Contains(id);

		public long GetClosestPoint(Vector3 toPosition, bool includeDisabled = false)
		{
			long closest = -1;
			float best = float.MaxValue;
			foreach (var pair in points)
			{
				float distance = (pair.Value.position - toPosition).Length();
				if (distance < best || distance == best && pair.Key < closest)
				{
					best = distance;
					closest = pair.Key;
				}
			}
			return closest;
		}

		/// <summary>
		/// A* with euclidean cost times the target point's weight and a euclidean estimate; one
		/// point when start and end are the same, empty when the end can't be reached.
		/// </summary>
		public Vector3[] GetPointPath(long fromId, long toId, bool allowPartialPath = false)
		{
			if (!points.ContainsKey(fromId) || !points.ContainsKey(toId)) return System.Array.Empty<Vector3>();
			Vector3 end = points[toId].position;
			var cost = new Dictionary<long, float> { [fromId] = 0 };
			var previous = new Dictionary<long, long>();
			var open = new PriorityQueue<long, float>();
			var closed = new HashSet<long>();
			open.Enqueue(fromId, (points[fromId].position - end).Length());
			while (open.TryDequeue(out long current, out _))
			{
				if (current == toId) break;
				if (!closed.Add(current)) continue;
				foreach (long next in links[current])
				{
					float nextCost = cost[current] + (points[next].position - points[current].position).Length() * points[next].weight;
					if (cost.TryGetValue(next, out float known) && known <= nextCost) continue;
					cost[next] = nextCost;
					previous[next] = current;
					open.Enqueue(next, nextCost + (points[next].position - end).Length());
				}
			}
			if (!cost.ContainsKey(toId)) return System.Array.Empty<Vector3>();
			var path = new List<Vector3>();
			for (long id = toId; ; id = previous[id])
			{
				path.Add(points[id].position);
				if (id == fromId) break;
			}
			path.Reverse();
			return path.ToArray();
		}
	}
}
