using System.Globalization;

namespace NoodlePet
{
    /// <summary>
    /// Picks the language of every user-facing string: Traditional Chinese when the user's UI
    /// language is Chinese, English otherwise. Static initializers use it, so it needs no set-up.
    /// </summary>
    public static class L
    {
        public static readonly bool Zh = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";

        public static string T(string zh, string en)
        {
            return Zh ? zh : en;
        }
    }
}
