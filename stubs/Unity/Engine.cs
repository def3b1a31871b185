// Stand-in for UnityEngine's static services (Time, Debug, Application, PlayerPrefs), Texture/Texture2D
// and UnityEngine.Serialization, written from the callers in App/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>Set by PlayerLoop: every frame lasts frameTime seconds (one FixedUpdate per frame).</summary>
	public static class Time
	{
		public static float frameTime = 1f / 60f;
		public static float deltaTime { get; internal set; }
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static float time { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class Debug
	{
		/// <summary>Every line logged since the last PlayerLoop.Reset, errors prefixed "Error: ", warnings "Warning: ".</summary>
		public static readonly List<string> lines = new List<string>();

		public static void Log(object message) { Write(Convert.ToString(message)); }
		public static void LogWarning(object message) { Write("Warning: " + message); }
		public static void LogError(object message) { Write("Error: " + message); }

		private static void Write(string line)
		{
			lock (lines) lines.Add(line);
			Console.WriteLine(line);
		}
	}

	public static class Application
	{
		private static string _persistentDataPath;

		/// <summary>Defaults to a folder under the system temp folder; a host may set it.</summary>
		public static string persistentDataPath
		{
			get
			{
				if (_persistentDataPath == null)
				{
					_persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityStandIn");
					Directory.CreateDirectory(_persistentDataPath);
				}
				return _persistentDataPath;
			}
			set { _persistentDataPath = value; }
		}

		/// <summary>No scenes are built: the name of the last level asked for is kept.</summary>
		public static string loadedLevelName { get; internal set; }
		public static bool quitRequested { get; internal set; }

		public static void LoadLevel(string name) { loadedLevelName = name; }
		public static void Quit() { quitRequested = true; }
	}

	/// <summary>
	/// Kept as Unity keeps them for an installed app: in a file in Application.persistentDataPath,
	/// read at first use and written when a value is set.
	/// </summary>
	public static class PlayerPrefs
	{
		internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

		/// <summary>The file the values were read from; null until first use (PlayerLoop.Reset forgets it).</summary>
		internal static string file;

		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue)
		{
			lock (strings)
			{
				Load();
				return strings.TryGetValue(key, out string v) ? v : defaultValue;
			}
		}

		public static void SetString(string key, string value)
		{
			lock (strings)
			{
				Load();
				strings[key] = value;
				File.WriteAllText(file, JsonSerializer.Serialize(strings));
			}
		}

		private static void Load()
		{
			string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
			if (file == path)
			{
				return;
			}
			file = path;
			strings.Clear();
			if (File.Exists(path))
			{
				foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)))
				{
					strings[pair.Key] = pair.Value;
				}
			}
		}
	}

	public class Texture : Object
	{
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
	}

	/// <summary>Pixels in memory; missing art is a blank white placeholder.</summary>
	public class Texture2D : Texture
	{
		private Color32[] pixels;
		public int applyCount { get; private set; }

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
			for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
		}

		public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
		public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
		public void Apply() { applyCount++; }

		protected override Object CloneObject()
		{
			Texture2D copy = new Texture2D(width, height);
			copy.pixels = (Color32[])pixels.Clone();
			copy.name = name + "(Clone)";
			return copy;
		}
	}
}

namespace UnityEngine.Serialization
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class FormerlySerializedAsAttribute : Attribute
	{
		public FormerlySerializedAsAttribute(string oldName) { }
	}
}
