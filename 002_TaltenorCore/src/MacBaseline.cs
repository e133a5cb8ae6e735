namespace Taltenor.Core;

/// <summary>macOS visual-regression baseline vintage. Must match the build
/// fingerprint stamped on the committed PNG baselines.</summary>
public static class MacBaseline
{
    /// <summary>Vintage commit for `scripts/macos-visual-check.sh --record`.</summary>
    public const string Commit = "0eeb63ca";
}
