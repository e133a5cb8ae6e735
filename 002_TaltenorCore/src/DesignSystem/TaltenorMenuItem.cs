/*
 * Models a menu entry as a closed set of nested record cases: separators, headings, commands,
 * toggles, disabled entries with a reason, badged rows, sliders and submenus. Callers build
 * entries from the cases or the static factories. Readers use the flat computed properties on the
 * base instead of matching cases themselves. Each property switches on the runtime case and yields
 * null or a default when that case lacks the data.
 */
using Taltenor.Core.APIClient;

namespace Taltenor.Core.DesignSystem;

public abstract record TaltenorMenuItem
{
	/// <summary>
	/// The private constructor is reachable only from the nested records, so no type outside this
	/// record can add a case.
	/// </summary>
	private TaltenorMenuItem() { }

	public string? Title => this switch
	{
		Separator      => null,
		Heading it     => it.Text,
		Item it        => it.Text,
		Toggle it      => it.Text,
		Unavailable it => it.Text,
		Badged it      => it.Text,
		SliderRow it   => it.Control.Label,
		Submenu it     => it.Text,
		_              => null
	};

	public bool IsSeparator => this is Separator;
	public bool IsDestructive => this is Item { Danger: true };
	public bool? IsOn => this is Toggle it ? it.On : null;

	public TaltenorMenuImage? Image => this switch
	{
		Toggle it      => it.Picture,
		Item it        => it.Picture,
		Unavailable it => it.Picture,
		_              => null
	};

	public string? Reason => this is Unavailable it ? it.Why : null;

	/// <summary>
	/// Unavailable is always disabled; cases with no Enabled flag, such as Heading, SliderRow or
	/// Submenu, report true.
	/// </summary>
	public bool IsEnabled => this switch
	{
		Item it        => it.Enabled,
		Toggle it      => it.Enabled,
		Unavailable it => false,
		_              => true
	};

	public TaltenorIcon? Icon => this switch
	{
		Item it  => it.Symbol,
		Badged it => it.Symbol,
		_ => null
	};

	/// <summary>
	/// Only Item, Toggle and Badged carry a callback; every other case yields null.
	/// </summary>
	public Action? Action => this switch
	{
		Item it    => it.Run,
		Toggle it  => it.Run,
		Badged it  => it.Run,
		_          => null
	};

	public TaltenorMenuBadge? Badge => this is Badged it ? it.Pill : null;
	public TaltenorMenuSlider? Slider => this is SliderRow it ? it.Control : null;
	public ValueList<TaltenorMenuItem>? SubmenuItems => this is Submenu it ? it.Items : null;

	/// <summary>
	/// Init-only and declared on the base rather than on the cases, so any case can set it through
	/// an object initializer or a with expression.
	/// </summary>
	public string? Shortcut { get; init; }

	public string? AccessibilityLabel { get; init; }

	public sealed record Separator : TaltenorMenuItem;
	public sealed record Heading(string Text) : TaltenorMenuItem;

	public sealed record Item(
		string Text,
		TaltenorIcon? Symbol,
		bool Enabled,
		bool Danger,
		TaltenorMenuImage? Picture,
		Action Run
	) : TaltenorMenuItem;

	public sealed record Toggle(
		string Text,
		bool On,
		bool Enabled,
		TaltenorMenuImage? Picture,
		Action Run
	) : TaltenorMenuItem;

	public sealed record Unavailable(
		string Text,
		TaltenorMenuImage? Picture,
		string Why
	) : TaltenorMenuItem;

	public sealed record Badged(
		string Text,
		TaltenorIcon? Symbol,
		TaltenorMenuBadge Pill,
		Action Run
	) : TaltenorMenuItem;

	public sealed record SliderRow(TaltenorMenuSlider Control) : TaltenorMenuItem;

	public sealed record Submenu(string Text, ValueList<TaltenorMenuItem> Items) : TaltenorMenuItem;

	/// <summary>
	/// A null action becomes an empty delegate, so Run is never null; Danger is false and no
	/// picture is set.
	/// </summary>
	public static TaltenorMenuItem Command(
		string title, TaltenorIcon? icon = null, bool isEnabled = true,
		Action? action = null
	)
		=> new Item(title, icon, isEnabled, false, null, action ?? delegate { });

	public static TaltenorMenuItem Command(
		string title, TaltenorMenuImage image, Action action
	)
		=> new Item(title, null, true, false, image, action);

	/// <summary>
	/// Like the first Command overload but with Danger true, which makes IsDestructive report true;
	/// always enabled.
	/// </summary>
	public static TaltenorMenuItem Destructive(
		string title, TaltenorIcon? icon = null, Action? action = null
	)
		=> new Item(title, icon, true, true, null, action ?? delegate { });
}
