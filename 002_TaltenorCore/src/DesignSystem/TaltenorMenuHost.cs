namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Holds the width floor shared by every hosted menu.
/// </summary>
public static class TaltenorMenuHost
{
    /// <summary>The narrowest a hosted menu may be.</summary>
    public const double MinimumWidth = 220d;
}
