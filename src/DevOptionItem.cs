/*
 * Binds one tunable number to a slider and three text fields for minimum, maximum and value. Edits
 * to the fields move the slider. Every slider change rewrites the value field and raises
 * OnChanged.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DevOptionItem : MonoBehaviour
{
    public TMP_Text txtTitle;
    public TMP_InputField inputMin;
    public TMP_InputField inputMax;
    public TMP_InputField inputValue;
    public Slider slider;

    public UnityAction<float> OnChanged;

    private void Awake()
    {
        inputMin.onEndEdit.AddListener(OnEndEditMin);
        inputMax.onEndEdit.AddListener(OnEndEditMax);
        inputValue.onEndEdit.AddListener(OnEndEditValue);
        slider.onValueChanged.AddListener(OnValueChanged);
    }

    /// <summary>
    /// Setting slider.value here can already fire OnValueChanged, so a handler attached to
    /// OnChanged beforehand sees the initial value.
    /// </summary>
    public void Setup(string title, float min, float max, float value)
    {
        txtTitle.text = title;
        inputMin.text = min.ToString();
        inputMax.text = max.ToString();
        inputValue.text = value.ToString();
        slider.minValue = min;
        slider.maxValue = max;
        slider.value = value;
    }

    /// <summary>
    /// Text that does not parse is ignored and the slider keeps its old limit. A new limit can
    /// re-clamp the slider's value, which fires OnValueChanged.
    /// </summary>
    private void OnEndEditMin(string value)
    {
        if (float.TryParse(value, out var number))
            slider.minValue = number;
    }

    private void OnEndEditMax(string value)
    {
        if (float.TryParse(value, out var number))
            slider.maxValue = number;
    }

    private void OnEndEditValue(string value)
    {
        if (float.TryParse(value, out var number))
            slider.value = number;
    }

    private void OnValueChanged(float value)
    {
        inputValue.text = value.ToString();
        OnChanged?.Invoke(value);
    }
}
