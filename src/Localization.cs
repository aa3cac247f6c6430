using System;
using System.Globalization;

// UI language: Portuguese when the machine is in Portuguese, English otherwise.
static class Localization
{
    static bool Detect()
    {
        // PICAPAU_LANG can force it ("pt" / "en").
        string forced = Environment.GetEnvironmentVariable("PICAPAU_LANG");
        // Any value starting with "p" selects Portuguese; any other non-empty value selects
        // English.
        if (!string.IsNullOrEmpty(forced)) return forced.StartsWith("p", StringComparison.OrdinalIgnoreCase);
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
    }

    /// <summary>
    /// Evaluated once, at type initialization.
    /// </summary>
    public static bool IsPortuguese = Detect();
    public static string Translate(string en, string pt) { return IsPortuguese ? pt : en; }
}
