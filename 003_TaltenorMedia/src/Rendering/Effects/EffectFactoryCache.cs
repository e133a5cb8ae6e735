/*
 * Caches composition effect factories per compositor, keyed by a caller-chosen string, so each
 * compositor builds a given effect factory only once.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// Composition effect factories, cached per <see cref="Compositor"/> and effect key.
/// </summary>
public static class EffectFactoryCache
{
    private static readonly ConditionalWeakTable<Compositor, Dictionary<string, CompositionEffectFactory>> Factories = new();

    public static CompositionEffectFactory Get(Compositor compositor, string key, Func<CompositionEffectFactory> make)
    {
        var map = Factories.GetOrCreateValue(compositor);
        // make runs inside the per-compositor lock, so concurrent requests for one key build a
        // single factory. If make throws, nothing is stored.
        lock (map)
        {
            if (map.TryGetValue(key, out var existing)) return existing;
            var f = make();
            map[key] = f;
            return f;
        }
    }
}
