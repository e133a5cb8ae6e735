namespace Taltenor.Core.SmartRoomAudio;

using System;

public static class CoLocationVerdicts
{
    /// <summary>The verdict's wire name: the case names in camelCase.</summary>
    public static string SwiftName(this CoLocationVerdict verdict) => verdict switch
    {
        CoLocationVerdict.Confirmed => "confirmed",
        CoLocationVerdict.RuledOut => "ruledOut",
        CoLocationVerdict.Pending => "pending",
        _ => throw new ArgumentOutOfRangeException(nameof(verdict)),
    };
}
