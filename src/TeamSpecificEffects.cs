/*
 * Flips the listed transforms vertically and turns the camera upside down for the blue team, and
 * restores both for any other team; the last instance to wake becomes the shared instance.
 */
using UnityEngine;

public class TeamSpecificEffects : MonoBehaviour
{
    public static TeamSpecificEffects instance;
    public Transform[] flipY;

    private void Awake()
    {
        instance = this;
    }

    public void SetTeamSpecificEffects(Team team)
    {
        foreach (Transform t in flipY)
        {
            // Starting from the absolute value means repeated calls set the flip instead of
            // toggling it.
            float yScaleAbs = Mathf.Abs(t.localScale.y);
            t.localScale = new(t.localScale.x, team == Team.Blue ? -yScaleAbs : yScaleAbs, t.localScale.z);
        }

        if (team == Team.Blue)
        {
            CameraEffects.instance.SetUpsideDown(true);
        }
        else
        {
            CameraEffects.instance.SetUpsideDown(false);
        }
    }
}
