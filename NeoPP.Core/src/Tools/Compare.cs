using System.Text.RegularExpressions;

namespace NeoPP.Core.Tools;

/// <summary>Art einer Zeile im Unterschied.</summary>
public enum DiffKind
{
    Same,
    Added,
    Removed,
    Changed,
}

/// <summary>Eine Zeile des Unterschieds mit Zeilennummern auf beiden Seiten.</summary>
public sealed record DiffLine(
    DiffKind Kind,
    int LeftNumber,
    string? Left,
    int RightNumber,
    string? Right);

/// <summary>
/// Unterschied zwischen zwei Texten — zeilenweise, Kernstück:
/// die <b>Kürzeste-Stufen-Folge</b> (Myers) zusammen mit einem
/// Löschungs-/Hinzufügungs-Abgleich auf demselben Platz.
/// </summary>
public static class Compare
{
    /// <summary>
    /// Vergleicht zwei Texte und liefert die Folge aus <see cref="DiffLine"/>.
    /// </summary>
    /// <param name="ignoreWhitespace">Leerraumschwankungen übergehen.</param>
    /// <param name="ignoreCase">Groß-/Kleinschreibung außer Acht lassen.</param>
    public static IReadOnlyList<DiffLine> Lines(
        string left, string right, bool ignoreWhitespace = false, bool ignoreCase = false)
    {
        var a = LineTools.Split(left, out _);
        var b = LineTools.Split(right, out _);
        // Only the reduced copies are compared. The output shows the original lines from a and b.
        string[] ae = a.Select(s => Reduce(s)).ToArray();
        string[] be = b.Select(s => Reduce(s)).ToArray();

        List<char> ops = Myers(ae, be);

        // Löschungen und Hinzufügungen auf gleichem Platz zu Änderungen paaren.
        var result = new List<DiffLine>();
        int li = 0, ri = 0;
        var removed = new List<int>();
        var added = new List<int>();
        // The i-th removed line pairs with the i-th added one. Example: 3 removed and 1 added give
        // 1 Changed and 2 Removed. Numbers are 1-based, and 0 means no line on that side.
        void Flush()
        {
            int pairs = Math.Min(removed.Count, added.Count);
            for (int i = 0; i < pairs; i++)
            {
                result.Add(new DiffLine(DiffKind.Changed, removed[i] + 1, a[removed[i]],
                    added[i] + 1, b[added[i]]));
            }
            for (int i = pairs; i < removed.Count; i++)
            {
                result.Add(new DiffLine(DiffKind.Removed, removed[i] + 1, a[removed[i]], 0, null));
            }
            for (int i = pairs; i < added.Count; i++)
            {
                result.Add(new DiffLine(DiffKind.Added, 0, null, added[i] + 1, b[added[i]]));
            }
            removed.Clear();
            added.Clear();
        }
        foreach (char op in ops)
        {
            if (op == '-')
            {
                removed.Add(li++);
            }
            else if (op == '=')
            {
                // Flushing before each equal line keeps pairs within one run between matches.
                Flush();
                result.Add(new DiffLine(DiffKind.Same, li + 1, a[li], ri + 1, b[ri]));
                li++;
                ri++;
            }
            else
            {
                added.Add(ri++);
            }
        }
        // Emits a trailing run after the last equal line.
        Flush();
        return result;

        // Normalisierung für den Vergleich.
        string Reduce(string s)
        {
            if (ignoreWhitespace)
            {
                // Runs of whitespace collapse to one space, then the ends are trimmed: "a  b "
                // becomes "a b".
                s = Regex.Replace(s, "\\s+", " ").Trim();
            }
            return ignoreCase ? s.ToLowerInvariant() : s;
        }
    }

    /// <summary>
    /// Myers-Algorithmus — sucht die kleinste Zahl <c>D</c> an Löschungen und
    /// Hinzufügungen und geht daraus den Weg zur konkreten Stufenfolge zurück.
    /// Jede Stufe <c>D</c> hält eine Kopie des Randvektors.
    /// </summary>
    internal static List<char> Myers(string[] a, string[] b)
    {
        int n = a.Length;
        int m = b.Length;
        int max = n + m;
        // Diagonal k is stored at k + max, covering k from -max to max. For n = 3, m = 2, max = 5,
        // the array has 12 slots.
        int[] v = new int[(2 * max) + 2];
        var trace = new List<int[]>();

        for (int d = 0; d <= max; d++)
        {
            // The snapshot is taken before stage d writes. So trace[d] holds the stage d-1
            // endpoints that Backtrack needs for step d.
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                // Step down from diagonal k+1 (an insertion) or right from k-1 (a deletion).
                // Whichever reaches further wins; the edges of the range have only one choice.
                int x = (k == -d || k != d && v[k - 1 + max] < v[k + 1 + max])
                    ? v[k + 1 + max]
                    : v[k - 1 + max] + 1;
                int y = x - k;
                while (x < n && y < m && a[x] == b[y])
                {
                    x++;
                    y++;
                }
                v[k + max] = x;

                if (x >= n && y >= m)
                {
                    return Backtrack(trace, a, b, max, d);
                }
            }
        }

        return [];
    }

    private static List<char> Backtrack(List<int[]> trace, string[] a, string[] b, int max, int dEnd)
    {
        var ops = new List<char>();
        int x = a.Length;
        int y = b.Length;

        for (int d = dEnd; d > 0; d--)
        {
            int[] v = trace[d];
            int k = x - y;
            // Repeats the choice made when going forward, to find which diagonal step d came from.
            int prevK = (k == -d || (k != d && v[k - 1 + max] < v[k + 1 + max])) ? k + 1 : k - 1;
            int prevX = v[prevK + max];

            // Letzte beidseitig übereinstimmende Zeilen abziehen.
            for (; x > prevX && y > (prevX - prevK); x--, y--)
            {
                ops.Add('=');
            }

            // An unchanged x means the step was vertical, which is an added line.
            if (x == prevX)
            {
                ops.Add('+');
                y--;
            }
            else
            {
                ops.Add('-');
                x--;
            }
        }

        // The remaining diagonal at d = 0 consists of equal lines only.
        while (x > 0 && y > 0)
        {
            ops.Add('=');
            x--;
            y--;
        }

        // Operations were collected from the end backwards.
        ops.Reverse();
        return ops;
    }
}
