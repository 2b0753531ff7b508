// Stand-in for Godot's Variant, StringName, NodePath, the Godot.Collections Dictionary and Arrays,
// and the JSON class, as the engine's C# API has them. JSON numbers come back as doubles, and
// String and StringName keys are the same key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Godot
{
	public sealed class StringName : IEquatable<StringName>
	{
		private readonly string name;

		public StringName() { name = ""; }
		public StringName(string name) { this.name = name ?? ""; }

		public static implicit operator StringName(string from) => new(from);
		public static implicit operator string(StringName from) => from?.name;
		public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(StringName a, StringName b) => !(a == b);
		public bool Equals(StringName other) => other is not null && name == other.name;
		public override bool Equals(object obj) => obj is StringName other && Equals(other);
		public override int GetHashCode() => name.GetHashCode();
		public override string ToString() => name;
	}

	public sealed class NodePath
	{
		private readonly string path;

		public NodePath(string path) { this.path = path ?? ""; }

		public static implicit operator NodePath(string from) => new(from);
		public override string ToString() => path;
	}

	public readonly struct Variant : IEquatable<Variant>
	{
		/// <summary>
		/// Only some of Godot's variant types exist in this stub. The ones kept use Godot 4's
		/// numbers, but Godot's Vector2 through Projection (5 to 19), NodePath, Rid, Callable and
		/// Signal have no member here, so no value is ever tagged with them.
		/// </summary>
		public enum Type
		{
			Nil,
			Bool,
			Int,
			Float,
			String,
			Color = 20,
			StringName = 21,
			Object = 24,
			Dictionary = 27,
			Array = 28
		}

		private readonly object value;

		public Type VariantType { get; }
		public object Obj => value;

		private Variant(Type type, object value)
		{
			VariantType = value == null ? Type.Nil : type;
			this.value = value;
		}

		/// <summary>
		/// Wraps a plain value as a Variant of the matching type.
		/// </summary>
		public static Variant From(object value) => value switch
		{
			null => default,
			Variant variant => variant,
			bool b => new(Type.Bool, b),
			int i => new(Type.Int, (long)i),
			long l => new(Type.Int, l),
			float f => new(Type.Float, (double)f),
			double d => new(Type.Float, d),
			string s => new(Type.String, s),
			Color c => new(Type.Color, c),
			StringName n => new(Type.StringName, n),
			GodotObject o => new(Type.Object, o),
			Collections.Dictionary d => new(Type.Dictionary, d),
			Collections.Array a => new(Type.Array, a),
			Collections.IGenericArray a => new(Type.Array, a.ToUntyped()),
			_ => throw new ArgumentException("Unsupported Variant value: " + value.GetType())
		};

		/// <summary>
		/// Converts the held value to <paramref name="target"/>, as a signal or Set hands it to C#.
		/// </summary>
		public object ConvertTo(System.Type target)
		{
			if (target == typeof(Variant)) return this;
			if (value == null) return target.IsValueType ? Activator.CreateInstance(target) : null;
			if (target.IsInstanceOfType(value)) return value;
			if (target == typeof(string)) return AsString();
			if (target == typeof(StringName)) return AsStringName();
			if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(value));
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}

		public double AsDouble() => value switch { double d => d, long l => l, bool b => b ? 1 : 0, _ => 0 };
		public int AsInt32() => value switch { long l => (int)l, double d => (int)d, bool b => b ? 1 : 0, _ => 0 };
		public string AsString() => value switch
		{
			null => "",
			string s => s,
			StringName n => n.ToString(),
			double d => d.ToString(CultureInfo.InvariantCulture),
			_ => value.ToString()
		};
		public StringName AsStringName() => value as StringName ?? new StringName(AsString());
		public Collections.Dictionary AsGodotDictionary() => value as Collections.Dictionary;
		public Collections.Array AsGodotArray() => value as Collections.Array;

		public static implicit operator Variant(bool from) => From(from);
		public static implicit operator Variant(int from) => From(from);
		public static implicit operator Variant(long from) => From(from);
		public static implicit operator Variant(float from) => From(from);
		public static implicit operator Variant(double from) => From(from);
		public static implicit operator Variant(string from) => From(from);
		public static implicit operator Variant(StringName from) => From(from);
		public static implicit operator Variant(Color from) => From(from);
		public static implicit operator Variant(GodotObject from) => From(from);
		public static implicit operator Variant(Collections.Dictionary from) => From(from);
		public static implicit operator Variant(Collections.Array from) => From(from);
		public static explicit operator int(Variant from) => from.AsInt32();

		private bool IsText => value is string || value is StringName;
		private bool IsNumber => value is long || value is double;

		public bool Equals(Variant other)
		{
			if (IsText && other.IsText) return AsString() == other.AsString();
			if (IsNumber && other.IsNumber) return AsDouble() == other.AsDouble();
			if (value is bool && other.value is bool) return value.Equals(other.value);
			return ReferenceEquals(value, other.value);
		}

		public override bool Equals(object obj) => obj is Variant other && Equals(other);
		public override int GetHashCode() => IsText ? AsString().GetHashCode() : IsNumber ? AsDouble().GetHashCode() : value?.GetHashCode() ?? 0;
		public override string ToString() => AsString();
	}

	public static class Json
	{
		/// <summary>
		/// Parses JSON text; text that does not parse gives a Nil variant.
		/// </summary>
		public static Variant ParseString(string jsonString)
		{
			try
			{
				using JsonDocument document = JsonDocument.Parse(jsonString);
				return FromElement(document.RootElement);
			}
			catch (JsonException)
			{
				return default;
			}
		}

		private static Variant FromElement(JsonElement element)
		{
			switch (element.ValueKind)
			{
				case JsonValueKind.Object:
					var dictionary = new Collections.Dictionary();
					foreach (JsonProperty property in element.EnumerateObject())
						dictionary[property.Name] = FromElement(property.Value);
					return dictionary;
				case JsonValueKind.Array:
					var array = new Collections.Array();
					foreach (JsonElement item in element.EnumerateArray())
						array.Add(FromElement(item));
					return array;
				case JsonValueKind.String: return element.GetString();
				case JsonValueKind.Number: return element.GetDouble();
				case JsonValueKind.True: return true;
				case JsonValueKind.False: return false;
				default: return default;
			}
		}

		/// <summary>
		/// This stub ignores fullPrecision and always writes a double with a fraction in its
		/// shortest round-trip form. Godot, with fullPrecision false, leaves out the digits past a
		/// float's reliable precision.
		/// </summary>
		public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
		{
			var text = new StringBuilder();
			Write(text, data, indent, sortKeys, "");
			return text.ToString();
		}

		private static void Write(StringBuilder text, Variant data, string indent, bool sortKeys, string current)
		{
			string inner = current + indent;
			string newline = indent.Length > 0 ? "\n" : "";
			string colon = indent.Length > 0 ? ": " : ":";
			switch (data.Obj)
			{
				case null: text.Append("null"); break;
				case bool b: text.Append(b ? "true" : "false"); break;
				case long l: text.Append(l); break;
				case double d:
					text.Append(d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture));
					break;
				case Collections.Dictionary dictionary:
					IEnumerable<KeyValuePair<Variant, Variant>> pairs = dictionary;
					if (sortKeys) pairs = pairs.OrderBy(pair => pair.Key.AsString(), StringComparer.Ordinal);
					text.Append('{').Append(newline);
					bool firstPair = true;
					foreach (var pair in pairs)
					{
						if (!firstPair) text.Append(',').Append(newline);
						firstPair = false;
						text.Append(inner).Append(JsonSerializer.Serialize(pair.Key.AsString())).Append(colon);
						Write(text, pair.Value, indent, sortKeys, inner);
					}
					text.Append(newline).Append(current).Append('}');
					break;
				case Collections.Array array:
					text.Append('[').Append(newline);
					for (int i = 0; i < array.Count; i++)
					{
						if (i > 0) text.Append(',').Append(newline);
						text.Append(inner);
						Write(text, array[i], indent, sortKeys, inner);
					}
					text.Append(newline).Append(current).Append(']');
					break;
				default: text.Append(JsonSerializer.Serialize(data.AsString())); break;
			}
		}
	}
}

