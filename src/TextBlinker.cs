using DG.Tweening;
using TMPro;
using UnityEngine;

/// <summary>
/// Make a text component blink, using DOTween to manage the alpha of it. The options for duration, ease (animation curve), to (alpha to animate
/// to), loops (amount of loops, -1 for indefinite) and loop type are configurable in inspector.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class TextBlinker : MonoBehaviour
{
    public float from;
    public float duration = 0.5f;
    public Ease ease = Ease.InOutSine;
    public float to = 1f;
    public int loops = -1;
    public LoopType loopType = LoopType.Yoyo;

    private void Start()
    {
        TMP_Text text = GetComponent<TMP_Text>();

        // NOTE: has to reset alpha to the start value manually.
        Color color = text.color;
        color.a = from;
        text.color = color;

        text.DOFade(to, duration).SetEase(ease).SetLoops(loops, loopType);
    }
}
