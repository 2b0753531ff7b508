// The host: does the Godot player's part for the game's scripts on the engine stand-in. It starts
// a scene (by default the main menu), runs frames of 1/60 s and takes typed commands from standard
// input, one a line, each running one frame. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;

public static class Program
{
	/// <summary>
	/// Each frame passes this fixed step to ProcessFrame, and frames run only when a command asks
	/// for them. The Godot player, by contrast, runs frames continuously on the real clock.
	/// </summary>
	private const double FrameTime = 1.0 / 60.0;
	private static SceneTree tree;
	private static Control hovered;
	private static Node picked;

	public static int Main(string[] args)
	{
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		Scenes.Register();
		tree = new SceneTree();
		tree.SwitchScene(args.Length > 0 ? args[0] : "res://Scenes/MainMenu.tscn");
		tree.ProcessFrame(FrameTime);
		while (tree.ExitCode == null)
		{
			string line = Console.ReadLine();
			if (line == null || line.Trim() == "quit") break;
			if (line.Trim().Length == 0) continue;
			try
			{
				Run(line.Trim());
			}
			catch (Exception exception)
			{
				Console.WriteLine("error: " + exception.Message);
			}
		}
		return tree.ExitCode ?? 0;
	}

	private static void Frames(int count)
	{
		for (int i = 0; i < count && tree.ExitCode == null; i++)
			tree.ProcessFrame(FrameTime);
	}

