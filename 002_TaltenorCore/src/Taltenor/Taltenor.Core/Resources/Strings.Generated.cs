namespace Taltenor.Core.Resources;

public static partial class Strings
{
	/// <summary>The development language every locale falls back to.</summary>
	public const string SourceLanguage = "en";

	/// <summary>
	/// Entry for a key in the requested language, or null when either
	/// the language is unknown or the key is unknown.
	/// </summary>
	public static Entry? Lookup(string? language, string key)
	{
		var table = TableFor(language);
		return table is not null && Index.Value.TryGetValue(key, out var i)
			? table[i]
			: null;
	}

	/// <summary>Whether a catalog exists for this language.</summary>
	public static bool HasLanguage(string? language) => TableFor(language) is not null;

	private static Entry[]? TableFor(string? language) => language switch
	{
		SourceLanguage => EnTable.Value,
		"de" => DeTable.Value,
		"ru" => RuTable.Value,
		"es" => EsTable.Value,
		"it" => ItTable.Value,
		"fr" => FrTable.Value,
		_ => null,
	};

	private static Entry S(string value) => new(value, null);

	private static Entry P(
		string? zero = null, string? one = null, string? two = null,
		string? few = null, string? many = null, string? other = null)
		=> new(null, new PluralForms(zero, one, two, few, many, other));
}
