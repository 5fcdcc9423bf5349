/*
 * Converts a coin count to a whole.quarter number and back. The digit after the point counts
 * leftover quarters.
 */
using System.Globalization;
using UnityEngine;

public static class CoinHelper
{
    public static float Format(int coins)
    {
        // For example, 9 coins gives "2.1", which parses to 2.1.
        string q = (coins / 4).ToString() + "." + (coins % 4).ToString();
        return float.Parse(q, CultureInfo.InvariantCulture);
    }

    // Converts a value in the whole.quarter format back to coins
    public static int RcToCoins(float coins)
    {
        // With one decimal place, 2.1 becomes "2.1", giving 2 * 4 + 1 = 9 coins.
        string c = coins.ToString("F1", CultureInfo.InvariantCulture);
        int cc = int.Parse(c.Split('.')[0]);
        int dd = int.Parse(c.Split('.')[1]);

        return (cc * 4) + dd;
    }

    public static string FormatString(int coins)
    {
        // "N1" uses the current culture's separators.
        return Format(coins).ToString("N1");
    }
}
