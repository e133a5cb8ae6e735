using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using static Taltenor.Core.Resources.Strings;

namespace Taltenor.Core.Preferences;


/// <summary>The account's language preference, with text serving in it.</summary>
public sealed class Localization : ObservableObject
{
    /// <summary>The pick as the account record stores it, or null to follow the system language.</summary>
    private AppLanguage? _locale;

    private readonly Func<CultureInfo> _systemUICulture;

    private readonly Func<CultureInfo> _systemCulture;

    private readonly Func<String, String, Strings.Entry> _lookup;

    public Localization(AppLanguage? locale = default(AppLanguage?))
            : this(locale, () => CultureInfo.CurrentUICulture, () => CultureInfo.CurrentCulture)
    {
    }


    /// <summary>Passes in where the system language and calendar come from, so a test supplies them.</summary>
    public Localization(AppLanguage? locale, Func<CultureInfo> systemUICulture, Func<CultureInfo> systemCulture)
            : this(locale, systemUICulture, systemCulture, Strings.Lookup)
    {
    }


    internal Localization(AppLanguage? locale, Func<CultureInfo> systemUICulture, Func<CultureInfo> systemCulture, Func<String, String, Strings.Entry> lookup)
    {
        _systemUICulture = systemUICulture;
        _systemCulture = systemCulture;
        _lookup = lookup;
        // Passes through Use so construction and later switches set the pick the same way.
        Use(locale);
    }


    public AppLanguage? Locale
    {
        get
        {
            return _locale;
        }


    }


    /// <summary>Switches the language the text is served in at once.</summary>
    public void Use(AppLanguage? locale)
    {
        // An unchanged pick raises nothing. A null pick at construction is unchanged from the
        // initial null.
        if (!SetProperty(ref _locale, locale, "Locale"))
        {
            return;
        }


        // "Item[]" refreshes every binding to the indexer, so all text redraws in the new
        // language.
        OnPropertyChanged("Item[]");
        OnPropertyChanged("Language");
        OnPropertyChanged("FormattingCulture");
    }


    /// <summary>Serves the text under the key in the current language.</summary>
    public String this[String key]
    {
        get
        {
            Strings.Entry entry = Find(key);
            if (entry == null)
            {
                return key;
            }


            // An entry with only plural forms shows Other, then One.
            return entry.Value ?? entry.Plural?.Other ?? entry.Plural?.One ?? key;
        }


    }


    public String Format(String key, params String[] arguments)
    {
        return Render(key, null, arguments.ToArray());
    }



    public String FormatCount(String key, Int32 count, params String[] namesBefore)
    {
        // The count follows the names in the argument list.
        return Render(key, count, namesBefore.Append((Object)(Int64)count).ToArray());
    }



    public String FormatLeadingCount(String key, Int32 count, params String[] namesAfter)
    {
        // The count opens the argument list, ahead of the names.
        return Render(key, count, namesAfter.Prepend((Object)(Int64)count).ToArray());
    }



    /// <summary>Picks the plural the count chooses, then fills the argument slots.</summary>
    private String Render(String key, Int64? count, Object[] arguments)
    {
        Strings.Entry entry = Find(key);
        String template;
        if (entry == null)
        {
            template = key;
        }
        else
        {
            Strings.PluralForms plural = entry.Plural;
            if (plural != null)
            {
                String text;
                if (count.HasValue)
                {
                    // The plural rule follows the resolved language, not the system's.
                    text = PluralRules.Choose(plural, CultureInfo.GetCultureInfo(Language.RawValue()).TwoLetterISOLanguageName, count.GetValueOrDefault());
                }
                else
                {
                    // Without a count, the Other form is used, then One.
                    text = plural.Other ?? plural.One;
                }


                template = text ?? key;
            }
            else
            {
                template = entry.Value ?? key;
            }
        }


        return AppleFormat.Format(template, arguments);
    }


    private Strings.Entry Find(String key)
    {
        // Tries the resolved language first, then English. If both miss, the null makes callers
        // show the key itself.
        return _lookup.Invoke(Language.RawValue(), key) ?? _lookup.Invoke("en", key);
    }



    /// <summary>The culture the dates and numbers are written in: the picked language's, or the system's when none is picked.</summary>
    public CultureInfo FormattingCulture
    {
        get
        {
            AppLanguage tag;
            AppLanguage? language = _locale;
            if (language.HasValue)
            {
                tag = language.GetValueOrDefault();
            }
            else
            {
                // With no pick, dates and numbers follow the system culture, not the UI culture. A
                // system whose language is not bundled shows English text but keeps its own
                // formats.
                return _systemCulture.Invoke();
            }


            return CultureInfo.GetCultureInfo(tag.RawValue());
        }
    }


    /// <summary>The language a pick resolves to, the way the account record writes it.</summary>
    public AppLanguage Language
    {
        get
        {
            AppLanguage tag;
            // A system language that names none of the bundled languages falls back to the default one.
            AppLanguage? language = _locale;
            if (language.HasValue)
            {
                tag = language.GetValueOrDefault();
                return tag;
            }


            // When FromRawValue gives null, GetValueOrDefault yields En, the enum's zero value.
            language = Taltenor.Core.Preferences.AppLanguageExtensions.FromRawValue(_systemUICulture.Invoke().TwoLetterISOLanguageName);
            return language.GetValueOrDefault();
        }
    }


    /// <summary>The languages the picker offers, in the order it lists them.</summary>
    public static IReadOnlyList<AppLanguage> Available { get; } = Enum.GetValues<AppLanguage>();
}
