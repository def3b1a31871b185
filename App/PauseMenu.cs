/*
 * Returns to the main menu through the game manager when one exists, otherwise loads "Main"
 * directly; when disabled, it shows the offline graph again.
 */
using UnityEngine;

public class PauseMenu : MonoBehaviour {

    public GameObject HUDOfflineGraph;


    public void LoadMainMenu()
    {
		if(CGameManager.instance != null)
		{
			CGameManager.instance.RequestShutdown(false);
		}
		else
		{
			Application.LoadLevel("Main");
		}
    }

    void OnDisable() {
        if (HUDOfflineGraph != null) {
            HUDOfflineGraph.SetActive(true);
            NumericDisplays.instance.SetOfflineLabel();
        }
    }
}
