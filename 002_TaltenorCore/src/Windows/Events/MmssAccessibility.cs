/*
 * Maps accessibility increment, decrement and set-value requests for a minutes/seconds field onto
 * the field's own Select and Step reductions. Each part is treated as 0 to 59.
 */
using System;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Windows.Events;

public static class MmssAccessibility
{
    public const int Minimum = 0;
    public const int Maximum = 59;

    public static int Value(MmssField field, MmssField.Part part) => part == MmssField.Part.Minutes ? field.Minutes : field.Seconds;
    public static int SmallChange(MmssField.Part part) => part == MmssField.Part.Minutes ? 1 : 15;

    public static MmssField Adjusted(MmssField field, MmssField.Part part, int direction)
    {
        // Only single steps of −1 or +1 are applied; any other direction leaves the field
        // unchanged.
        if (direction is not (-1 or 1)) return field;
        // Selects the part first so that the step applies to it.
        if (field.Selected.GetValueOrDefault() != part) field = field.Reduced(new MmssField.Action.Select(part));
        return field.Reduced(new MmssField.Action.Step(direction));
    }

    public static MmssField SetValue(MmssField field, MmssField.Part part, double value)
    {
        if (double.IsNaN(value)) return field;
        var delta = Math.Clamp(value, Minimum, Maximum) - Value(field, part);
        if (Math.Abs(delta) < 0.5) return field;
        // Example: seconds 0 set to 40 gives a delta of 40, and 40/15 rounds to 3 steps. A delta
        // of at least 0.5 always yields at least one step.
        var steps = (int)Math.Max(1, Math.Round(Math.Abs(delta) / SmallChange(part)));
        // This caps the loop at 60 steps.
        steps = Math.Min(steps, Maximum + 1);
        var direction = delta > 0 ? 1 : -1;
        for (var step = 0; step < steps; step++) field = Adjusted(field, part, direction);
        return field;
    }
}
