// Stand-in for UnityEngine.MonoBehaviour and its coroutines (Coroutine, WaitForSeconds),
// written from the callers in App/. Coroutines are stepped by PlayerLoop after Update.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken;
		internal bool started;
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();

		/// <summary>Runs the routine to its first yield now; an inactive object cannot start one.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine(routine);
			coroutines.Add(c);
			c.Step();
			if (c.done) coroutines.Remove(c);
			return c;
		}

		public void StopAllCoroutines() { coroutines.Clear(); }

		internal void StepCoroutines()
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (!coroutines.Contains(c)) continue;
				c.Step();
				if (c.done) coroutines.Remove(c);
			}
		}
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	/// <summary>A running routine; nested IEnumerators (or Coroutines) run to their end before the outer one goes on.</summary>
	public sealed class Coroutine : YieldInstruction
	{
		private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		private float resumeAt = -1;
		private Coroutine waitFor;
		internal bool done;

		internal Coroutine(IEnumerator routine) { stack.Push(routine); }

		internal void Step()
		{
			if (resumeAt >= 0 && Time.time < resumeAt) return;
			resumeAt = -1;
			if (waitFor != null && !waitFor.done) return;
			waitFor = null;
			while (stack.Count > 0)
			{
				IEnumerator top = stack.Peek();
				if (!top.MoveNext())
				{
					stack.Pop();
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator nested) { stack.Push(nested); continue; }
				if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
				else if (y is Coroutine c && !c.done) waitFor = c;
				return;
			}
			done = true;
		}
	}
}
