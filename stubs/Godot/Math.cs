// Stand-in for the math types of the Godot engine's C# API (Godot namespace): vectors, Basis,
// Transform3D, Color, Colors and Mathf, computing for real. Only the members that src/ and the
// host call are here.
using System;
using System.Globalization;

namespace Godot
{
	/// <summary>
	/// Vectors, Basis, Transform3D and Color compose by value. A basis times a vector sums the
	/// basis columns weighted by the vector's components, and a transform applies its basis and
	/// then adds its origin. Vectors and colors compare each component exactly.
	/// </summary>
	public struct Vector2 : IEquatable<Vector2>
	{
		public float X;
		public float Y;

		public Vector2(float x, float y) { X = x; Y = y; }

		public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
		public static Vector2 operator /(Vector2 a, float d) => new(a.X / d, a.Y / d);
		public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
		public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
		public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
		public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => $"({X}, {Y})";
	}

	public struct Vector2I : IEquatable<Vector2I>
	{
		public int X;
		public int Y;

		public Vector2I(int x, int y) { X = x; Y = y; }

		public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
		public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
		public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
		public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
		public override bool Equals(object obj) => obj is Vector2I other && Equals(other);
		public override int GetHashCode() => X * 7919 + Y;
		public override string ToString() => $"({X}, {Y})";
	}

	public struct Vector3 : IEquatable<Vector3>
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

		public static readonly Vector3 Zero = new(0, 0, 0);
		public static readonly Vector3 Up = new(0, 1, 0);

		public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);

		public Vector3 Normalized()
		{
			float length = Length();
			return length == 0 ? this : this / length;
		}

		/// <summary>
		/// Moves toward <paramref name="to"/> by at most <paramref name="delta"/>.
		/// </summary>
		public Vector3 MoveToward(Vector3 to, float delta)
		{
			Vector3 difference = to - this;
			float length = difference.Length();
			return length <= delta || length < 1e-5f ? to : this + difference / length * delta;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
		public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
		public static Vector3 operator /(Vector3 a, float d) => new(a.X / d, a.Y / d, a.Z / d);
		public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
		public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
		public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
		public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y, Z);
		/// <summary>
		/// Godot prints each component in full, but this stub keeps at most two decimals in the
		/// invariant culture. Adding 0f turns -0 into 0, so (1.234, -0, 2) prints as "(1.23, 0,
		/// 2)".
		/// </summary>
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X + 0f, Y + 0f, Z + 0f);
	}

	public struct Vector3I : IEquatable<Vector3I>
	{
		public int X;
		public int Y;
		public int Z;

		public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

		public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);

		public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
		public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
		public bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
		public override bool Equals(object obj) => obj is Vector3I other && Equals(other);
		public override int GetHashCode() => (X * 7919 + Y) * 104729 + Z;
		public override string ToString() => $"({X}, {Y}, {Z})";
	}

	/// <summary>
	/// A 3×3 matrix held as its three column vectors, as Godot's Basis is.
	/// </summary>
	public struct Basis
	{
		public Vector3 X;
		public Vector3 Y;
		public Vector3 Z;

		public Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }

		public static readonly Basis Identity = new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

		/// <summary>
		/// Rotation from Euler angles in radians, applied in Godot's default YXZ order.
		/// </summary>
		public static Basis FromEuler(Vector3 euler)
		{
			float cx = MathF.Cos(euler.X), sx = MathF.Sin(euler.X);
			float cy = MathF.Cos(euler.Y), sy = MathF.Sin(euler.Y);
			float cz = MathF.Cos(euler.Z), sz = MathF.Sin(euler.Z);
			Basis bx = new(new Vector3(1, 0, 0), new Vector3(0, cx, sx), new Vector3(0, -sx, cx));
			Basis by = new(new Vector3(cy, 0, -sy), new Vector3(0, 1, 0), new Vector3(sy, 0, cy));
			Basis bz = new(new Vector3(cz, sz, 0), new Vector3(-sz, cz, 0), new Vector3(0, 0, 1));
			return by * bx * bz;
		}

		public Basis Transposed() => new(new Vector3(X.X, Y.X, Z.X), new Vector3(X.Y, Y.Y, Z.Y), new Vector3(X.Z, Y.Z, Z.Z));

		public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
		public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
	}

	public struct Transform3D
	{
		public Basis Basis;
		public Vector3 Origin;

		public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

		public static readonly Transform3D Identity = new(Basis.Identity, Vector3.Zero);

		/// <summary>
		/// Inverse of a rotation-and-translation transform.
		/// </summary>
		public Transform3D AffineInverse()
		{
			// Godot's AffineInverse inverts any invertible basis; this stub transposes it, which
			// matches only for rotations without scale.
			Basis inverse = Basis.Transposed();
			return new Transform3D(inverse, inverse * -Origin);
		}

		public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
		public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
	}

	public struct Color : IEquatable<Color>
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

		/// <summary>
		/// Parses "#rrggbb" or "#rrggbbaa" (the "#" may be left out).
		/// </summary>
		public Color(string code)
		{
			string hex = code.TrimStart('#');
			// Godot's Color(string) also accepts three- or four-digit shorthand codes and color
			// names; here any length other than 6 or 8 throws.
			if (hex.Length != 6 && hex.Length != 8)
				throw new ArgumentOutOfRangeException(nameof(code), "Invalid color code: " + code);
			float Channel(int index) => int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f;
			R = Channel(0);
			G = Channel(1);
			B = Channel(2);
			A = hex.Length == 8 ? Channel(3) : 1f;
		}

		public string ToHtml(bool withAlpha = true)
		{
			int Byte(float channel) => (int)MathF.Round(Math.Clamp(channel, 0f, 1f) * 255f);
			string text = $"{Byte(R):x2}{Byte(G):x2}{Byte(B):x2}";
			return withAlpha ? text + $"{Byte(A):x2}" : text;
		}

		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);
		public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
		public override bool Equals(object obj) => obj is Color other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(R, G, B, A);
		public override string ToString() => "#" + ToHtml();
	}

	public static class Colors
	{
		public static Color White => new(1, 1, 1);
		public static Color Red => new(1, 0, 0);
	}

	public static class Mathf
	{
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
		public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
		public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
		public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
		public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
		public static float Max(float a, float b) => a > b ? a : b;
		public static double Max(double a, double b) => a > b ? a : b;
		public static float Min(float a, float b) => a < b ? a : b;
		public static double Min(double a, double b) => a < b ? a : b;
		public static float Sqrt(float s) => MathF.Sqrt(s);
		public static float DegToRad(float deg) => deg * MathF.PI / 180f;
		public static float RadToDeg(float rad) => rad * 180f / MathF.PI;
	}
}
