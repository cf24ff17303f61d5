using System.Text.Json.Serialization;

namespace RemoteDesk.Common.Licensing;

/// <summary>Sunucuda tutulan bir lisans.</summary>
public sealed class LicenseRecord
{
    public string Key { get; set; } = "";
    public string Company { get; set; } = "";
    public string Email { get; set; } = "";
    public string Note { get; set; } = "";
    public string Plan { get; set; } = "";
    public int ExtraUsers { get; set; }
    public DateTime Created { get; set; }
    public DateTime Expires { get; set; }
    public bool Revoked { get; set; }
    public List<LicenseDevice> Devices { get; set; } = [];
    /// <summary>Gözetimsiz bilgisayar ID'si → son görülme (UTC).</summary>
    public Dictionary<string, DateTime> UnattendedHosts { get; set; } = [];

    /// <summary>Planın sınırları, ek kullanıcılar eklenmiş; toplam int.MaxValue'da durur, sınırsız sınırsız kalır.</summary>
    [JsonIgnore]
    public PlanLimits Limits
    {
        get
        {
            var plan = Plans.Get(Plan);
            return plan with { Users = (int)Math.Min(int.MaxValue, (long)plan.Users + Math.Max(0, ExtraUsers)) };
        }
    }

    /// <summary>İptal edilmemiş ve süresi dolmamış; bitiş anı geldiyse artık etkin değildir.</summary>
    public bool Active(DateTime now) => !Revoked && Expires > now;
}

/// <summary>Lisansı etkinleştirmiş bir bilgisayar.</summary>
public sealed class LicenseDevice
{
    public string Id { get; set; } = "";
    public DateTime Activated { get; set; }
    public DateTime LastSeen { get; set; }
}
