/*
 * Holds an immutable minutes:seconds entry value that changes only through Reduced, which maps
 * each Action to a new value using the typing, stepping and selection helpers. Between calls it
 * carries the selected part and Pending, which tracks whether a first digit has already been typed
 * into that part. Typing fills minutes and then moves on to seconds. Stepping either wraps minutes
 * modulo 60 or moves the total time to 15-second boundaries.
 */
namespace Taltenor.Core.CallKitCore
{
    using System;
    using System.Globalization;
    using System.Text.Json.Serialization;
    using Taltenor.Core.APIClient;


    public readonly record struct MmssField(int Minutes, int Seconds, MmssField.Part? Selected, int Pending)
    {
        public static readonly MmssField Initial = new MmssField(3, 0, null, 0);
        public const int SecondsStep = 15;

        private static readonly int MaxTotal = 3599; // 59:59
        private const int MaxPart = 59;

        /// <summary>
        /// For example, Initial (3:00) gives 180000.
        /// </summary>
        public double TotalMs => (this.Minutes * 60 + this.Seconds) * 1000;

        public bool CanStart => this.Minutes * 60 + this.Seconds > 0;

        /// <summary>
        /// Pads to two digits, so 5 becomes "05" and 12 stays "12".
        /// </summary>
        public static string Format(int part)
            => part < 10
                ? "0" + part.ToString(CultureInfo.InvariantCulture)
                : part.ToString(CultureInfo.InvariantCulture);

        [JsonConverter(typeof(WireEnumConverter<Part>))]
        public enum Part
        {
            [JsonStringEnumMemberName("minutes")]
            Minutes,
            [JsonStringEnumMemberName("seconds")]
            Seconds,
        }

        /// <summary>
        /// A Step or Nudge whose direction is not -1 or 1 falls to the default arm and leaves the
        /// value unchanged. Next and Previous only act when they would change the part. Every
        /// selection change resets Pending.
        /// </summary>
        public MmssField Reduced(Action action)
            => action switch
            {
                Action.Select m => this with {
                    Selected = m.Part,
                    Pending = 0
                },
                Action.Deselect => this with { Selected = null, Pending = 0 },
                Action.Next => Selected == Part.Seconds ? this : this with {
                    Selected = Part.Seconds,
                    Pending = 0
                },
                Action.Previous => Selected != Part.Seconds ? this : this with {
                    Selected = Part.Minutes,
                    Pending = 0
                },
                Action.Digit m => this.Typed(m.Value),
                Action.Step m when m.Direction is -1 or 1 => this.Stepped(m.Direction),
                Action.Nudge m when m.Direction is -1 or 1 => this.QuarterStepped(m.Direction),
                _ => this
            };

        /// <summary>
        /// The first digit replaces the part, which defaults to minutes, and sets Pending to 1. A
        /// second digit is appended and capped at 59, and the selection then moves to seconds. For
        /// example, typing 8 and then 9 into minutes gives 59.
        /// </summary>
        private MmssField Typed(int digit)
        {
            if (digit < 0 || digit > 9)
            {
                return this;
            }

            var part = Selected ?? Part.Minutes;
            if (Selected == null || this.Pending == 0)
            {
                return this.Set(part, digit) with { Selected = part, Pending = 1 };
            }

            var existing = part == Part.Minutes ? this.Minutes : this.Seconds;
            return this.Set(part, Math.Min(MaxPart, existing * 10 + digit)) with {
                Selected = Part.Seconds,
                Pending = 0
            };
        }

        /// <summary>
        /// With minutes selected, or nothing selected, only minutes change and they wrap: 0 - 1
        /// gives 59, and 59 + 1 gives 0.
        /// </summary>
        private MmssField Stepped(int direction)
            => (Selected ?? Part.Minutes) != Part.Minutes ? this.QuarterStepped(direction) : this with {
                Minutes = (this.Minutes + direction + 60) % 60,
                Pending = 0
            };

        private MmssField QuarterStepped(int direction)
        {
            var seconds = this.Minutes * 60 + this.Seconds;
            // Values off the 15-second grid snap to the next boundary in the step direction: 100 s
            // goes up to 105 or down to 90.
            var next = direction == 1
                ? (seconds / SecondsStep + 1) * SecondsStep
                : (seconds + SecondsStep - 1) / SecondsStep * SecondsStep - SecondsStep;
            // Stepping past the top wraps to 0:00. Stepping below zero, as 0:00 down does, wraps
            // to 3585 (59:45).
            if (next > MaxTotal)
            {
                next = 0;
            }

            if (next < 0)
            {
                next = MaxTotal - MaxTotal % SecondsStep;
            }

            return this with {
                Minutes = next / 60,
                Seconds = next % 60,
                Pending = 0
            };
        }

        private MmssField Set(Part part, int value)
            => part == Part.Minutes
                ? this with { Minutes = value }
                : this with { Seconds = value };

        /// <summary>
        /// The private constructor limits subclasses to these nested records.
        /// </summary>
        public abstract record Action
        {
            private Action()
            {
            }

            public sealed record Select(Part Part) : Action;

            public sealed record Deselect : Action;

            public sealed record Next : Action;

            public sealed record Previous : Action;

            public sealed record Digit(int Value) : Action;

            public sealed record Step(int Direction) : Action;

            public sealed record Nudge(int Direction) : Action;
        }
    }
}
