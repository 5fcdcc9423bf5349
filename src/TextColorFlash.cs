using TMPro;
using UnityEngine;

/// <summary>
/// Continuously cycle between specified colors in a looping pattern according to the defined duration.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class TextColorFlash : MonoBehaviour
{
    public Color colorA = Color.white;
    public Color colorB = Color.red;
    public float duration = 1;

    private float angle;
    public float t;

    private TMP_Text txt;

    private void Start()
    {
        txt = GetComponent<TMP_Text>();
    }

    private void Update()
    {
        if (duration <= 0)
            return;

        float sin = Mathf.Sin(angle);
        t = sin * 0.5f + 0.5f;
        Color c = Color.Lerp(colorA, colorB, t);
        txt.color = c;
        angle += Time.deltaTime * duration;
    }
}
