/*
 * Immutable poll record whose State is either the shared Open instance or Closed with its closing
 * time.
 */
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore
{
    public sealed record PollEvent(
        string Id,
        EventAuthor By,
        double At,
        string Question,
        ValueList<string> Answers,
        ValueList<int> Counts,
        int VoterCount,
        PollEvent.PollState State)
    {
        public abstract record PollState
        {
            /// <summary>
            /// Private constructor confines PollState subclasses to the nested Open and Closed
            /// records.
            /// </summary>
            private PollState() { }

            public sealed record Open : PollState
            {
                public static readonly Open Value = new Open();
            }

            public sealed record Closed(double ClosedAt) : PollState;
        }
    }

}
