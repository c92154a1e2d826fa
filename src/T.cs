/*
 * Chooses Dutch or English for text and formatting. BrinemexOptions.Language "nl" or "en" forces
 * the choice; any other value leaves it to the UI culture.
 */
namespace IxdeTor;

public static class T
{
    public static bool Dutch
    {
        get
        {
            if (BrinemexOptions.Language == "nl") return true;
            if (BrinemexOptions.Language == "en") return false;
            // For example, Windows with a Dutch UI language gives Dutch.
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";
        }
    }

    public static string S(string nl, string en) => Dutch ? nl : en;

    /// <summary>Cultuur voor het formatteren van datums en getallen.</summary>
    public static System.Globalization.CultureInfo Culture
        => System.Globalization.CultureInfo.GetCultureInfo(Dutch ? "nl-NL" : "en-GB");
}
