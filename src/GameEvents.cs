using UnityEngine;

// Think of this class as a namespace
public static class GameEvents
{
    public static System.Action<Puck> OnSelectedPuckChanged;
    public static System.Action<Team> OnTeamChanged;
}
