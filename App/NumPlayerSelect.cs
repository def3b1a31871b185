using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Maps five toggles to a player count of 2 to 6.
/// </summary>
public class NumPlayerSelect : MonoBehaviour {

	public UIToggle players02;
	public UIToggle players03;
	public UIToggle players04;
	public UIToggle players05;
	public UIToggle players06;
	
	private List<UIToggle> toggles;
	
	private int _playersSelected;
	public int playersSelected {
		get {
			// Recomputed on every read; if no toggle is on, the last stored count, or 0 initially,
			// is returned.
			QueryPlayersSelected();
			return _playersSelected;
		}
	}
	
			
	// Use this for initialization
	void Start () {
	
		toggles = new List<UIToggle>();
		toggles.Add(players02);
		toggles.Add(players03);
		toggles.Add(players04);
		toggles.Add(players05);
		toggles.Add(players06);
		
		foreach(UIToggle toggle in toggles) {
			
			toggle.startsActive = false;
		}
	}
	
	// queries each toggle to see which is active
	// and saves the value of it
	private void QueryPlayersSelected() {
		
		for(int i = 0; i < toggles.Count; i++) {
			
			if(toggles[i].value) {
				
				// Index 0 is two players, so a toggle at index i gives i+2; when several are on,
				// the last one wins.
				_playersSelected = i+2;
			}
		}
	}
}
