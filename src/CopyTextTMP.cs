/*
 * Mirrors origin's text into this object's TMP_Text every frame, using the component fetched once
 * in Awake.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class CopyTextTMP : MonoBehaviour
{
    public TMP_Text origin;
    TMP_Text _text;

    void Awake()
    {
        _text = GetComponent<TMP_Text>();
    }

    // Update is called once per frame
    void Update()
    {
        _text.text = origin.text;
    }
}
