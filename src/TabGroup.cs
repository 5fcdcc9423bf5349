/*
 * Keeps one tab selected. The chosen button shows its normal color and the others their disabled
 * color, and only the matching content object is active.
 */
using UnityEngine;
using UnityEngine.UI;

public class TabGroup : MonoBehaviour
{
    public Button[] buttons;
    public GameObject[] contents;
    public int selectedIndex;

    private void OnValidate()
    {
        // Fills buttons from the children when the array is empty.
        if(buttons == null || buttons.Length == 0)
            buttons = GetComponentsInChildren<Button>();
    }

    void Awake()
    {
        SetSelectedIndex(selectedIndex);

        for (int i = 0; i < buttons.Length; i++)
        {
            // A per-iteration copy is needed because capturing i directly would give every
            // listener the final loop value.
            int index = i;
            buttons[i].onClick.AddListener( () => SetSelectedIndex(index) );
        }
    }

    public void SetSelectedIndex(int index)
    {
        // Out-of-range indices are ignored, leaving the current tab unchanged.
        if(index < 0 || index >= buttons.Length)
            return;

        selectedIndex = index;
        
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].targetGraphic.color = (i == index) ? buttons[i].colors.normalColor : buttons[i].colors.disabledColor;
            
            // Contents is indexed in step with buttons, and a missing or null entry is logged
            // instead of stopping the loop.
            try
            {
                contents[i].SetActive(i == index);
            }
            catch
            {
                Debug.LogError("Content not found for index: " + i);
            }
        }
    }
}
