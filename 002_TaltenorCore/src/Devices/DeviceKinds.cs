using Taltenor.Core.APIClient;

namespace Taltenor.Core.Devices;

public static class DeviceKinds
{
    /// <summary>
    /// Enum.GetValues orders the cases by underlying value and is computed once, on first use.
    /// </summary>
    public static readonly IReadOnlyList<DeviceKind> AllCases = Enum.GetValues<DeviceKind>();

    // Joins the deviceNotice copy in the catalog; one id per wire case so the label and the remedy
    // always name the thing that failed.
    public static string NameKey(this DeviceKind kind) => $"room.deviceNotice.{kind.RawValue()}";
}
