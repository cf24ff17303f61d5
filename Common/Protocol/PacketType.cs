namespace RemoteDesk.Common.Protocol;

/// <summary>
/// Paket türleri. Her paketin yükü <see cref="PacketPayload.Build"/> ile BinaryWriter sırasıyla
/// yazılır (string: uzunluk önekli UTF-8, bytes: int32 uzunluk + baytlar, guid: 16 bayt).
/// Sunucu paketleri TLS üzerindeki kontrol bağlantısında, oturum paketleri SecureChannel
/// içinde akar.
/// </summary>
public enum PacketType : byte
{
    // ---- Sunucu kontrol bağlantısı ----
    /// <summary>İstemci → sunucu: bytes kimlik anahtarı (SubjectPublicKeyInfo).</summary>
    Register = 1,
    /// <summary>Sunucu → istemci: bytes 32 baytlık rastgele sınama.</summary>
    RegisterChallenge,
    /// <summary>İstemci → sunucu: bytes imza ("RemoteDesk.Register.v1" + sınama, SHA-256).</summary>
    RegisterProof,
    /// <summary>Sunucu → istemci: string kalıcı ID.</summary>
    Registered,
    /// <summary>Sunucu → istemci: string hata metni; bağlantı kapanır.</summary>
    ServerError,
    /// <summary>İzleyici → sunucu: guid oturum, string hedef ID.</summary>
    ConnectRequest,
    /// <summary>Sunucu → izleyici: guid oturum, bool kabul, string gerekçe, bytes hostun anahtarı (reddedilince boş).</summary>
    ConnectResult,
    /// <summary>Sunucu → host: guid oturum, string izleyici ID, bytes izleyicinin anahtarı, bool gözetimsiz izinli, bool izleyici lisanslı.</summary>
    IncomingRequest,
    /// <summary>Host → sunucu: guid oturum, bool kabul, string gerekçe.</summary>
    ConnectResponse,
    /// <summary>Yeni bağlantıda ilk paket: guid oturum, byte rol (SessionRole); iki taraf eşleşince baytlar aktarılır.</summary>
    Join,
    /// <summary>Sunucu → iki taraf: boş; bundan sonra bağlantı karşı tarafa açık boru olur.</summary>
    Joined,
    /// <summary>İstemci → sunucu: boş; lisans durumu sorulur.</summary>
    LicenseQuery,
    /// <summary>İstemci → sunucu: string lisans anahtarı.</summary>
    LicenseActivate,
    /// <summary>İstemci → sunucu: boş; deneme başlatılır.</summary>
    LicenseTrial,
    /// <summary>İstemci → sunucu: boş; lisans bu bilgisayardan kaldırılır.</summary>
    LicenseRelease,
    /// <summary>Sunucu → istemci: string JSON (LicenseState alanları).</summary>
    LicenseInfo,
    /// <summary>İstemci → sunucu: string AdminCommand JSON, bytes imza (ECDSA P-256, SHA-256).</summary>
    AdminCommand,
    /// <summary>Sunucu → istemci: string AdminResult JSON.</summary>
    AdminResult,

    // ---- Oturum el sıkışması (şifresiz, PacketStream üzerinde) ----
    /// <summary>bytes geçici ECDH anahtarı (SubjectPublicKeyInfo).</summary>
    HandshakeKey = 40,
    /// <summary>bytes dökümün kimlik anahtarıyla imzası.</summary>
    HandshakeProof,
    /// <summary>SecureChannel zarfı: ulong sayaç + AES-GCM şifreli (tür + yük) + 16 bayt etiket.</summary>
    Sealed,

    // ---- Oturum (SecureChannel içinde) ----
    /// <summary>İzleyici → host: string şifre (boş = onay iste).</summary>
    Authenticate = 60,
    /// <summary>Host → izleyici: bool kabul, string mesaj.</summary>
    Authenticated,
    /// <summary>Host → izleyici: string QUIC sertifika parmak izi, int aday sayısı, string aday ("P|ip|port").</summary>
    P2POffer,
    /// <summary>İzleyici → host: bool hazır, int aday sayısı, string aday.</summary>
    P2PAnswer,
    /// <summary>Doğrudan bağlantıda iki taraf: boş.</summary>
    P2PReady,
    /// <summary>Röle üzerinde son paket: boş; gönderen bundan sonra doğrudan bağlantıyı kullanır.</summary>
    P2PSwitch,
    /// <summary>İzleyici → host: bool H.264 çözebilir.</summary>
    ViewerHello,
    /// <summary>Host → izleyici: int ekran sayısı, her biri int index, string aygıt, int x, int y, int genişlik, int yükseklik, bool ana.</summary>
    MonitorList,
    /// <summary>İzleyici → host: int ekran sırası.</summary>
    SelectMonitor,
    /// <summary>Host → izleyici: int genişlik, int yükseklik, bool H.264, int ekran sırası; resim sıfırdan başlar.</summary>
    VideoFormat,
    /// <summary>Host → izleyici: bool anahtar kare, int değişen 64×64 kutucuk sayısı (-1: hepsi), her biri ushort sütun, ushort satır; bytes H.264 Annex B. İzleyici çözülen resimden yalnız bu kutucukları yazar.</summary>
    VideoFrame,
    /// <summary>Host → izleyici: int x, int y, int genişlik, int yükseklik, bytes JPEG.</summary>
    JpegTile,
    /// <summary>Host → izleyici: int x, int y, int genişlik, int yükseklik, bytes PNG.</summary>
    RefineTile,
    /// <summary>İzleyici → host: boş; bir sonraki kare anahtar kare olsun.</summary>
    KeyFrameRequest,
    /// <summary>Host → izleyici: int sıcak nokta x, int y, int genişlik, int yükseklik, bytes BGRA (düz alfa).</summary>
    CursorShape,
    /// <summary>Host → izleyici: int x, int y, bool görünür (yakalanan ekrana göre).</summary>
    CursorPos,
    /// <summary>İzleyici → host: byte MouseAction, int x, int y (ekran pikseli), int tekerlek farkı.</summary>
    Mouse,
    /// <summary>İzleyici → host: ushort sanal tuş, bool basıldı, bool genişletilmiş.</summary>
    Key,
    /// <summary>İki yön: string metin.</summary>
    Chat,
    /// <summary>İki yön: string pano metni.</summary>
    ClipboardText,
    /// <summary>Gönderen → alan: guid, string ad, long boyut, bool pano.</summary>
    FileOffer,
    /// <summary>Alan → gönderen: guid; gönderim başlar.</summary>
    FileAccept,
    /// <summary>Gönderen → alan: guid, bytes parça.</summary>
    FileChunk,
    /// <summary>Gönderen → alan: guid; bütün parçalar gönderildi.</summary>
    FileEnd,
    /// <summary>İki yön: guid, string gerekçe; aktarım iptal edildi ya da reddedildi.</summary>
    FileCancel,
}

/// <summary><see cref="PacketType.Mouse"/> paketindeki işlem.</summary>
public enum MouseAction : byte
{
    Move, LeftDown, LeftUp, RightDown, RightUp, MiddleDown, MiddleUp, Wheel,
}
