/// <summary>RC purchase pack ids.</summary>
public static class RcPack
{
    public const string Usd5 = "usd_5";
    public const string Usd20 = "usd_20";
    public const string Usd50 = "usd_50";

    /// <summary>
    /// An exact, case-sensitive match against the three ids, so null and "USD_5" are both invalid.
    /// </summary>
    public static bool IsValid(string packId) =>
        packId == Usd5 || packId == Usd20 || packId == Usd50;
}
