/*
 * Grows the object to scaleFactor while the pointer hovers over it and tweens it back to normal
 * size on exit. Both reactions come from EventTrigger entries registered at Start.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using DG.Tweening;
using UnityEngine.Events;

// By Default assumes the Transform is at the center of the UI Element
[RequireComponent(typeof(EventTrigger))]
public class ScaleOnHover : MonoBehaviour
{
    public float scaleFactor = 1.1f;
    public float duration = 0.1f;
    public Ease ease = Ease.OutBack;

    void Start()
    {
        // Entries are added in code, so no inspector wiring is needed, and each callback casts its
        // data to PointerEventData.
        var trigger = GetComponent<EventTrigger>();
        var entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerEnter;
        entry.callback.AddListener((UnityEngine.EventSystems.BaseEventData data) => OnPointerEnter((PointerEventData)data));
        trigger.triggers.Add(entry);

        entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerExit;
        entry.callback.AddListener((UnityEngine.EventSystems.BaseEventData data) => OnPointerExit((PointerEventData)data));
        trigger.triggers.Add(entry);
        
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The target is uniform: 1.1 makes the object 10% larger on every axis over duration
        // seconds.
        transform.DOScale(scaleFactor, duration)
            .SetEase(ease);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Any running scale tween is killed first so an unfinished hover tween cannot override the
        // return to 1.
        transform.DOKill();
        transform.DOScale(1f, duration)
            .SetEase(ease);
    }
}
