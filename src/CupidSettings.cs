/*
 * Serializable data describing a game table: player limits, waiting time, port range, available
 * games, fees, a prize and table text.
 */
using System;

[Serializable]
public class CupidSettings
{
    public int minimum_players;
    public int maximum_players;
    public int waiting_time;
    public int port_range_min;
    public int port_range_max;

    public CupidGameEntry[] games;
    public int entry_fee;
    public int bet_fee;
    public int rc_prize;

    public CupidTableSettings table_settings;
}

[Serializable]
public class CupidGameEntry
{
    public string name;
    public string exe;
}

[Serializable]
public class CupidTableSettings
{
    /// <summary>
    /// Held as text, separate from the integer fees of the outer settings.
    /// </summary>
    public string entry_fee;
    public string bet_fee;
    public string version;
    public string error_msg;
    public string warning_msg;
}
