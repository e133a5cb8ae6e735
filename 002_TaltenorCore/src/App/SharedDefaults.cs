using Taltenor.Core.Preferences;

namespace Taltenor.Core.App;

public static class SharedDefaults
{
    private static readonly Lock StoreLock = new();

    private static TaltenorDefaults? _store;

    /// <summary>
    /// The process-wide store, opened on first use. A host that needs one for the first read can
    /// install it before that, and must not replace one that already holds values.
    /// </summary>
    public static TaltenorDefaults Store
    {
        get
        {
            lock (StoreLock)
            {
                // Created under the lock, so concurrent first reads share one instance.
                return _store ??= new TaltenorDefaults(TaltenorDefaults.DefaultPath(SuiteName()));
            }
        }
    }

    public static void Use(TaltenorDefaults store)
    {
        lock (StoreLock)
        {
            // Replaces unconditionally. Callers that already took the old store keep it.
            _store = store;
        }
    }

    static string SuiteName()
    {
        // A blank suite name falls back to the shared suite.
        return BuildConfig.DefaultsSuiteName.Length == 0
            ? "co.taltenor.shared"
            : BuildConfig.DefaultsSuiteName;
    }
}
