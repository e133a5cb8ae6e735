using System;
using System.Collections.Generic;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

public static class CameraFilters
{
    /// <summary>
    /// Every <see cref="CameraFilter"/>, in declaration order.
    /// </summary>
    public static IReadOnlyList<CameraFilter> AllCases { get; } = Enum.GetValues<CameraFilter>();

    /// <summary>
    /// The filter after this one, cycling to the first after the last;
    /// anything unrecognised counts as the last, so the next is the first.
    /// </summary>
    public static CameraFilter Next(this CameraFilter filter)
    {
        var cases = AllCases;
        var position = -1;
        for (var index = 0; index < cases.Count; index++)
        {
            if (cases[index] == filter)
            {
                position = index;
                break;
            }
        }

        // A filter missing from AllCases is treated as the last one, so the modulo below wraps it
        // round to the first.
        if (position < 0)
        {
            position = cases.Count - 1;
        }

        // With four cases, position 3 gives (3 + 1) % 4 = 0, so the last filter cycles back to the
        // first.
        return cases[(position + 1) % cases.Count];
    }

    /// <summary>
    /// A swatch of the filter's palette colours, or none when the filter has
    /// no colours.
    /// </summary>
    public static TaltenorMenuImage PaletteImage(this CameraFilter filter)
    {
        var palette = PreferenceEnums.Palette(filter);
        // Both a null and an empty palette give no image, rather than an empty swatch.
        if (palette is null || palette.Count == 0)
        {
            return null;
        }

        return new TaltenorMenuImage.Swatch(palette.ToValueList());
    }
}
