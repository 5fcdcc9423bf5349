/*
 * At Start, sets every listed component's GameObject and every listed GameObject to the opposite
 * of activeOnEditor.
 */
using UnityEngine;

public class SetActiveOnEditor : MonoBehaviour
{
    public bool activeOnEditor = true;
    public Component[]  components;
    public GameObject[] gameObjects;

    private void Start()
    {
        foreach(var c in components)
            c.gameObject.SetActive(!activeOnEditor);

        foreach(GameObject g in gameObjects)
            g.SetActive(!activeOnEditor);
    }
}
