// Stand-in for the Godot engine's images and textures (PNG decoded with StbImageSharp), res:// and
// user:// files and folders, Input actions, and the window and audio servers. There is no window,
// sound card or GPU here: DisplayServer, AudioServer and AudioStreamPlayer keep the state that is
// set, so the host can show it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace Godot
{
	public class Image : Resource
	{
		public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8 }

		private Color[] pixels;
		private int width;
		private int height;
		private Format format;

		public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
			new() { width = width, height = height, format = format, pixels = new Color[width * height] };

		/// <summary>
		/// Decodes a PNG file into an RGBA8 image.
		/// </summary>
		public static Image LoadFromFile(string path)
		{
			ImageResult result = ImageResult.FromMemory(File.ReadAllBytes(ProjectSettings.GlobalizePath(path)), ColorComponents.RedGreenBlueAlpha);
			Image image = CreateEmpty(result.Width, result.Height, false, Format.Rgba8);
			for (int i = 0; i < image.pixels.Length; i++)
				image.pixels[i] = new Color(result.Data[i * 4] / 255f, result.Data[i * 4 + 1] / 255f, result.Data[i * 4 + 2] / 255f, result.Data[i * 4 + 3] / 255f);
			return image;
		}

		public int GetWidth() => width;
		public int GetHeight() => height;
		public Format GetFormat() => format;
		public void Fill(Color color) => System.Array.Fill(pixels, color);
		public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

		public void Convert(Format newFormat)
		{
			format = newFormat;
			if (newFormat != Format.Rgba8 && newFormat != Format.La8)
				for (int i = 0; i < pixels.Length; i++)
					pixels[i].A = 1;
		}

		public Image Duplicate() => new() { width = width, height = height, format = format, pixels = (Color[])pixels.Clone() };
	}

	public class Texture2D : Resource
	{
		protected Image image;

		/// <summary>
		/// A copy of the pixels.
		/// </summary>
		public Image GetImage() => image?.Duplicate();
		public int GetWidth() => image?.GetWidth() ?? 0;
		public int GetHeight() => image?.GetHeight() ?? 0;
	}

	public class ImageTexture : Texture2D
	{
		public static ImageTexture CreateFromImage(Image image) => new() { image = image.Duplicate() };
	}

	public static class ProjectSettings
	{
		private static string projectRoot;

		/// <summary>
		/// res:// is the folder holding Game.csproj, found upward from the working folder or the
		/// program; user:// is $XDG_DATA_HOME/godot/app_userdata/Game.
		/// </summary>
		public static string GlobalizePath(string path)
		{
			if (path.StartsWith("res://"))
				return Path.Combine(ProjectRoot, path.Substring(6));
			if (path.StartsWith("user://"))
			{
				string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
				if (string.IsNullOrEmpty(data))
					data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
				return Path.Combine(data, "godot", "app_userdata", "Game", path.Substring(7));
			}
			return path;
		}

		private static string ProjectRoot => projectRoot ??= FindRoot(Environment.CurrentDirectory) ?? FindRoot(AppContext.BaseDirectory) ?? Environment.CurrentDirectory;

		private static string FindRoot(string start)
		{
			for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
				if (File.Exists(Path.Combine(folder.FullName, "Game.csproj")))
					return folder.FullName;
			return null;
		}
	}

	public class FileAccess : GodotObject
	{
		public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

		private string path;

		public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

		/// <summary>
		/// Null where Godot fails: reading a missing file or writing into a missing folder. Write
		/// empties the file.
		/// </summary>
		public static FileAccess Open(string path, ModeFlags flags)
		{
			string fullPath = ProjectSettings.GlobalizePath(path);
			if (flags == ModeFlags.Read || flags == ModeFlags.ReadWrite)
			{
				if (!File.Exists(fullPath)) return null;
			}
			else
			{
				if (!Directory.Exists(Path.GetDirectoryName(fullPath))) return null;
				File.WriteAllText(fullPath, "");
			}
			return new FileAccess { path = fullPath };
		}

		public string GetAsText(bool skipCr = false) => File.ReadAllText(path);

		public bool StoreString(string @string)
		{
			File.AppendAllText(path, @string);
			return true;
		}

		public void Flush() { }
	}

	public class DirAccess : GodotObject
	{
		private string folder;
		private List<string> entries;
		private int next;
		private string current;

		public static DirAccess Open(string path)
		{
			string fullPath = ProjectSettings.GlobalizePath(path);
			return Directory.Exists(fullPath) ? new DirAccess { folder = fullPath } : null;
		}

		public static Error MakeDirRecursiveAbsolute(string path)
		{
			Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
			return Error.Ok;
		}

		public Error ListDirBegin()
		{
			entries = Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToList();
			next = 0;
			return Error.Ok;
		}

		/// <summary>
		/// The next entry's name, or "" when the listing is done.
		/// </summary>
		public string GetNext()
		{
			current = entries != null && next < entries.Count ? entries[next++] : "";
			return current;
		}

		public bool CurrentIsDir() => current.Length > 0 && Directory.Exists(Path.Combine(folder, current));

		public void ListDirEnd() => entries = null;

		/// <summary>
		/// Removes a file or empty folder; a relative path is taken from the opened folder.
		/// </summary>
		public Error Remove(string path)
		{
			string fullPath = path.Contains("://") ? ProjectSettings.GlobalizePath(path) : Path.Combine(folder, path);
			if (File.Exists(fullPath)) File.Delete(fullPath);
			else if (Directory.Exists(fullPath)) Directory.Delete(fullPath);
			else return Error.Failed;
			return Error.Ok;
		}
	}

	public static class Input
	{
		private static readonly Dictionary<string, ulong> pressed = new();

		/// <summary>
		/// Holds the action down; it counts as just pressed in the frame of the press.
		/// </summary>
		public static void ActionPress(StringName action, float strength = 1f) => pressed[action] = Engine.GetProcessFrames();
		public static void ActionRelease(StringName action) => pressed.Remove(action);
		public static bool IsActionPressed(StringName action, bool exactMatch = false) => pressed.ContainsKey(action);
		public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
			pressed.TryGetValue(action, out ulong frame) && frame == Engine.GetProcessFrames();
	}

	public static class DisplayServer
	{
		public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
		public enum WindowFlags { ResizeDisabled, Borderless, AlwaysOnTop, Transparent, NoFocus, Popup }

		private static WindowMode mode = WindowMode.Windowed;
		private static readonly HashSet<WindowFlags> flags = new();

		public static void WindowSetMode(WindowMode windowMode, int windowId = 0) => mode = windowMode;
		public static WindowMode WindowGetMode(int windowId = 0) => mode;

		public static void WindowSetFlag(WindowFlags flag, bool enabled, int windowId = 0)
		{
			if (enabled) flags.Add(flag);
			else flags.Remove(flag);
		}

		public static bool WindowGetFlag(WindowFlags flag, int windowId = 0) => flags.Contains(flag);
	}

	public static class AudioServer
	{
		private static float masterVolumeDb;
		private static bool masterMute;

		public static int GetBusIndex(StringName busName) => busName == "Master" ? 0 : -1;
		public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (busIdx == 0) masterVolumeDb = volumeDb; }
		public static float GetBusVolumeDb(int busIdx) => busIdx == 0 ? masterVolumeDb : 0;
		public static void SetBusMute(int busIdx, bool enable) { if (busIdx == 0) masterMute = enable; }
		public static bool IsBusMute(int busIdx) => busIdx == 0 && masterMute;
	}

	public class AudioStreamPlayer : Node
	{
		/// <summary>
		/// How often Play was called; there is no sound card to play on.
		/// </summary>
		public int PlayCount { get; private set; }

		public void Play(float fromPosition = 0f) => PlayCount++;
	}
}
