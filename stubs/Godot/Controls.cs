// Stand-in for the Godot engine's GUI nodes (CanvasItem, Control and the controls src/ uses) and
// their styles. There is no window here: controls hold their properties and raise their signals
// as C# events; visibility changes notify the node, as Godot does.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot
{
	/// <summary>
	/// Most of these controls only store what they are given. The logic lies in visibility
	/// notification, OptionButton selection, Range stepping and clamping, focus, and GraphEdit's
	/// connection list and layout. Apart from Range.ValueChanged, the events are not raised by the
	/// controls themselves but by name through GodotObject.EmitSignal.
	/// </summary>
	public enum HorizontalAlignment { Left, Center, Right, Fill }
	public enum VerticalAlignment { Top, Center, Bottom, Fill }

	public class CanvasItem : Node
	{
		public const int NotificationVisibilityChanged = 43;

		private bool visible = true;

		public bool Visible
		{
			get => visible;
			set
			{
				if (visible == value) return;
				visible = value;
				if (IsInsideTree()) _Notification(NotificationVisibilityChanged);
			}
		}

		public Color Modulate { get; set; } = Colors.White;
		public Color SelfModulate { get; set; } = Colors.White;

		public void Show() => Visible = true;
		public void Hide() => Visible = false;
	}

	public class Control : CanvasItem
	{
		public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }

		[Flags]
		public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

		private readonly System.Collections.Generic.Dictionary<string, object> themeOverrides = new();

		public event Action MouseEntered;
		public event Action MouseExited;

		public Vector2 Position { get; set; }
		public Vector2 Size { get; set; }
		public Vector2 CustomMinimumSize { get; set; }
		public float OffsetLeft { get; set; }
		public float OffsetTop { get; set; }
		public float OffsetRight { get; set; }
		public float OffsetBottom { get; set; }
		public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
		public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
		public string TooltipText { get; set; } = "";

		/// <summary>
		/// Godot derives the global position from the whole canvas transform, including rotation,
		/// scale and parents that are not controls; this stub only adds up Position along the chain
		/// of Control parents.
		/// </summary>
		public Vector2 GlobalPosition => GetParent() is Control parent ? parent.GlobalPosition + Position : Position;

		/// <summary>
		/// This stub leaves anchors and offsets untouched, while Godot moves them to the preset.
		/// </summary>
		public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { }
		public void AddThemeColorOverride(StringName name, Color color) => themeOverrides["color/" + name] = color;
		public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => themeOverrides["stylebox/" + name] = stylebox;

		public void GrabFocus()
		{
			if (GetViewport() != null) GetViewport().FocusOwner = this;
		}
	}

	public class Container : Control { }
	public class BoxContainer : Container { }
	public class VBoxContainer : BoxContainer { }
	public class HBoxContainer : BoxContainer { }
	public class PanelContainer : Container
	{
		public class SignalName { }
	}

	public class GridContainer : Container
	{
		public int Columns { get; set; } = 1;
	}

	public class Label : Control
	{
		public string Text { get; set; } = "";
		public HorizontalAlignment HorizontalAlignment { get; set; }
		public VerticalAlignment VerticalAlignment { get; set; }
	}

	public class RichTextLabel : Control
	{
		public string Text { get; set; } = "";
	}

	public class BaseButton : Control
	{
		public event Action Pressed;
		public event Action<bool> Toggled;

		public bool Disabled { get; set; }
		public bool ButtonPressed { get; set; }
	}

	public class Button : BaseButton
	{
		public string Text { get; set; } = "";
	}

	public class CheckBox : Button { }

	public class TextureButton : BaseButton
	{
		public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

		public StretchModeEnum StretchMode { get; set; }
	}

	public class OptionButton : Button
	{
		private readonly List<(string text, int id)> items = new();
		private int selected = -1;

		public event Action<long> ItemSelected;

		public int ItemCount => items.Count;
		public int Selected => selected;

		/// <summary>
		/// An id of -1 takes the item's index; the first item added to an empty list is selected.
		/// </summary>
		public void AddItem(string label, int id = -1)
		{
			items.Add((label, id == -1 ? items.Count : id));
			if (items.Count == 1) Select(0);
		}

		public void Clear()
		{
			items.Clear();
			selected = -1;
			Text = "";
		}

		public string GetItemText(int idx) => idx >= 0 && idx < items.Count ? items[idx].text : "";
		public int GetSelectedId() => selected >= 0 ? items[selected].id : -1;

		public void Select(int idx)
		{
			selected = idx >= 0 && idx < items.Count ? idx : -1;
			Text = GetItemText(selected);
		}
	}

	public class ColorPickerButton : Button
	{
		public event Action<Color> ColorChanged;

		public Color Color { get; set; }
	}

	public class TextureRect : Control
	{
		public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

		public Texture2D Texture { get; set; }
		public StretchModeEnum StretchMode { get; set; }
	}

	public class LineEdit : Control
	{
		public event Action<string> TextChanged;
		public event Action<string> TextSubmitted;

		public string Text { get; set; } = "";
	}

	public class TextEdit : Control
	{
		public string Text { get; set; } = "";
	}

	public class Range : Control
	{
		private double value;
		private double maxValue = 100;

		public event Action<double> ValueChanged;

		public double MinValue { get; set; }
		public double Step { get; set; } = 1;

		public double MaxValue
		{
			get => maxValue;
			set
			{
				maxValue = value;
				Value = this.value;
			}
		}

		/// <summary>
		/// Rounded to the step and clamped to MinValue..MaxValue; a change raises ValueChanged.
		/// </summary>
		public double Value
		{
			get => value;
			set
			{
				double stepped = Step > 0 ? Math.Round((value - MinValue) / Step) * Step + MinValue : value;
				double clamped = Math.Clamp(stepped, MinValue, Math.Max(MinValue, MaxValue));
				if (clamped == this.value) return;
				this.value = clamped;
				ValueChanged?.Invoke(clamped);
			}
		}
	}

	public class SpinBox : Range { }
	public class Slider : Range { }
	public class HSlider : Slider { }

	public class GraphElement : Container
	{
		public Vector2 PositionOffset { get; set; }
	}

	public class GraphNode : GraphElement
	{
		public string Title { get; set; } = "";

		/// <summary>
		/// This stub ignores every argument, while Godot stores the slot and draws its ports.
		/// </summary>
		public void SetSlot(int slotIndex, bool enableLeftPort, int typeLeft, Color colorLeft, bool enableRightPort, int typeRight, Color colorRight, Texture2D customIconLeft = null, Texture2D customIconRight = null, bool drawStylebox = true)
		{
		}
	}

	public class GraphEdit : Control
	{
		private readonly List<(StringName from, int fromPort, StringName to, int toPort)> connections = new();

		public event Action<StringName, long, StringName, long> ConnectionRequest;
		public event Action<StringName, long, StringName, long> DisconnectionRequest;
		public event Action<Node> NodeSelected;
		public event Action<Node> NodeDeselected;

		public Vector2 ScrollOffset { get; set; }
		public float Zoom { get; set; } = 1;

		public Error ConnectNode(StringName fromNode, int fromPort, StringName toNode, int toPort, bool keepAlive = false)
		{
			if (!connections.Contains((fromNode, fromPort, toNode, toPort)))
				connections.Add((fromNode, fromPort, toNode, toPort));
			return Error.Ok;
		}

		public void DisconnectNode(StringName fromNode, int fromPort, StringName toNode, int toPort) =>
			connections.Remove((fromNode, fromPort, toNode, toPort));

		public Array<Dictionary> GetConnectionList() => new(connections.Select(ToDictionary));

		/// <summary>
		/// The connections that start or end at <paramref name="node"/>.
		/// </summary>
		public Array<Dictionary> GetConnectionListFromNode(StringName node) =>
			new(connections.Where(c => c.from == node || c.to == node).Select(ToDictionary));

		private static Dictionary ToDictionary((StringName from, int fromPort, StringName to, int toPort) c) => new()
		{
			["from_node"] = c.from,
			["from_port"] = c.fromPort,
			["to_node"] = c.to,
			["to_port"] = c.toPort
		};

		/// <summary>
		/// Lays the graph nodes out left to right by their depth along the connections.
		/// </summary>
		public void ArrangeNodes()
		{
			var nodes = GetChildren().OfType<GraphNode>().ToList();
			var depth = nodes.ToDictionary(node => node.Name.ToString(), _ => 0);
			for (int pass = 0; pass < nodes.Count; pass++)
				foreach (var c in connections)
					if (depth.ContainsKey(c.from) && depth.ContainsKey(c.to) && depth[c.to] < depth[c.from] + 1)
						depth[c.to] = Math.Min(depth[c.from] + 1, nodes.Count);
			// Godot spaces arranged nodes by their sizes; here each depth is a fixed 250-wide
			// column and each node a 150-high row in child order. For A→B and A→C, A lands at (0,
			// 0), B at (250, 0) and C at (250, 150).
			var rows = new System.Collections.Generic.Dictionary<int, int>();
			foreach (GraphNode node in nodes)
			{
				int column = depth[node.Name];
				rows[column] = rows.TryGetValue(column, out int row) ? row + 1 : 0;
				node.PositionOffset = new Vector2(column * 250, rows[column] * 150);
			}
		}
	}

	public class StyleBox : Resource
	{
		public float ContentMarginLeft { get; set; }
		public float ContentMarginTop { get; set; }
		public float ContentMarginRight { get; set; }
		public float ContentMarginBottom { get; set; }
	}

	public class StyleBoxFlat : StyleBox
	{
		public Color BgColor { get; set; }
		public Color BorderColor { get; set; }
		public int BorderWidthLeft { get; set; }
		public int BorderWidthTop { get; set; }
		public int BorderWidthRight { get; set; }
		public int BorderWidthBottom { get; set; }
		public int CornerRadiusTopLeft { get; set; }
		public int CornerRadiusTopRight { get; set; }
		public int CornerRadiusBottomRight { get; set; }
		public int CornerRadiusBottomLeft { get; set; }
	}
}
