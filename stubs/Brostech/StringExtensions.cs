// Stand-in for the outside base library Brostech: only what DorleTor calls.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace Brostech;

public static class StringExtensions
{
    /// <summary>
    /// Drops the accents, so "Élan" gives "Elan"; with lower the result is also lower case.
    /// </summary>
    public static string RemoveDiacritics(this string value, bool lower = false)
    {
        var text = new StringBuilder();
        foreach (var c in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                text.Append(c);
        }

        var result = text.ToString().Normalize(NormalizationForm.FormC).Replace('đ', 'd').Replace('Đ', 'D');
        return lower ? result.ToLowerInvariant() : result;
    }

    /// <summary>
    /// Folds every run of white space into one space.
    /// </summary>
    public static string NormalizeString(this string value)
    {
        return Regex.Replace(value, @"\s+", " ");
    }

    public static string Or(this string? value, string fallback)
    {
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    /// <summary>
    /// True unless the text is a valid ObjectId other than the empty one.
    /// </summary>
    public static bool IsObjectIdEmpty(this string? value)
    {
        return !ObjectId.TryParse(value, out var id) || id == ObjectId.Empty;
    }

    public static string ToRegular(this string value)
    {
        return StringUtils.ToRegular(value);
    }
}

public static class StringUtils
{
    /// <summary>
    /// Writes a type name in words joined by underscores: "ProductCategory" gives "Product_Category".
    /// </summary>
    public static string ToRegular(string value)
    {
        return Regex.Replace(value, @"(?<=[a-z0-9])(?=[A-Z])", "_");
    }
}
