namespace VelteRix.Prototype.Services;

/// <summary>
/// One AI provider's remaining quota. Usage values are "% REMAINING" so higher = healthier:
/// session window, weekly window, and a plain credit balance (+ "out" flags).
/// </summary>
internal sealed record AiQuota(
    string Id, string Name, System.Drawing.Color Color,
    double? SessionLeft, DateTime? SessionResetsAt,
    double? WeekLeft, DateTime? WeekResetsAt,
    string? Balance, string? Status, bool Ok, DateTime UpdatedAt, string UsageUrl)
{
    /// <summary>Exhausted for now (0% with a live reset still ahead).</summary>
    public bool Out => SessionLeft is < 0.5 && SessionResetsAt is { } r && r > DateTime.Now;

    /// <summary>
    /// Running low means under 21% of the session left and not already out; a missing session value
    /// never counts as low, and an exhausted quota is reported only as Out.
    /// </summary>
    public bool Low => SessionLeft is < 21 && !Out;

    /// <summary>Lower = closer to empty; exhausted ranks below everything else.</summary>
    public double Urgency => Out ? -1 : SessionLeft ?? WeekLeft ?? 1000;
}
