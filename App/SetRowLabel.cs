/*
 * Writes the given text into the row's label unchanged.
 */
using UnityEngine;

public class SetRowLabel : MonoBehaviour {
    public UILabel rowLabel;

    public void SetLabel(string txt)
    {
        rowLabel.text = txt; 
    }
}
