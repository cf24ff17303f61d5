using System.Text;

namespace RemoteDesk.Common.Licensing;

/// <summary>Lisans anahtarı biçimi: UCD-XXXX-XXXX-XXXX-XXXX (A-Z, 0-9).</summary>
public static class LicenseKey
{
    const string Prefix = "UCD";
    const int BodyLength = 16;

    /// <summary>
    /// Küçük harf, boşluk ve eksik tireleri kabul edip anahtarı kanonik biçime getirir; önek
    /// yazılmamış da olabilir. Biçim tutmazsa "" döner.
    /// </summary>
    public static string Normalize(string? text)
    {
        var s = new string((text ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Önekli hâli 19, öneksiz hâli 16 karakter; başka uzunluk belirsizdir
        if (s.Length == BodyLength + Prefix.Length && s.StartsWith(Prefix, StringComparison.Ordinal))
            s = s[Prefix.Length..];
        if (s.Length != BodyLength || !s.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            return "";
        var sb = new StringBuilder(Prefix);
        for (var i = 0; i < BodyLength; i += 4)
            sb.Append('-').Append(s, i, 4);
        return sb.ToString();
    }
}
