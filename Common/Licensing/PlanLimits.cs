namespace RemoteDesk.Common.Licensing;

/// <summary>Bir planın adı, yıllık fiyatı ve sınırları; int.MaxValue sınırsız demektir.</summary>
public sealed record PlanLimits(
    string Code,
    string Name,
    int PriceTl,
    int Users,
    int Sessions,
    int UnattendedHosts,
    int AddressBook,
    int HistoryDays);
