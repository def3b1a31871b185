// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, Behaviour),
// written from the callers in App/. Messages (Awake, OnEnable, ...) are found by name through
// reflection, as Unity does; PlayerLoop drives them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		private string _name;
		internal bool destroyed;

		public virtual string name { get { return _name; } set { _name = value; } }

		/// <summary>Unity's null test: a destroyed object equals null.</summary>
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null) || a.destroyed;
			bool bNull = ReferenceEquals(b, null) || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }
		public override bool Equals(object o) { return o is Object other ? this == other : (o == null && this == null); }
		public override int GetHashCode() { return base.GetHashCode(); }

		/// <summary>
		/// In this stub, Instantiate throws for any type that does not override this, GameObject
		/// and Component among them, whereas Unity can clone any object.
		/// </summary>
		protected virtual Object CloneObject() { throw new NotSupportedException("Instantiate of " + GetType().Name); }

		public static Object Instantiate(Object original) { return original.CloneObject(); }

		/// <summary>
		/// Destruction happens at once here: components are taken off and the object tests equal to
		/// null as soon as this returns, whereas Unity defers it to the end of the current frame.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj == null) return;
			if (obj is GameObject go) go.DestroyTree();
			else if (obj is Component c) c.gameObject.RemoveComponent(c);
			else obj.destroyed = true;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		private bool _activeSelf = true;
		private readonly Transform _transform;

		public GameObject(string name)
		{
			this.name = name;
			_transform = new Transform();
			_transform.owner = this;
			components.Add(_transform);
			PlayerLoop.Register(this);
		}

		public Transform transform { get { return _transform; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return _activeSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				if (destroyed) return false;
				for (Transform t = _transform; t != null; t = t.parent)
				{
					if (!t.gameObject._activeSelf) return false;
				}
				return true;
			}
		}

		public void SetActive(bool value)
		{
			if (value == _activeSelf) return;
			List<GameObject> tree = _transform.SubTree();
			List<bool> before = tree.ConvertAll(g => g.activeInHierarchy);
			_activeSelf = value;
			for (int i = 0; i < tree.Count; i++)
			{
				bool now = tree[i].activeInHierarchy;
				if (now != before[i]) PlayerLoop.ActiveChanged(tree[i], now);
			}
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T c = new T();
			c.owner = this;
			components.Add(c);
			PlayerLoop.ComponentAdded(c);
			return c;
		}

		public T GetComponent<T>() where T : class
		{
			foreach (Component c in components) if (c is T t && !c.destroyed) return t;
			return null;
		}

		public T[] GetComponents<T>() where T : class
		{
			List<T> found = new List<T>();
			foreach (Component c in components) if (c is T t && !c.destroyed) found.Add(t);
			return found.ToArray();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
		{
			List<T> found = new List<T>();
			foreach (GameObject g in _transform.SubTree())
			{
				if (!includeInactive && !g.activeInHierarchy) continue;
				foreach (Component c in g.components) if (c is T t && !c.destroyed) found.Add(t);
			}
			return found.ToArray();
		}

		/// <summary>Calls the named method on every component that has it; inactive objects get nothing.</summary>
		public void SendMessage(string methodName, object value = null)
		{
			if (!activeInHierarchy) return;
			bool received = false;
			foreach (Component c in components.ToArray())
			{
				if (c.destroyed) continue;
				MethodInfo m = Messages.Find(c.GetType(), methodName, value);
				if (m == null) continue;
				received = true;
				try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value }); }
				catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
			}
			if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver on " + name + "!");
		}

		/// <summary>The active object with that name, or null.</summary>
		public static GameObject Find(string name) { return PlayerLoop.FindObject(name); }

		internal void RemoveComponent(Component c)
		{
			if (c.destroyed) return;
			if (c is Behaviour b && b.enabled && activeInHierarchy) PlayerLoop.Disable(b);
			PlayerLoop.Call(c, "OnDestroy");
			c.destroyed = true;
			components.Remove(c);
		}

		internal void DestroyTree()
		{
			if (destroyed) return;
			List<GameObject> tree = _transform.SubTree();
			foreach (GameObject g in tree)
			{
				foreach (Component c in g.components.ToArray()) g.RemoveComponent(c);
				g.destroyed = true;
				PlayerLoop.Unregister(g);
			}
			_transform.parent = null;
		}
	}

	public class Component : Object
	{
		internal GameObject owner;

		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner.transform; } }
		public override string name { get { return owner.name; } set { owner.name = value; } }

		public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }
		public T[] GetComponents<T>() where T : class { return owner.GetComponents<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return owner.GetComponentsInChildren<T>(includeInactive); }
		public void SendMessage(string methodName, object value = null) { owner.SendMessage(methodName, value); }
	}

	public class Transform : Component
	{
		private Transform _parent;
		internal readonly List<Transform> children = new List<Transform>();

		public Vector3 localPosition;
		public Vector3 localEulerAngles;
		public Vector3 localScale = Vector3.one;

		public Transform parent
		{
			get { return _parent; }
			// Setting the parent here leaves localPosition, localEulerAngles and localScale
			// untouched, so the object's world placement follows the new parent; Unity's parent
			// setter instead keeps the world placement and recomputes the local values.
			set
			{
				if (_parent != null) _parent.children.Remove(this);
				_parent = value;
				if (value != null) value.children.Add(this);
			}
		}

		public int childCount { get { return children.Count; } }
		public Transform GetChild(int index) { return children[index]; }

		/// <summary>The direct child with that name, or null.</summary>
		public Transform FindChild(string childName)
		{
			// Only direct children are matched, by exact name, so a path such as "a/b" finds
			// nothing here, whereas Unity walks such a path down the hierarchy.
			foreach (Transform t in children) if (t.gameObject.name == childName) return t;
			return null;
		}

		internal List<GameObject> SubTree()
		{
			List<GameObject> list = new List<GameObject> { gameObject };
			foreach (Transform t in children.ToArray()) list.AddRange(t.SubTree());
			return list;
		}
	}

	public class Behaviour : Component
	{
		private bool _enabled = true;

		public bool enabled
		{
			get { return _enabled; }
			set
			{
				if (_enabled == value) return;
				_enabled = value;
				if (owner != null && owner.activeInHierarchy) PlayerLoop.EnabledChanged(this, value);
			}
		}
	}

	internal static class Messages
	{
		private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public static MethodInfo Find(Type type, string name, object arg)
		{
			for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(All | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name) continue;
					ParameterInfo[] p = m.GetParameters();
					if (p.Length == 0) return m;
					if (p.Length == 1 && (arg == null ? !p[0].ParameterType.IsValueType : p[0].ParameterType.IsInstanceOfType(arg))) return m;
				}
			}
			return null;
		}
	}
}
