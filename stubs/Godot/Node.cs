// Stand-in for the core of the Godot engine's C# API: GodotObject with signals and Set, the Node
// tree and its lifecycle, SceneTree and frames, Viewport focus, Engine, GD and the script
// attributes. The host (stubs/GodotHost) drives the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
	}

	public enum PropertyHint { None }

	[AttributeUsage(AttributeTargets.Delegate)]
	public sealed class SignalAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class GlobalClassAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ScriptPathAttribute : Attribute
	{
		public ScriptPathAttribute(string path) { Path = path; }
		public string Path { get; }
	}

	public enum Error
	{
		Ok,
		Failed,
		FileNotFound = 7,
		FileCantOpen = 12,
		InvalidParameter = 31,
		AlreadyExists = 32,
		DoesNotExist = 33
	}

	public class GodotObject : IDisposable
	{
		internal bool freed;

		/// <summary>
		/// Lets go of the C# side of the object; nothing here holds an engine handle (a file is
		/// read or written whole in each call), so nothing is left to release.
		/// </summary>
		public void Dispose() { }

		public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.freed;

		public virtual void _Notification(int what) { }

		public virtual void Free() => freed = true;

		/// <summary>
		/// Raises the C# event of that name: the project's own signal names, or Godot's snake_case
		/// names of the engine's events ("pressed" raises Pressed).
		/// </summary>
		public Error EmitSignal(StringName signal, params Variant[] args)
		{
			string name = signal.ToString();
			FieldInfo field = FindMember(name, type => type.GetField(name, AllInstance))
				as FieldInfo ?? FindMember(ToPascalCase(name), type => type.GetField(ToPascalCase(name), AllInstance)) as FieldInfo;
			if (field == null || !typeof(Delegate).IsAssignableFrom(field.FieldType))
			{
				GD.PrintErr($"Can't emit non-existing signal \"{name}\".");
				return Error.InvalidParameter;
			}
			if (field.GetValue(this) is not Delegate handlers) return Error.Ok;
			MethodInfo invoke = field.FieldType.GetMethod("Invoke");
			ParameterInfo[] expected = invoke.GetParameters();
			object[] values = new object[expected.Length];
			for (int i = 0; i < expected.Length; i++)
				values[i] = i < args.Length ? args[i].ConvertTo(expected[i].ParameterType) : null;
			handlers.DynamicInvoke(values);
			return Error.Ok;
		}

		/// <summary>
		/// Sets a field or property by name, private ones too, as the editor fills [Export] fields.
		/// </summary>
		public void Set(StringName property, Variant value)
		{
			string name = property.ToString();
			MemberInfo member = FindMember(name, type => (MemberInfo)type.GetField(name, AllInstance) ?? type.GetProperty(name, AllInstance));
			if (member is FieldInfo field)
				field.SetValue(this, value.ConvertTo(field.FieldType));
			else if (member is PropertyInfo prop)
				prop.SetValue(this, value.ConvertTo(prop.PropertyType));
			else
				GD.PrintErr($"Property \"{name}\" not found on {GetType().Name}.");
		}

		private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		private MemberInfo FindMember(string name, Func<Type, MemberInfo> lookup)
		{
			for (Type type = GetType(); type != null; type = type.BaseType)
			{
				MemberInfo member = lookup(type);
				if (member != null) return member;
			}
			return null;
		}

		private static string ToPascalCase(string snake) =>
			string.Concat(snake.Split('_').Where(part => part.Length > 0).Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
	}

	public class Node : GodotObject
	{
		public enum InternalMode { Disabled, Front, Back }

		private static long nameCounter = 1;
		private readonly List<Node> children = new();
		private StringName name = new("");
		private bool readied;

		internal SceneTree tree;

		public Node Parent { get; private set; }

		public StringName Name
		{
			get => name;
			set
			{
				name = value ?? new StringName("");
				if (Parent != null) Parent.MakeUniqueName(this, true);
			}
		}

		public virtual void _Ready() { }
		public virtual void _EnterTree() { }
		public virtual void _ExitTree() { }
		public virtual void _Process(double delta) { }

		public bool IsInsideTree() => tree != null;
		public Node GetParent() => Parent;
		public SceneTree GetTree() => tree;
		public Viewport GetViewport() => tree?.Root;

		public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
		{
			if (node.Parent != null)
			{
				GD.PrintErr($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.Parent.Name}'.");
				return;
			}
			node.Parent = this;
			MakeUniqueName(node, forceReadableName);
			children.Add(node);
			if (tree != null)
			{
				node.PropagateEnter(tree);
				node.PropagateReady();
			}
		}

		/// <summary>
		/// Gives a child a name no sibling holds: "@Button@3" for an empty or clashing name on
		/// AddChild, "Name2" on a rename, as Godot does.
		/// </summary>
		private void MakeUniqueName(Node child, bool readable)
		{
			string wanted = child.name.ToString();
			bool Taken(string candidate) => children.Any(other => other != child && other.name.ToString() == candidate);
			if (wanted.Length > 0 && !Taken(wanted)) return;
			if (wanted.Length == 0 || !readable)
			{
				string baseName = wanted.Length == 0 ? child.GetType().Name : wanted;
				string candidate;
				do candidate = $"@{baseName}@{nameCounter++}"; while (Taken(candidate));
				child.name = candidate;
				return;
			}
			string stem = wanted.TrimEnd("0123456789".ToCharArray());
			int number = stem.Length < wanted.Length ? int.Parse(wanted.Substring(stem.Length)) + 1 : 2;
			while (Taken(stem + number)) number++;
			child.name = stem + number;
		}

		private void PropagateEnter(SceneTree sceneTree)
		{
			tree = sceneTree;
			_EnterTree();
			foreach (Node child in children.ToList())
				child.PropagateEnter(sceneTree);
		}

		private void PropagateReady()
		{
			foreach (Node child in children.ToList())
				if (child.Parent == this) child.PropagateReady();
			if (readied || tree == null) return;
			readied = true;
			_Ready();
		}

		private void PropagateExit()
		{
			foreach (Node child in children.ToList())
				child.PropagateExit();
			if (tree == null) return;
			_ExitTree();
			if (tree.Root.FocusOwner == this) tree.Root.FocusOwner = null;
			tree = null;
		}

		public void RemoveChild(Node node)
		{
			if (node.Parent != this)
			{
				GD.PrintErr($"Can't remove child '{node.Name}' from '{Name}': not a child.");
				return;
			}
			node.PropagateExit();
			children.Remove(node);
			node.Parent = null;
		}

		public Node GetChild(int idx, bool includeInternal = false) => children[idx < 0 ? children.Count + idx : idx];
		public int GetChildCount(bool includeInternal = false) => children.Count;

		/// <summary>
		/// A copy, so callers may remove children while they iterate.
		/// </summary>
		public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(children);

		public Node GetNodeOrNull(NodePath path)
		{
			string text = path.ToString();
			Node current = this;
			if (text.StartsWith("/"))
			{
				if (tree == null) return null;
				current = tree.Root;
				text = text.Substring(1);
				string[] absolute = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
				if (absolute.Length == 0 || absolute[0] != current.Name.ToString()) return null;
				text = string.Join("/", absolute.Skip(1));
			}
			foreach (string part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				if (part == ".") continue;
				current = part == ".." ? current.Parent : current.children.FirstOrDefault(child => child.name.ToString() == part);
				if (current == null) return null;
			}
			return current;
		}

		public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

		public Node GetNode(NodePath path)
		{
			Node node = GetNodeOrNull(path);
			if (node == null) GD.PrintErr($"Node not found: \"{path}\" (relative to \"{Name}\").");
			return node;
		}

		public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
		public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

		public void QueueFree() => SceneTree.QueueDelete(this);

		public override void Free()
		{
			if (freed) return;
			Parent?.RemoveChild(this);
			FreeSubtree();
		}

		private void FreeSubtree()
		{
			foreach (Node child in children.ToList())
				child.FreeSubtree();
			children.Clear();
			freed = true;
		}
	}

	public class Viewport : Node
	{
		internal Control FocusOwner;

		/// <summary>
		/// The control that last called GrabFocus, until it is freed.
		/// </summary>
		public Control GuiGetFocusOwner() => FocusOwner != null && IsInstanceValid(FocusOwner) ? FocusOwner : null;
	}

	public class Window : Viewport { }

	public class SceneTree : GodotObject
	{
		private static readonly List<Node> deleteQueue = new();
		private string pendingScene;

		public Window Root { get; }
		public Node CurrentScene { get; private set; }
		public int? ExitCode { get; private set; }

		public SceneTree()
		{
			Root = new Window { Name = "root" };
			Root.tree = this;
		}

		public Error ChangeSceneToFile(string path)
		{
			if (GD.Load<PackedScene>(path) == null) return Error.DoesNotExist;
			pendingScene = path;
			return Error.Ok;
		}

		/// <summary>
		/// Frees the current scene at once and puts a new instance of <paramref name="path"/> under
		/// the root; the host calls it for the start scene.
		/// </summary>
		public void SwitchScene(string path)
		{
			CurrentScene?.Free();
			CurrentScene = GD.Load<PackedScene>(path).Instantiate();
			Root.AddChild(CurrentScene);
		}

		public void Quit(int exitCode = 0) => ExitCode ??= exitCode;

		internal static void QueueDelete(Node node)
		{
			if (!deleteQueue.Contains(node)) deleteQueue.Add(node);
		}

		/// <summary>
		/// One frame: _Process on every node in tree order, then the queued frees, then a pending
		/// scene change.
		/// </summary>
		public void ProcessFrame(double delta)
		{
			var nodes = new List<Node>();
			Collect(Root, nodes);
			foreach (Node node in nodes)
				if (node.tree == this && !node.freed) node._Process(delta);
			while (deleteQueue.Count > 0)
			{
				Node node = deleteQueue[0];
				deleteQueue.RemoveAt(0);
				node.Free();
			}
			if (pendingScene != null && ExitCode == null)
			{
				string path = pendingScene;
				pendingScene = null;
				SwitchScene(path);
			}
			Engine.CountFrame(delta);
		}

		private static void Collect(Node node, List<Node> nodes)
		{
			nodes.Add(node);
			foreach (Node child in node.GetChildren())
				Collect(child, nodes);
		}
	}

	public static class Engine
	{
		private static readonly Queue<double> frameTimes = new();
		private static double window;
		private static ulong processFrames;

		/// <summary>
		/// Frames processed so far; it moves on at the end of each frame.
		/// </summary>
		public static ulong GetProcessFrames() => processFrames;

		internal static void CountFrame(double delta)
		{
			processFrames++;
			frameTimes.Enqueue(delta);
			window += delta;
			while (window > 1.0 && frameTimes.Count > 1)
				window -= frameTimes.Dequeue();
		}

		/// <summary>
		/// Frames per second of game time, over the last second.
		/// </summary>
		public static double GetFramesPerSecond() => window <= 0 ? 0 : Math.Round(frameTimes.Count / window);
	}

	public static class GD
	{
		private static readonly Dictionary<string, object> cache = new();
		private static readonly Dictionary<string, Func<PackedScene>> scenes = new();

		public static void Print(string what) => Console.WriteLine(what);
		public static void PrintErr(string what) => Console.Error.WriteLine(what);

		/// <summary>
		/// Registers what a scene file at <paramref name="path"/> would hold; the host calls it.
		/// </summary>
		public static void RegisterScene(string path, Func<Node> builder) => scenes[path] = () => new PackedScene(builder);

		/// <summary>
		/// A registered scene, or a PNG texture under the project root; a missing resource prints
		/// an error and gives null.
		/// </summary>
		public static T Load<T>(string path) where T : class
		{
			if (cache.TryGetValue(path, out object cached)) return cached as T;
			object resource = null;
			if (scenes.TryGetValue(path, out Func<PackedScene> scene))
				resource = scene();
			else if (path.EndsWith(".png") && System.IO.File.Exists(ProjectSettings.GlobalizePath(path)))
				resource = ImageTexture.CreateFromImage(Image.LoadFromFile(ProjectSettings.GlobalizePath(path)));
			if (resource == null)
			{
				PrintErr($"Cannot open file '{path}'.");
				return null;
			}
			cache[path] = resource;
			return resource as T;
		}
	}

	public class Resource : GodotObject { }

	public class PackedScene : Resource
	{
		public enum GenEditState { Disabled, Instance, Main, MainInherited }

		private readonly Func<Node> builder;

		public PackedScene(Func<Node> builder) { this.builder = builder; }

		public Node Instantiate(GenEditState editState = GenEditState.Disabled) => builder();
		public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)builder();
	}
}
