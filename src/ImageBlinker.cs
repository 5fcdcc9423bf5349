using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class ImageBlinker : MonoBehaviour
{
    public float duration = 0.5f;
    public Ease ease = Ease.InOutSine;
    public float from, to = 1f;
    public int loops = -1;
    public LoopType loopType = LoopType.Yoyo;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        var image = GetComponent<Image>();
        var color = image.color;
        color.a = from;
        image.color = color;

        image.DOFade(to, duration)
            .SetEase(ease)
            .SetLoops(loops, loopType);
    }
}
