/*
 * Exposes loading a scene by name and quitting the app as methods for UI events.
 */
using UnityEngine.SceneManagement;
using UnityEngine;

public class SceneManagerUIHelper : MonoBehaviour
{
    public void LoadScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }

    public void Quit()
    {
        Application.Quit();
    }
}
