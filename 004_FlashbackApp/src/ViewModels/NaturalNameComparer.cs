using System.Globalization;

namespace Flashback.App.ViewModels;

/// <summary>
/// Orders names as people read them: digit runs compare by value, so "Clip 2" comes before "Clip 10";
/// the rest compares in the culture's order, ignoring case.
/// </summary>
public sealed class NaturalNameComparer : IComparer<string>
{
    private readonly CompareInfo _compare;

    private NaturalNameComparer(CultureInfo culture) => _compare = culture.CompareInfo;

    public static NaturalNameComparer CurrentCulture => new(CultureInfo.CurrentCulture);

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int startX = i, startY = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                var digitsX = x.AsSpan(startX, i - startX).TrimStart('0');
                var digitsY = y.AsSpan(startY, j - startY).TrimStart('0');
                // A longer run without leading zeros is the larger number; equal lengths compare
                // digit by digit.
                var order = digitsX.Length != digitsY.Length
                    ? digitsX.Length.CompareTo(digitsY.Length)
                    : digitsX.SequenceCompareTo(digitsY);
                if (order != 0) return order;
                continue;
            }

            int endX = i, endY = j;
            while (endX < x.Length && !char.IsAsciiDigit(x[endX])) endX++;
            while (endY < y.Length && !char.IsAsciiDigit(y[endY])) endY++;
            var text = _compare.Compare(x, i, endX - i, y, j, endY - j, CompareOptions.IgnoreCase);
            if (text != 0) return text;
            i = endX;
            j = endY;
        }

        var rest = (x.Length - i).CompareTo(y.Length - j);
        return rest != 0 ? rest : string.CompareOrdinal(x, y);
    }
}