	private static void Run(string line)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		string command = words[0];
		string rest = line.Substring(command.Length).Trim();
		string Word(int index) => index < words.Length ? words[index] : throw new ArgumentException($"'{command}' needs more words");
		switch (command)
		{
			case "frames":
				Frames(int.Parse(Word(1)));
				return;
			case "key":
			case "hold":
				Input.ActionPress(Word(1));
				Frames(command == "key" ? 1 : int.Parse(Word(2)));
				Input.ActionRelease(Word(1));
				return;
			case "click":
				// The host emits pressed straight on the button after GrabFocus. A real click in
				// Godot goes through mouse input events and also emits button_down and button_up,
				// which no script receives here.
				BaseButton button = Find(rest) is BaseButton found ? found : Descendants(Find(rest)).OfType<BaseButton>().FirstOrDefault()
					?? throw new ArgumentException($"no button in '{rest}'");
				button.GrabFocus();
				if (button.Disabled) Console.WriteLine($"error: '{button.Name}' is disabled");
				else if (Hidden(button)) Console.WriteLine($"error: '{button.Name}' is hidden");
				else button.EmitSignal("pressed");
				break;
			case "type":
				LineEdit edit = Find<LineEdit>(Word(1));
				string text = line.Substring(line.IndexOf(Word(1), command.Length) + Word(1).Length).Trim();
				edit.GrabFocus();
				edit.Text = text;
				// A player typing in Godot emits text_changed once per keystroke, and
				// text_submitted only on Enter. Here both fire once, with the whole text.
				edit.EmitSignal("text_changed", text);
				edit.EmitSignal("text_submitted", text);
				break;
			case "select":
				OptionButton option = Find<OptionButton>(Word(1));
				option.Select(int.Parse(Word(2)));
				option.EmitSignal("item_selected", (long)int.Parse(Word(2)));
				break;
			case "value":
				Find<Godot.Range>(Word(1)).Value = double.Parse(Word(2), CultureInfo.InvariantCulture);
				break;
			case "toggle":
				BaseButton toggle = Find<BaseButton>(Word(1));
				toggle.ButtonPressed = Word(2) == "on";
				toggle.EmitSignal("toggled", toggle.ButtonPressed);
				break;
			case "color":
				ColorPickerButton picker = Find<ColorPickerButton>(Word(1));
				picker.Color = new Color(Word(2));
				picker.EmitSignal("color_changed", picker.Color);
				break;
			case "connect":
			case "disconnect":
				Find<GraphEdit>(Word(1)).EmitSignal(command == "connect" ? "connection_request" : "disconnection_request",
					new StringName(Word(2)), long.Parse(Word(3)), new StringName(Word(4)), long.Parse(Word(5)));
				break;
			case "pick":
				GraphNode node = Find<GraphNode>(rest);
				if (node.GetParent() is GraphEdit graph)
				{
					if (picked != null && GodotObject.IsInstanceValid(picked) && picked != node) graph.EmitSignal("node_deselected", picked);
					graph.EmitSignal("node_selected", node);
				}
				picked = node;
				break;
			case "hover":
				if (hovered != null && GodotObject.IsInstanceValid(hovered)) hovered.EmitSignal("mouse_exited");
				hovered = rest.Length > 0 ? Find<Control>(rest) : null;
				hovered?.EmitSignal("mouse_entered");
				break;
			case "show":
				Console.Write(Show(rest.Length > 0 ? Find(rest) : tree.CurrentScene));
				return;
			default:
				throw new ArgumentException($"unknown command '{command}'");
		}
		Frames(1);
	}

	private static IEnumerable<Node> Descendants(Node node)
	{
		foreach (Node child in node.GetChildren())
		{
			yield return child;
			foreach (Node deeper in Descendants(child))
				yield return deeper;
		}
	}

	private static string PathOf(Node node) => node.GetParent() == null ? "/" + node.Name : PathOf(node.GetParent()) + "/" + node.Name;

	/// <summary>
	/// The node whose path ends with NAME, in tree order; NAME#K takes the K-th such node.
	/// </summary>
	private static Node Find(string name)
	{
		IEnumerable<Node> Matches(string end) => Descendants(tree.Root).Where(node => PathOf(node).EndsWith("/" + end));
		int hash = name.LastIndexOf('#');
		if (!Matches(name).Any() && hash > 0 && int.TryParse(name.Substring(hash + 1), out int k))
			return Matches(name.Substring(0, hash)).Skip(k - 1).FirstOrDefault() ?? throw new ArgumentException($"no node '{name}'");
		return Matches(name).FirstOrDefault() ?? throw new ArgumentException($"no node '{name}'");
	}

	/// <summary>
	/// Whether the node or one of its parents is hidden, so a player can't see it.
	/// </summary>
	private static bool Hidden(Node node) => node != null && (node is CanvasItem { Visible: false } || Hidden(node.GetParent()));

	private static T Find<T>(string name) where T : Node =>
		Find(name) as T ?? throw new ArgumentException($"'{name}' is not a {typeof(T).Name}");

	private static string Show(Node root)
	{
		var text = new StringBuilder();
		ShowNode(root, 0, text, true);
		var sounds = Descendants(tree.Root).OfType<AudioStreamPlayer>().Select(player => $"{player.Name} {player.PlayCount}");
		text.AppendLine($"window: {DisplayServer.WindowGetMode()}, borderless {DisplayServer.WindowGetFlag(DisplayServer.WindowFlags.Borderless)}; " +
			$"Master: {AudioServer.GetBusVolumeDb(0):0.0} dB, mute {AudioServer.IsBusMute(0)}; sounds: {string.Join(", ", sounds)}");
		return text.ToString();
	}

	/// <summary>
	/// One line a node; the children of a Node3D are listed one level deep, with their child count.
	/// </summary>
	private static void ShowNode(Node node, int depth, StringBuilder text, bool listChildren)
	{
		text.Append(new string(' ', depth * 2)).Append(node.GetType().Name).Append(' ').Append(node.Name);
		bool hidden = node is CanvasItem { Visible: false } || node is Node3D { Visible: false };
		if (hidden)
		{
			text.AppendLine(" (hidden)");
			return;
		}
		text.Append(Describe(node)).AppendLine();
		if (!listChildren)
		{
			if (node.GetChildCount() > 0) text.Append(new string(' ', depth * 2 + 2)).AppendLine($"({node.GetChildCount()} children)");
			return;
		}
		foreach (Node child in node.GetChildren())
			ShowNode(child, depth + 1, text, node is not Node3D);
	}

	private static string Describe(Node node)
	{
		var parts = new List<string>();
		static string Quote(string value) => "\"" + value.Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
		switch (node)
		{
			case OptionButton option:
				var items = Enumerable.Range(0, option.ItemCount).Select(i => (i == option.Selected ? "*" : "") + option.GetItemText(i));
				parts.Add("items [" + string.Join(" | ", items) + "]");
				break;
			case Button or Label or RichTextLabel or LineEdit:
				parts.Add("text " + Quote(node switch { Button b => b.Text, Label l => l.Text, RichTextLabel r => r.Text, _ => ((LineEdit)node).Text }));
				break;
			case Godot.Range range:
				parts.Add($"value {range.Value} ({range.MinValue}..{range.MaxValue})");
				break;
			case TextureRect textureRect when textureRect.Texture != null:
				parts.Add($"texture {textureRect.Texture.GetWidth()}x{textureRect.Texture.GetHeight()}");
				break;
			case GraphEdit graph:
				var connections = graph.GetConnectionList().Select(c => $"{c["from_node"]}:{c["from_port"]}->{c["to_node"]}:{c["to_port"]}");
				parts.Add("connections [" + string.Join(", ", connections) + "]");
				break;
			case GraphNode graphNode:
				parts.Add("title " + Quote(graphNode.Title));
				break;
			case Light3D light:
				parts.Add("color #" + light.LightColor.ToHtml(false));
				break;
			case MultiMeshInstance3D multiMesh:
				parts.Add($"instances {multiMesh.Multimesh.InstanceCount}");
				break;
		}
		if (node is CanvasItem { Modulate: var modulate } && modulate != Colors.White) parts.Add("modulate #" + modulate.ToHtml());
		if (node is CanvasItem { SelfModulate: var selfModulate } && selfModulate != Colors.White) parts.Add("self-modulate #" + selfModulate.ToHtml());
		if (node is BaseButton { Disabled: true }) parts.Add("disabled");
		if (node is BaseButton { ButtonPressed: true }) parts.Add("on");
		if (node is ColorPickerButton picker) parts.Add("color #" + picker.Color.ToHtml(false));
		if (node is Control control && control.TooltipText.Length > 0) parts.Add("tooltip " + Quote(control.TooltipText));
		if (node is Node3D node3D) parts.Add("at " + node3D.Position);
		return parts.Count > 0 ? ": " + string.Join(", ", parts) : "";
	}
}
