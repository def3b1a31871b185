using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Keeps the stack of open menu panels, newest last.
/// </summary>
public class MenuManager : MonoBehaviour {

	public static MenuManager instance;

	public List<SlideInAndOut> menuStack = new List<SlideInAndOut>();

	void Awake () {

		instance = this;
	}

	/// <summary>
	/// A panel that has closed leaves the stack; without a manager nothing happens.
	/// </summary>
	public static void RequestRemoveFromStack(SlideInAndOut menu) {

		if(instance != null) {
			instance.menuStack.Remove(menu);
		}
	}
}
