// Stand-in for NGUI (UIWidget, UILabel, UISprite, UITexture, UIToggle, UIButton, UIAnchor,
// NGUITools, TweenColor), written from the callers in App/. Nothing is drawn: widgets keep
// their text, colour and alpha, which PlayerLoop.DescribeScreen lists.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	public Color color = Color.white;
	public int width = 100;
	public int height = 100;

	public float alpha
	{
		get { return color.a; }
		set { color.a = Mathf.Clamp01(value); }
	}
}

public class UILabel : UIWidget
{
	public string text = "";
}

public class UISprite : UIWidget
{
}

public class UITexture : UIWidget
{
	private Texture _mainTexture;

	/// <summary>Missing art: a blank white placeholder until one is set.</summary>
	public Texture mainTexture
	{
		get
		{
			if (_mainTexture == null) _mainTexture = new Texture2D(4, 4);
			return _mainTexture;
		}
		set { _mainTexture = value; }
	}
}

public class UIToggle : MonoBehaviour
{
	public bool value { get; set; }
	public bool startsActive;
}

public class UIButton : MonoBehaviour
{
	public bool isEnabled = true;
}

/// <summary>Keeps a widget on a screen edge in NGUI; here only its enabled state matters.</summary>
public class UIAnchor : MonoBehaviour
{
}

public static class NGUITools
{
	public static void SetActive(GameObject go, bool state)
	{
		if (go != null) go.SetActive(state);
	}
}

/// <summary>Tweens the colour of the widgets on its object from their colour to `to` over `duration`.</summary>
public class TweenColor : MonoBehaviour
{
	public Color from;
	public Color to;
	public float duration;
	private float elapsed;

	public static TweenColor Begin(GameObject go, float duration, Color color)
	{
		TweenColor tween = go.GetComponent<TweenColor>();
		if (tween == null) tween = go.AddComponent<TweenColor>();
		UIWidget widget = go.GetComponent<UIWidget>();
		tween.from = widget != null ? widget.color : color;
		tween.to = color;
		tween.duration = duration;
		tween.elapsed = 0;
		tween.enabled = true;
		if (duration <= 0) tween.Sample(1);
		return tween;
	}

	void Update()
	{
		elapsed += Time.deltaTime;
		Sample(duration <= 0 ? 1 : elapsed / duration);
	}

	private void Sample(float t)
	{
		foreach (UIWidget w in GetComponents<UIWidget>()) w.color = Color.Lerp(from, to, t);
		if (t >= 1) enabled = false;
	}
}
