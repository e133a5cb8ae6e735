/*
 * Describes a percentage slider with a label, current value, range and step, a formatter for the
 * shown value, and a change callback.
 */
using System;

namespace Taltenor.Core.DesignSystem
{
    public sealed record TaltenorMenuSlider
    {
        public required string Label { get; init; }
        public required string AccessibilityLabel { get; init; }
        public required int Percent { get; init; }
        public int MinimumPercent { get; init; }
        /// <summary>
        /// Unless set, the range runs from 0 to 200 in 5-point steps.
        /// </summary>
        public int MaximumPercent { get; init; } = 200;
        public int StepPercent { get; init; } = 5;
        public required Func<int, string> ValueText { get; init; }
        public required Action<int> OnChange { get; init; }
    }
}
