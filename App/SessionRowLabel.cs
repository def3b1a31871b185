/*
 * Recolors the swatch texture with a given color on a fresh texture copy per call, keeping each
 * pixel's alpha.
 */
using UnityEngine;

public class SessionRowLabel : MonoBehaviour
{
    public UILabel label;
    [SerializeField]
    UITexture swatchObject;

    private Color32 swatchColor; 
    private Texture2D swatchCopy;
    public void SetUpSwatchColor(Color32 newColor)
    {
        swatchColor = newColor; 
        // Copies whatever texture is shown now, so after the first call the source is the previous
        // copy; that copy is destroyed only after the new one is assigned.
        Texture2D newTex = Instantiate(swatchObject.mainTexture) as Texture2D;
        Color32[] data = newTex.GetPixels32();
        for (var i = 0; i < data.Length; i ++)
        {
            data[i].r = swatchColor.r;
            data[i].g = swatchColor.g;
            data[i].b = swatchColor.b; 
        }
        newTex.SetPixels32(data);
        newTex.Apply();
        swatchObject.mainTexture = newTex;
        // The copy made by an earlier call is no longer shown.
        if (swatchCopy != null)
        {
            Destroy(swatchCopy);
        }
        swatchCopy = newTex;
    }
}