namespace Godot.Collections
{
	/// <summary>
	/// Godot's Dictionary also has Remove, Clear and TryGetValue. This stub offers only the
	/// indexer, Add, ContainsKey, Keys, Count and enumeration.
	/// </summary>
	public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
	{
		private readonly System.Collections.Generic.Dictionary<Variant, Variant> entries = new();

		public int Count => entries.Count;
		public ICollection<Variant> Keys => entries.Keys;

		public Variant this[Variant key]
		{
			get => entries.TryGetValue(key, out Variant value) ? value : throw new KeyNotFoundException("Key not found: " + key);
			set => entries[key] = value;
		}

		public void Add(Variant key, Variant value) => entries.Add(key, value);
		public bool ContainsKey(Variant key) => entries.ContainsKey(key);

		public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => entries.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Godot's untyped Array also has Insert, Remove, Clear and the rest of a list's members. This
	/// stub offers only Add, the indexer, Count and enumeration.
	/// </summary>
	public sealed class Array : IEnumerable<Variant>
	{
		private readonly List<Variant> items = new();

		public int Count => items.Count;

		public Variant this[int index]
		{
			get => items[index];
			set => items[index] = value;
		}

		public void Add(Variant item) => items.Add(item);

		public IEnumerator<Variant> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Lets a typed array become a Variant without knowing its element type.
	/// </summary>
	public interface IGenericArray
	{
		Array ToUntyped();
	}

	public sealed class Array<T> : IEnumerable<T>, IGenericArray
	{
		private readonly List<T> items = new();

		public Array() { }
		public Array(IEnumerable<T> collection) { items.AddRange(collection); }

		public int Count => items.Count;

		public T this[int index]
		{
			get => items[index];
			set => items[index] = value;
		}

		public void Add(T item) => items.Add(item);

		public Array ToUntyped()
		{
			var array = new Array();
			foreach (T item in items)
				array.Add(Variant.From(item));
			return array;
		}

		public static implicit operator Variant(Array<T> from) => Variant.From(from);

		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
