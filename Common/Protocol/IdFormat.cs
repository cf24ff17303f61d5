/*
 * Splits an ID into space-separated groups of three characters for display.
 */
namespace RemoteDesk.Common.Protocol;

/// <summary>ID'lerin ekranda gösterimi.</summary>
public static class IdFormat
{
    /// <summary>Rakamları üçerli gruplar: "123456789" → "123 456 789". Boşluklar önce atılır.</summary>
    public static string Pretty(string id)
    {
        var digits = (id ?? "").Replace(" ", "");
        var groups = new List<string>();
        // The last group keeps whatever is left over, so "1234567" gives "123 456 7".
        for (var i = 0; i < digits.Length; i += 3)
            groups.Add(digits.Substring(i, Math.Min(3, digits.Length - i)));
        return string.Join(' ', groups);
    }
}
