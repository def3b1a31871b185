// Stand-in for Unity's player loop, written from what the App/ scripts expect of it.
// A host builds GameObjects and wires their fields, then calls Begin (Awake and OnEnable per object,
// in build order), then Frame: Start for new behaviours, FixedUpdate, Update, then coroutines.
// SetActive and enabled raise OnEnable/OnDisable (and a first Awake) once Begin has run.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		private static readonly List<GameObject> objects = new List<GameObject>();
		public static bool running { get; private set; }

		/// <summary>Destroys every object and clears time, logs and the loaded level; PlayerPrefs are read again at next use.</summary>
		public static void Reset()
		{
			running = false;
			foreach (GameObject g in objects.ToArray()) g.DestroyTree();
			objects.Clear();
			Time.time = 0;
			Time.deltaTime = 0;
			Time.frameCount = 0;
			Time.frameTime = 1f / 60f;
			lock (Debug.lines) Debug.lines.Clear();
			lock (PlayerPrefs.strings)
			{
				PlayerPrefs.strings.Clear();
				PlayerPrefs.file = null;
			}
			Application.loadedLevelName = null;
			Application.quitRequested = false;
		}

		/// <summary>Awake, then OnEnable, for each behaviour of each active object, in build order.</summary>
		public static void Begin()
		{
			running = true;
			foreach (GameObject g in objects.ToArray())
			{
				if (g.activeInHierarchy) Wake(g);
			}
		}

		public static void Frame()
		{
			if (!running) Begin();
			Time.deltaTime = Time.frameTime;
			Time.time += Time.frameTime;
			Time.frameCount++;
			foreach (MonoBehaviour b in Live())
			{
				if (!b.started && b.awoken) { b.started = true; Call(b, "Start"); }
			}
			foreach (MonoBehaviour b in Live()) Call(b, "FixedUpdate");
			foreach (MonoBehaviour b in Live()) Call(b, "Update");
			foreach (MonoBehaviour b in Live(true)) b.StepCoroutines();
		}

		public static void Frames(int count)
		{
			for (int i = 0; i < count; i++) Frame();
		}

		/// <summary>Runs frames until the given number of seconds have passed.</summary>
		public static void Run(float seconds)
		{
			float end = Time.time + seconds;
			while (Time.time < end - 1e-5f) Frame();
		}

		/// <summary>OnApplicationQuit to every behaviour, as when the player closes.</summary>
		public static void Quit()
		{
			foreach (MonoBehaviour b in Live(true)) Call(b, "OnApplicationQuit");
			running = false;
		}

		/// <summary>As a click does: finds the active object by name and sends it the message.</summary>
		public static bool SendMessage(string objectName, string methodName, object value = null)
		{
			GameObject g = FindObject(objectName);
			if (g == null) return false;
			g.SendMessage(methodName, value);
			return true;
		}

		/// <summary>One line per active object (path, position, rotation), then one per widget on it (text, colour, alpha).</summary>
		public static string DescribeScreen()
		{
			StringBuilder sb = new StringBuilder();
			foreach (GameObject g in objects)
			{
				if (!g.activeInHierarchy) continue;
				sb.Append(Path(g.transform)).Append(" pos=").Append(g.transform.localPosition)
					.Append(" rot=").Append(g.transform.localEulerAngles).AppendLine();
				foreach (UIWidget w in g.GetComponents<UIWidget>())
				{
					sb.Append("  ").Append(w.GetType().Name);
					if (w is UILabel l) sb.Append(" text=\"").Append(l.text).Append('"');
					sb.Append(" color=").Append(w.color)
						.Append(" alpha=").Append(w.alpha.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine();
				}
			}
			return sb.ToString();
		}

		internal static GameObject FindObject(string name)
		{
			foreach (GameObject g in objects) if (g.name == name && g.activeInHierarchy) return g;
			return null;
		}

		private static string Path(Transform t)
		{
			return t.parent == null ? t.gameObject.name : Path(t.parent) + "/" + t.gameObject.name;
		}

		private static List<MonoBehaviour> Live(bool includeDisabled = false)
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			foreach (GameObject g in objects.ToArray())
			{
				if (!g.activeInHierarchy) continue;
				foreach (Component c in g.components.ToArray())
				{
					if (c is MonoBehaviour b && (includeDisabled || b.enabled)) list.Add(b);
				}
			}
			return list;
		}

		private static void Wake(GameObject g)
		{
			foreach (Component c in g.components.ToArray()) Wake(c);
		}

		private static void Wake(Component c)
		{
			if (!(c is MonoBehaviour b) || b.destroyed || !b.gameObject.activeInHierarchy) return;
			if (!b.awoken)
			{
				b.awoken = true;
				Call(b, "Awake");
			}
			if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
		}

		internal static void Register(GameObject g) { objects.Add(g); }
		internal static void Unregister(GameObject g) { objects.Remove(g); }

		internal static void ComponentAdded(Component c)
		{
			if (running) Wake(c);
		}

		internal static void ActiveChanged(GameObject g, bool active)
		{
			if (!running) return;
			if (active)
			{
				Wake(g);
				return;
			}
			foreach (Component c in g.components.ToArray())
			{
				if (c is MonoBehaviour b)
				{
					b.StopAllCoroutines();
					if (b.enabled && b.awoken) Call(b, "OnDisable");
				}
			}
		}

		internal static void EnabledChanged(Behaviour b, bool enabled)
		{
			if (!running || !(b is MonoBehaviour m) || !m.awoken) return;
			Call(b, enabled ? "OnEnable" : "OnDisable");
		}

		internal static void Disable(Behaviour b)
		{
			if (running && b is MonoBehaviour m && m.awoken) Call(b, "OnDisable");
		}

		internal static void Call(Component c, string message)
		{
			MethodInfo m = Messages.Find(c.GetType(), message, null);
			if (m != null && m.GetParameters().Length == 0)
			{
				try { m.Invoke(c, null); }
				catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
			}
		}
	}
}
