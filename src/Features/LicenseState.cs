namespace RemoteDesk.App.Features;

/// <summary>Sunucunun bildirdiği lisans durumu; sunucu aksini söyleyene kadar ücretsiz plan.</summary>
public sealed class LicenseState
{
    public string Plan { get; set; } = "free";
    public string PlanName { get; set; } = "";
    public string Company { get; set; } = "";
    public string Key { get; set; } = "";
    public DateTime? Expires { get; set; }
    public int Sessions { get; set; }
    public int AddressBook { get; set; }
    public int HistoryDays { get; set; }
    public int Users { get; set; }
    public int UsersUsed { get; set; }
    public int UnattendedHosts { get; set; }
    public int UnattendedHostsUsed { get; set; }
    public bool TrialAvailable { get; set; }
    public bool Ok { get; set; }
    public string Message { get; set; } = "";

    public static LicenseState Current => throw new NotImplementedException();
    public static bool Known => throw new NotImplementedException();
    public static event Action? Changed;
}
