namespace RemoteDesk.Common.Licensing;

/// <summary>
/// Yönetici komutu (list, create, update, extend, revoke, restore, removeDevice). JSON hâli
/// yönetici anahtarıyla imzalanır; TimeUtc ve Nonce tekrar gönderimi ayırt eder.
/// </summary>
public sealed class AdminCommand
{
    public string Op { get; set; } = "";
    public string Key { get; set; } = "";
    public string? Plan { get; set; }
    public string Company { get; set; } = "";
    public string Email { get; set; } = "";
    public string Note { get; set; } = "";
    public int Years { get; set; }
    public int ExtraUsers { get; set; }
    public string DeviceId { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    public string Nonce { get; set; } = "";
}

/// <summary>Yönetici komutunun cevabı; CreatedKey yalnız yeni lisansta dolu.</summary>
public sealed class AdminResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public List<LicenseRecord> Licenses { get; set; } = [];
    public string CreatedKey { get; set; } = "";
}
