using TMPro;
using UnityEngine;

[RequireComponent(typeof(TMP_Text))]
public class LoadingTextTMP : MonoBehaviour
{
    TMP_Text txt;
    public string baseText = "Loading";
    public char dotChar = '.';
    public int dotCount = 3;
    public float interval = 1f;
    float timer = 0;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        txt = GetComponent<TMP_Text>();
    }

    // Update is called once per frame
    void Update()
    {
        timer += Time.deltaTime;

        if(timer > interval * dotCount)
            timer = 0;

        var dotCountThisUpdate = (int) (timer / interval);
        txt.text = baseText + new string(dotChar, dotCountThisUpdate);

    }
}
