using System.Globalization;
using System.Text;

namespace TellaRex;

internal static class Fold
{
    // Folding: diacritics stripped, case folded, Arabic letter variants unified, and
    // '-' / '_' turned into spaces. Names and queries run the same pass.
    public static string Of(string s)
    {
        // Pure ASCII names only need a one-pass case/separator fold.
        bool ascii = true;
        foreach (char ch in s)
        {
            // A single char of 128 or above sends the whole string down the full Unicode path.
            if (ch >= 128) { ascii = false; break; }
        }
        if (ascii)
        {
            // The ASCII fold maps char to char, so the result has the input's length. Or-ing 32
            // lowers A to Z only, for example 'A' (65) becomes 'a' (97).
            return string.Create(s.Length, s, static (span, src) =>
            {
                for (int i = 0; i < src.Length; i++)
                {
                    char c = src[i];
                    if (c is >= 'A' and <= 'Z') c = (char)(c | 32);
                    else if (c is '_' or '-') c = ' ';
                    span[i] = c;
                }
            });
        }

        // Compatibility decomposition splits accented letters into base plus mark, and the marks
        // are dropped below. The result length may therefore differ from the input.
        string n = s.Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(n.Length);
        foreach (char ch in n)
        {
            var u = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (u == UnicodeCategory.NonSpacingMark) continue;    // diacritic: dropped
            if (u == UnicodeCategory.EnclosingMark) continue;     // enclosing mark: dropped
            char c = char.ToLowerInvariant(ch);
            switch (c)
            {
                case 'ـ': continue;            // Arabic tatweel
                case 'ٱ': c = 'ا'; break;       // alef wasla
                case 'ة': c = 'ه'; break;       // teh marbuta
                case 'ى': c = 'ي'; break;       // alef maqsura
                case '-':
                case '_':
                    c = ' ';
                    break;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// An empty needle matches any text.
    /// </summary>
    public static bool Contains(string hay, string needle) =>
        needle.Length == 0 || hay.Contains(needle, StringComparison.Ordinal);

    // True when the needle occurs in the folded text at the start of a word: the
    // character before it must not be a lowercase letter, a digit or a non-ASCII char.
    public static bool ContainsWord(string hay, string needle)
    {
        // Unlike Contains, an empty needle finds nothing here.
        if (needle.Length == 0 || hay.Length < needle.Length) return false;
        int at = 0;
        while (at <= hay.Length - needle.Length)
        {
            int i = hay.IndexOf(needle, at, StringComparison.Ordinal);
            if (i < 0) return false;
            if (i == 0) return true;   // no preceding char to check
            char b = hay[i - 1];
            // Non-ASCII chars count as word chars. So "mylogo" does not match "logo", while "my
            // logo" and "my-logo" (folded to a space) do.
            if (!((b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b >= 128)) return true;
            // Searching on past a rejected hit lets "xlogo logo" still match at the second
            // occurrence.
            at = i + 1;
        }
        return false;
    }

    // A name containing one of these words (checked on the folded form) counts as a logo.
    public static readonly string[] LogoWords = ["logo", "brand", "identity", Of("شعار")];

    public static bool HasLogoWord(string folded)
    {
        foreach (string w in LogoWords)
            if (folded.Contains(w, StringComparison.Ordinal)) return true;
        return false;
    }
}
