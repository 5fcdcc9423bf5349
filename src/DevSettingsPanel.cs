/*
 * Builds a runtime tuning panel: one second after Start it creates a DevOptionItem per GameManager
 * setting. It seeds each from the current value and wires its change event to a handler. Each
 * handler writes the new number straight into GameManager.instance, then raises the static
 * OnChanged. Other code can subscribe to OnChanged to reapply settings.
 */
using System;
using System.Collections;
using UnityEngine;

public class DevSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Static, so subscribers need no panel reference; it carries no value, so listeners must read
    /// GameManager themselves.
    /// </summary>
    public static Action OnChanged;

    public static DevSettingsPanel instance;

    public Transform contentParent;
    public DevOptionItem devOptionItemPrefab;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        StartCoroutine(CoroutinePopulate());
    }

    /// <summary>
    /// Populate reads GameManager.instance only after this one-second wait, so the items show the
    /// values held at that moment.
    /// </summary>
    private IEnumerator CoroutinePopulate()
    {
        yield return new WaitForSeconds(1);
        Populate();
    }

    private void Populate()
    {
        // Each item is seeded before its handler is attached, so the seeding does not write back
        // to GameManager or raise OnChanged.
        var puckForceItem = Instantiate(devOptionItemPrefab, contentParent);
        puckForceItem.Setup("Puck Force", 40, 120, GameManager.instance.puckForce);
        puckForceItem.OnChanged += OnPuckForceChanged;

        var puckDragClampMaxItem = Instantiate(devOptionItemPrefab, contentParent);
        puckDragClampMaxItem.Setup("Puck Launch Max Length", 1, 10, GameManager.instance.puckDragClampMax);
        puckDragClampMaxItem.OnChanged += OnPuckDragClampMaxChanged;

        var puckDragClampMinItem = Instantiate(devOptionItemPrefab, contentParent);
        puckDragClampMinItem.Setup("Puck Launch Min Length", 0, 2, GameManager.instance.puckDragMinClamp);
        puckDragClampMinItem.OnChanged += OnPuckDragClampMinChanged;


        // The item labelled "Ball Drag" reads and writes GameManager.ballMoveTime.
        var ballMoveTimeItem = Instantiate(devOptionItemPrefab, contentParent);
        ballMoveTimeItem.Setup("Ball Drag", 0, 10, GameManager.instance.ballMoveTime);
        ballMoveTimeItem.OnChanged += OnBallMoveTimeChanged;

        var puckMassItem = Instantiate(devOptionItemPrefab, contentParent);
        puckMassItem.Setup("Puck Mass", 1, 50, GameManager.instance.puckMass);
        puckMassItem.OnChanged += OnPuckMassChanged;

        var puckDragItem = Instantiate(devOptionItemPrefab, contentParent);
        puckDragItem.Setup("Puck Drag", 0, 10, GameManager.instance.puckDrag);
        puckDragItem.OnChanged += OnPuckDragChanged;
    }

    private void OnPuckForceChanged(float value)
    {
        GameManager.instance.puckForce = value;
        OnChanged?.Invoke();
    }

    private void OnPuckDragClampMaxChanged(float value)
    {
        GameManager.instance.puckDragClampMax = value;
        OnChanged?.Invoke();
    }

    private void OnPuckDragClampMinChanged(float value)
    {
        GameManager.instance.puckDragMinClamp = value;
        OnChanged?.Invoke();
    }

    private void OnBallMoveTimeChanged(float value)
    {
        GameManager.instance.ballMoveTime = value;
        OnChanged?.Invoke();
    }

    private void OnPuckMassChanged(float value)
    {
        GameManager.instance.puckMass = value;
        OnChanged?.Invoke();
    }

    private void OnPuckDragChanged(float value)
    {
        GameManager.instance.puckDrag = value;
        OnChanged?.Invoke();
    }
}
