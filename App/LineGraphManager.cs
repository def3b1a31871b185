using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Draws one line per shot under this object, the tee at its origin. A line is a child object
/// whose segments are stretched sprites: each sits at its start point, turned toward its end, as
/// wide as it is long. Seen from above (x offline, y down the range) a line runs from the tee to
/// the landing point by carry and offline, then on by the roll; seen from the side (x down the
/// range, y height) it climbs at the launch angle to an apex half way, lands at the carry and rolls.
/// </summary>
public class LineGraphManager : MonoBehaviour {

	public float yardsToPixels = 1f;
	public bool sideView;
	public Color lineColor = Color.white;

	private Dictionary<TFlightData, GameObject> lines = new Dictionary<TFlightData, GameObject>();

	/// <summary>
	/// Starts the graph empty.
	/// </summary>
	public void Initialize() {

		DeleteLines();
	}

	/// <summary>
	/// Builds the shot's line, hidden until DrawLines; a shot that already has one keeps it.
	/// </summary>
	public void CreateLineGraph(TFlightData flight) {

		if(flight == null || lines.ContainsKey(flight)) {
			return;
		}

		GameObject line = new GameObject("Line" + (lines.Count + 1));
		line.transform.parent = transform;

		Vector3[] points = sideView ? SidePoints(flight) : TopPoints(flight);
		for(int i = 0; i + 1 < points.Length; i++) {
			AddSegment(line, "Segment" + i, points[i] * yardsToPixels, points[i + 1] * yardsToPixels);
		}

		line.SetActive(false);
		lines[flight] = line;
	}

	/// <summary>
	/// Shows the line of every shot still stored and drops the lines of deleted shots.
	/// </summary>
	public void DrawLines() {

		foreach(TFlightData flight in new List<TFlightData>(lines.Keys)) {
			if(CFlightDataStorage.instance == null || CFlightDataStorage.instance.Contains(flight)) {
				lines[flight].SetActive(true);
			}
			else {
				Destroy(lines[flight]);
				lines.Remove(flight);
			}
		}
	}

	public void DisableAllLines() {

		foreach(GameObject line in lines.Values) {
			line.SetActive(false);
		}
	}

	public void DeleteLines() {

		foreach(GameObject line in lines.Values) {
			Destroy(line);
		}
		lines.Clear();
	}

	private Vector3[] TopPoints(TFlightData flight) {

		Vector3 landing = new Vector3(flight.offline, flight.carry, 0);
		float distance = Vector3.Distance(Vector3.zero, landing);
		Vector3 heading = distance > 0 ? landing * (1 / distance) : new Vector3(0, 1, 0);
		return new Vector3[] { Vector3.zero, landing, landing + heading * flight.roll };
	}

	private Vector3[] SidePoints(TFlightData flight) {

		float half = flight.carry / 2;
		Vector3 apex = new Vector3(half, half * Mathf.Tan(flight.launchAngle * Mathf.PI / 180), 0);
		return new Vector3[] { Vector3.zero, apex, new Vector3(flight.carry, 0, 0), new Vector3(flight.carry + flight.roll, 0, 0) };
	}

	private void AddSegment(GameObject line, string segmentName, Vector3 start, Vector3 end) {

		GameObject segment = new GameObject(segmentName);
		segment.transform.parent = line.transform;
		segment.transform.localPosition = start;
		segment.transform.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(end.y - start.y, end.x - start.x) * 180 / Mathf.PI);

		UISprite sprite = segment.AddComponent<UISprite>();
		sprite.width = Mathf.RoundToInt(Vector3.Distance(start, end));
		sprite.height = 2;
		sprite.color = lineColor;
	}
}
