using UnityEngine;
using System.Collections;

/// <summary>
/// One readout dial: a title, a unit and a value label. Values are shown as whole numbers, kept
/// within plus or minus the max given with them.
/// </summary>
public class NumericData : MonoBehaviour {

	public UILabel valueLabel;
	public UILabel titleLabel;
	public UILabel unitLabel;

	/// <summary>
	/// Seconds the value label takes to count up to a new value.
	/// </summary>
	public float animationTime = 0.5f;

	private string suffix = string.Empty;

	public void Initialize(float min, float max, string title, string unit) {

		Initialize(min, max, title, unit, false, string.Empty);
	}

	public void Initialize(float min, float max, string title, string unit, bool signed) {

		Initialize(min, max, title, unit, signed, string.Empty);
	}

	/// <summary>
	/// extra is written after the value; the range and sign are for the dial's look, which has no
	/// art here.
	/// </summary>
	public void Initialize(float min, float max, string title, string unit, bool signed, string extra) {

		suffix = extra;
		SetTitle(title);
		if(unitLabel != null) {
			unitLabel.text = unit;
		}
		Reset();
	}

	public void SetTitle(string title) {

		if(titleLabel != null) {
			titleLabel.text = title;
		}
	}

	public void AnimateData(float value, float max) {

		AnimateData(value, max, 0, false);
	}

	/// <summary>
	/// Counts the value label up from 0 over animationTime; a hidden dial is set at once. centerValue
	/// and signed are for the dial's look.
	/// </summary>
	public void AnimateData(float value, float max, float centerValue, bool signed) {

		StopAllCoroutines();
		if(!gameObject.activeInHierarchy) {
			UpdateData(value, max);
			return;
		}
		StartCoroutine(CountUp(Clamp(value, max)));
	}

	/// <summary>
	/// Shows the value at once, ending any count-up.
	/// </summary>
	public void UpdateData(float value, float max) {

		StopAllCoroutines();
		ShowValue(Clamp(value, max));
	}

	public void Reset() {

		StopAllCoroutines();
		ShowValue(0);
	}

	private IEnumerator CountUp(float target) {

		float elapsed = 0;
		while(elapsed < animationTime) {
			ShowValue(Mathf.Lerp(0, target, elapsed / animationTime));
			yield return null;
			elapsed += Time.deltaTime;
		}
		ShowValue(target);
	}

	private float Clamp(float value, float max) {

		float limit = Mathf.Abs(max);
		return Mathf.Clamp(value, -limit, limit);
	}

	private void ShowValue(float value) {

		if(valueLabel != null) {
			valueLabel.text = Mathf.RoundToInt(value).ToString() + suffix;
		}
	}
}
