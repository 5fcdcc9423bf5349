/*
 * Detects goals on the server: a Player-tagged collider entering reports this goal's team to
 * GameManager if it currently accepts goals, and a Puck entering schedules its reset, which
 * leaving cancels.
 */
using Mirror;
using UnityEngine;

public class Goal : NetworkBehaviour
{
    public Team team;

    void OnTriggerEnter2D(Collider2D collision)
    {
        // Only the server acts on trigger events, so clients never report goals or schedule puck
        // resets.
        if (!isServer) return;

        if (collision.gameObject.CompareTag("Player"))
        {
            if (GameManager.instance == null || !GameManager.instance.CanProcessGoal) return;

            Debug.Log($"GOAL! {team}", gameObject);
            Debug.Log(collision.gameObject.GetComponent<Ball>().name);

            // Notify central game manager. Expects a `Team` parameter.
            GameManager.instance.OnGoal(team);
        }
        else if (collision.gameObject.CompareTag("Puck"))
        {
            Debug.Log($"Puck goal", gameObject);
            Puck p = collision.gameObject.GetComponent<Puck>();
            Debug.Log(p.name);
            // Passes the puck's current position and a 0.5f value; if the puck leaves the trigger,
            // OnTriggerExit2D cancels this schedule.
            p.ScheduleReset(collision.transform.position, 0.5f);
        }
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        if (!isServer) return;

        if (collision.gameObject.CompareTag("Puck"))
        {
            Debug.Log($"Puck exit goal", gameObject);
            Puck p = collision.gameObject.GetComponent<Puck>();
            Debug.Log(p.name);
            p.UnscheduleReset();
        }
    }
}
