namespace RemoteDesk.Common.Licensing;

/// <summary>Satılan planlar ve ücretsiz plan.</summary>
public static class Plans
{
    const int Unlimited = int.MaxValue;

    /// <summary>Yalnız onayla bağlantı, aynı anda 1 oturum.</summary>
    public static readonly PlanLimits Free = new("free", "Ücretsiz", 0, 1, 1, 0, 10, 30);

    /// <summary>Yıllık ücretli planlar; 1. sıradaki (pro) varsayılan ve 14 günlük denemenin verdiği plan.</summary>
    public static readonly IReadOnlyList<PlanLimits> Paid =
    [
        new("start", "Kurumsal Başlangıç", 4_900, 1, 2, 10, Unlimited, Unlimited),
        new("pro", "Kurumsal Pro", 9_900, 3, 3, 100, Unlimited, Unlimited),
        new("ent", "Kurumsal Ekip", 19_900, 10, 10, Unlimited, Unlimited, Unlimited),
    ];

    /// <summary>Deneme, Kurumsal Pro'nun sınırlarıyla.</summary>
    static readonly PlanLimits Trial = Paid.First(p => p.Code == "pro") with { Code = "trial", Name = "Deneme (Kurumsal Pro)", PriceTl = 0 };

    /// <summary>Koda göre plan; bilinmeyen ya da boş kod ücretsiz plan olur.</summary>
    public static PlanLimits Get(string? code) => code switch
    {
        "free" => Free,
        "trial" => Trial,
        _ => Paid.FirstOrDefault(p => p.Code == code) ?? Free,
    };
}
