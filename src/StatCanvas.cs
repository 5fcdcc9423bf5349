/*
 * Keeps the first instance, destroying later copies, and shows the application version as "v "
 * plus the version string.
 */
using UnityEngine;
using TMPro;

public class StatCanvas : MonoBehaviour
{
    public static StatCanvas instance;

    public TMP_Text txtVersion;

    private void Awake()
    {
        if(instance != null)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
    }

    void Start()
    {
        txtVersion.text = "v " + Application.version;
    }
}
