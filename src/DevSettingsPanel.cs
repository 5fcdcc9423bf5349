using System;
using System.Collections;
using UnityEngine;

public class DevSettingsPanel : MonoBehaviour
{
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

    private IEnumerator CoroutinePopulate()
    {
        yield return new WaitForSeconds(1);
        Populate();
    }

    private void Populate()
    {
        var oi = Instantiate(devOptionItemPrefab, contentParent);
        oi.Setup("Puck Force", 40, 120, GameManager.instance.puckForce);
        oi.OnChanged += OnPuckForceChanged;

        var oi2 = Instantiate(devOptionItemPrefab, contentParent);
        oi2.Setup("Puck Launch Max Length", 1, 10, GameManager.instance.puckDragClampMax);
        oi2.OnChanged += OnPuckDragClampMaxChanged;

        var oi3 = Instantiate(devOptionItemPrefab, contentParent);
        oi3.Setup("Puck Launch Min Length", 0, 2, GameManager.instance.puckDragMinClamp);
        oi3.OnChanged += OnPuckDragClampMinChanged;


        var oi4 = Instantiate(devOptionItemPrefab, contentParent);
        oi4.Setup("Ball Drag", 0, 10, GameManager.instance.ballMoveTime);
        oi4.OnChanged += OnBallMoveTimeChanged;

        var oi5 = Instantiate(devOptionItemPrefab, contentParent);
        oi5.Setup("Puck Mass", 1, 50, GameManager.instance.puckMass);
        oi5.OnChanged += OnPuckMassChanged;

        var oi6 = Instantiate(devOptionItemPrefab, contentParent);
        oi6.Setup("Puck Drag", 0, 10, GameManager.instance.puckDrag);
        oi6.OnChanged += OnPuckDragChanged;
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
