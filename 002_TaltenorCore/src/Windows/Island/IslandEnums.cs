namespace Taltenor.Core.Windows.Island;

/// <summary>How the island moves between two of its states (<see cref="IslandMotions.Classify"/>).</summary>
public enum IslandMotion { Rest, Open, Swap, Arrive, Leave, Fold }

/// <summary>The easing curve of an island motion.</summary>
public enum IslandCurve { SpringOut, Settle, Pop, Swap }
