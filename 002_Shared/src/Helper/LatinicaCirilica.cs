/*
 * Converts Latin-script text to Cyrillic one character at a time. It first composes any combining
 * accents, then looks one character ahead so that the pairs lj, nj and dž each become a single
 * Cyrillic letter.
 */
using System.Text;

namespace Shared.Helper;

/// <summary>
/// Prevođenje latiničnog teksta u ćirilicu. Digrami lj/nj/dž postaju jedno ćirilično
/// slovo (љ/њ/џ); veliko početno slovo ostaje veliko, ostali znakovi se ne menjaju.
/// </summary>
public static class LatinicaCirilica
{
    /// <summary>
    /// Only lowercase letters are keys. Case is handled by lowering a letter before lookup and
    /// raising the result afterwards. The letters q, w, x and y are absent, so they pass through
    /// unchanged.
    /// </summary>
    private static readonly Dictionary<char, char> Slova = new()
    {
        ['a'] = 'а', ['b'] = 'б', ['c'] = 'ц', ['č'] = 'ч', ['ć'] = 'ћ', ['d'] = 'д', ['đ'] = 'ђ',
        ['e'] = 'е', ['f'] = 'ф', ['g'] = 'г', ['h'] = 'х', ['i'] = 'и', ['j'] = 'ј', ['k'] = 'к',
        ['l'] = 'л', ['m'] = 'м', ['n'] = 'н', ['o'] = 'о', ['p'] = 'п', ['r'] = 'р', ['s'] = 'с',
        ['š'] = 'ш', ['t'] = 'т', ['u'] = 'у', ['v'] = 'в', ['z'] = 'з', ['ž'] = 'ж',
    };

    /// <summary>Prevodi latinični tekst u ćirilicu, uključujući digrame lj/nj/dž.</summary>
    public static string UCirilicu(string tekst)
    {
        if (string.IsNullOrEmpty(tekst)) return tekst ?? string.Empty;
        // FormC turns a decomposed sequence, such as c followed by a combining caron, into the
        // single č the table uses. Without it the c would be translated and the caron left
        // dangling.
        var normalizovan = tekst.Normalize(NormalizationForm.FormC);
        var sb = new StringBuilder(normalizovan.Length);
        for (var i = 0; i < normalizovan.Length; i++)
        {
            var c = normalizovan[i];
            // A character counts as capital when lowering it changes it.
            var kapital = c != char.ToLowerInvariant(c);
            var mala = char.ToLowerInvariant(c);
            var sledeca = i + 1 < normalizovan.Length ? char.ToLowerInvariant(normalizovan[i + 1]) : '\0';
            // Only the first letter's case decides the result's case, so "LJ", "Lj" and "lJ" give
            // Љ, Љ and љ.
            char? ligatura = (mala == 'l' && sledeca == 'j') ? 'љ'
                : (mala == 'n' && sledeca == 'j') ? 'њ'
                : (mala == 'd' && sledeca == 'ž') ? 'џ'
                : null;
            if (ligatura.HasValue)
            {
                sb.Append(kapital ? char.ToUpperInvariant(ligatura.Value) : ligatura.Value);
                // Skips the second letter of the pair, which the ligature already covers.
                i++;
            }
            else if (Slova.TryGetValue(mala, out var cir))
            {
                sb.Append(kapital ? char.ToUpperInvariant(cir) : cir);
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
