using RemoteDesk.Common.Licensing;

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

    private static volatile LicenseState _current = new()
    {
        Plan = Plans.Free.Code,
        PlanName = Plans.Free.Name,
        Sessions = Plans.Free.Sessions,
        AddressBook = Plans.Free.AddressBook,
        HistoryDays = Plans.Free.HistoryDays,
        Users = Plans.Free.Users,
    };
    private static volatile bool _known;

    public static LicenseState Current => _current;
    /// <summary>Sunucu en az bir kez cevap verdi.</summary>
    public static bool Known => _known;
    /// <summary>Her güncellemeden sonra (UI iş parçacığında olmayabilir).</summary>
    public static event Action? Changed;

    /// <summary>Bu bilgisayardaki gelen oturumlar lisansın eşzamanlı oturum sınırına ulaştıysa ret gerekçesi (HostEngine.Refuse); yoksa null.</summary>
    public static string? RefuseSession(int running) => running >= Current.Sessions
        ? $"Bu bilgisayarın lisansı aynı anda en fazla {Current.Sessions} oturuma izin veriyor; sınıra ulaşıldı."
        : null;

    /// <summary>Sunucunun LicenseInfo cevabı (ServerConnection çağırır).</summary>
    public static void Update(LicenseState state)
    {
        _current = state;
        _known = true;
        Changed?.Invoke();
    }
}
