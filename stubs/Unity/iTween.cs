// Stand-in for iTween (MoveTo, Hash), written from the callers in App/. A MoveTo adds an
// iTween component to its target that moves it linearly over "time" seconds (from "x", "y", "z";
// positions are local, the callers pass "islocal" true), then sends "oncomplete" to the target by SendMessage and removes itself.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
	private Vector3 from;
	private Vector3 to;
	private float time;
	private float elapsed;
	private string oncomplete;

	public static Hashtable Hash(params object[] args)
	{
		Hashtable table = new Hashtable();
		for (int i = 0; i + 1 < args.Length; i += 2) table[args[i]] = args[i + 1];
		return table;
	}

	public static void MoveTo(GameObject target, Hashtable args)
	{
		Vector3 start = target.transform.localPosition;
		iTween tween = target.AddComponent<iTween>();
		tween.from = start;
		tween.to = new Vector3(Get(args, "x", start.x), Get(args, "y", start.y), Get(args, "z", start.z));
		tween.time = Get(args, "time", 1f);
		tween.oncomplete = args["oncomplete"] as string;
	}

	private static float Get(Hashtable args, string key, float fallback)
	{
		return args.ContainsKey(key) ? Convert.ToSingle(args[key]) : fallback;
	}

	void Update()
	{
		elapsed += Time.deltaTime;
		float t = time <= 0 ? 1 : elapsed / time;
		transform.localPosition = Vector3.Lerp(from, to, t);
		if (t < 1) return;
		Destroy(this);
		if (oncomplete != null) gameObject.SendMessage(oncomplete);
	}
}
