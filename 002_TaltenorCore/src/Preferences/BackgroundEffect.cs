/*
 * A closed set of background effects. The private constructor limits subclasses to the nested
 * None, Blur and Image records, and NoneValue and BlurValue are shared instances for the two
 * parameterless cases.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core.Preferences;

[JsonConverter(typeof(BackgroundEffectConverter))]
public abstract record BackgroundEffect
{
    public static readonly BackgroundEffect NoneValue = new None();
    public static readonly BackgroundEffect BlurValue = new Blur();

    private BackgroundEffect()
    {
    }

    public sealed record None : BackgroundEffect;

    public sealed record Blur : BackgroundEffect;

    public sealed record Image(string Source) : BackgroundEffect;
}
