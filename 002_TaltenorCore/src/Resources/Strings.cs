namespace Taltenor.Core.Resources;

/// <summary>
/// The strings the user reads.
/// </summary>
public static partial class Strings
{
    /// <summary>
    /// One entry of the catalogue: its text and, where it inflects, its plural forms.
    /// </summary>
    public sealed record Entry(string Value, PluralForms? Plural);

    /// <summary>
    /// One word for each way a language's plural can inflect, where the
    /// language keeps any at all.
    /// </summary>
    public sealed record PluralForms(
        string? Zero,
        string? One,
        string? Two,
        string? Few,
        string? Many,
        string? Other)
    {
        /// <summary>The word the language uses for <paramref name="category"/>, if any.</summary>
        public string? Form(string category) => category switch
        {
            "zero" => Zero,
            "one" => One,
            "two" => Two,
            "few" => Few,
            "many" => Many,
            "other" => Other,
            _ => null
        };
    }
}
