using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The shots of the session, oldest first.
/// </summary>
public class CFlightDataStorage : MonoBehaviour {

	public static CFlightDataStorage instance;

	private List<TFlightData> flights = new List<TFlightData>();

	private bool _isLastFlightOk;
	/// <summary>
	/// True while the newest shot is a valid one still stored; deleting a shot clears it until the
	/// next shot arrives.
	/// </summary>
	public bool IsLastFlightOk {
		get { return _isLastFlightOk; }
	}

	void Awake () {

		instance = this;
	}

	/// <summary>
	/// The one way shots enter the session.
	/// </summary>
	public void AddFlight(TFlightData flight) {

		flights.Add(flight);
		_isLastFlightOk = flight.isValid;
	}

	public bool Contains(TFlightData flight) {

		return flights.Contains(flight);
	}

	public TFlightData GetMostRecentFlight() {

		if(flights.Count == 0) {
			return null;
		}
		return flights[flights.Count - 1];
	}

	public void DeleteFlight(TFlightData flight) {

		flights.Remove(flight);
		_isLastFlightOk = false;
	}

	/// <summary>
	/// Average of carry plus roll; 0 with no shots.
	/// </summary>
	public float GetAVGTotalDistance() {

		if(flights.Count == 0) {
			return 0;
		}
		float sum = 0;
		foreach(TFlightData flight in flights) {
			sum += flight.carry + flight.roll;
		}
		return sum / flights.Count;
	}

	public float GetAVGTotalCarry() {

		if(flights.Count == 0) {
			return 0;
		}
		float sum = 0;
		foreach(TFlightData flight in flights) {
			sum += flight.carry;
		}
		return sum / flights.Count;
	}
}
