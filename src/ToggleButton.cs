using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Simple toggle button functionality. Each click flips the state, swaps the sprites of the targets and raises an event with the new state.
/// </summary>
[RequireComponent(typeof(Button))]
public class ToggleButton : MonoBehaviour
{
    [SerializeField]
    public ToggleSpriteData[] toggleSpriteData;
    public bool isOn;
    public UnityEvent<bool> onToggleValueChanged = new();

    private Button btn;

    private void Start()
    {
        btn = GetComponent<Button>();
        btn.onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        SetIsOn(!isOn);
    }

    public void SetIsOn(bool isOn)
    {
        this.isOn = isOn;
        foreach (var i in toggleSpriteData)
        {
            i.target.sprite = isOn ? i.onSprite : i.offSprite;
        }
        onToggleValueChanged.Invoke(isOn);
    }
}

[Serializable]
public class ToggleSpriteData
{
    public Image target;
    public Sprite onSprite;
    public Sprite offSprite;
}
