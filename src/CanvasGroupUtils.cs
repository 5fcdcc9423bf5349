/*
 * Each frame, and on every inspector change, forces every listed Graphic to overrideColor while
 * useOverrideColor is on; when it is off, colors are left as they are, not restored.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasGroupUtils : MonoBehaviour
{
    public Graphic[] graphics;
    public bool useOverrideColor = false;
    public Color overrideColor = Color.white;

    private void OnValidate()
    {
        RefreshColor();
    }   

    private void Update()
    {
        RefreshColor();
    }

    private void RefreshColor()
    {
        if(useOverrideColor)
        {
            foreach(var g in graphics)
            {
                g.color = overrideColor;
            }
        }
    }
}
