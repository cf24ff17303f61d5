/*
 * Loads, normalizes and saves one profile's JSON settings, and manages its ECDSA identity key and
 * optional access password. Every loader goes through `LoadFrom`, which records the file path and
 * machine flag and then saves immediately. DPAPI scope follows `IsMachine`: LocalMachine for
 * machine settings, CurrentUser otherwise. `Save` and `Reload` share `_saveLock`, which guards
 * only this instance.
 */
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesk.App;

/// <summary>
/// Bir Profilin kendi verileri: kimlik (public/private key), güvenilen sunucu
/// ve ayarlar. Her profil (default, test...) ayrı klasörde durur; böylece
/// test etmek için farklı bir profil çalıştırıp farklı bir kimlikle bağlanılır.
/// </summary>
public sealed class AppSettings
{
    private const int Pbkdf2Iterations = 200_000;

    private readonly object _saveLock = new();

    /// <summary>
    /// `BuiltInServerHost` comes from the assembly's "UcDeskServer" metadata when it is non-blank,
    /// and otherwise falls back to 127.0.0.1.
    /// </summary>
    public string ServerHost { get; set; } = BuiltInServerHost;

    /// <summary>Geliştirme/imaj build'lerinde derleme anında gömülmüş varsayılan sunucu adresi.</summary>
    public static string BuiltInServerHost { get; } = Assembly.GetExecutingAssembly()
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "UcDeskServer" && !string.IsNullOrWhiteSpace(a.Value))
        ?.Value ?? "127.0.0.1";
    public int ServerPort { get; set; } = 7171;
    /// <summary>
    /// Sunucunun TLS sertifikasının parmak izi.
    /// </summary>
    public string? ServerCertFingerprint { get; set; }
    /// <summary>
    /// Host adına göre öğrenilmiş sertifika parmak izleri.
    /// </summary>
    public Dictionary<string, string> KnownHosts { get; set; } = [];
    /// <summary>
    /// Both values are Base64 and written together by `SetPassword`.
    /// </summary>
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public bool AllowClipboard { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public string? DownloadFolder { get; set; }
    public string? UpdateUrl { get; set; }
    public List<AddressEntry> AddressBook { get; set; } = [];
    public List<RecentConnection> RecentConnections { get; set; } = [];

    public const int MaxRecent = 15;

    /// <summary>Aynı ID'nin eskisini çıkar, başa yaz, en fazla MaxRecent tut.</summary>
    public void AddRecent(string id)
    {
        // An existing entry for the same ID is moved to the front rather than duplicated. With 15
        // entries and a new ID, the insert makes 16 and `RemoveRange(15, 1)` drops the oldest.
        // This method does not save.
        RecentConnections.RemoveAll(r => r.Id == id);
        RecentConnections.Insert(0, new RecentConnection
        {
            Id = id,
            LastConnected = DateTime.Now,
        });
        if (RecentConnections.Count > MaxRecent)
            RecentConnections.RemoveRange(MaxRecent, RecentConnections.Count - MaxRecent);
    }

    /// <summary>Boş bırakılırsa Downloads altına düşülür.</summary>
    [JsonIgnore]
    public string EffectiveDownloadFolder =>
        string.IsNullOrWhiteSpace(DownloadFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "UcDesk")
            : DownloadFolder;

    /// <summary>Ayarların yazıldığı klasör.</summary>
    [JsonIgnore]
    public string Folder => Path.GetDirectoryName(FilePath)!;

    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrEmpty(PasswordHash);

    [JsonIgnore] public bool IsMachine { get; private set; }

    [JsonIgnore] public string Profile { get; private set; } = "default";

    /// <summary>
    /// Set only by `LoadFrom`. An instance built any other way has an empty path.
    /// </summary>
    [JsonIgnore] private string FilePath { get; set; } = "";

    public static string MachineFolder => RemoteDesk.Shared.MachineSecurity.MachineFolder;

    public static AppSettings LoadMachine(string? folder = null)
    {
        var dir = folder ?? MachineFolder;
        // Machine settings use profile "machine" and LocalMachine key protection.
        RemoteDesk.Shared.MachineSecurity.EnsurePrivateFolder(dir);
        return LoadFrom(Path.Combine(dir, "settings.json"), "machine", machine: true);
    }

    public static AppSettings Load(string profile)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "UcDesk", profile);
        // This is the same folder `AppLog.Init` uses for the profile.
        Directory.CreateDirectory(folder);
        return LoadFrom(Path.Combine(folder, "settings.json"), profile, machine: false);
    }

    private static AppSettings LoadFrom(string path, string profile, bool machine)
    {
        AppSettings settings;
        try
        {
            // A missing file, or JSON that deserializes to null, yields defaults. Malformed JSON
            // also yields defaults, which the `Save` below then writes over the file. IO errors
            // propagate to the caller.
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (JsonException)
        {
            settings = new AppSettings();
        }

        // A loopback host saved with port 7070 moves to 7171 and drops its pinned fingerprint.
        if (settings.ServerPort == 7070 && settings.ServerHost is "127.0.0.1" or "localhost")
        {
            settings.ServerPort = 7171;
            settings.ServerCertFingerprint = null;
        }

        // This runs after the port rule. If the build embeds a non-loopback host, any saved
        // loopback host is replaced by it on port 7171.
        if (settings.ServerHost is "127.0.0.1" or "localhost" &&
            BuiltInServerHost is not ("127.0.0.1" or "localhost"))
        {
            settings.ServerHost = BuiltInServerHost;
            settings.ServerPort = 7171;
            settings.ServerCertFingerprint = null;
        }
        settings.Profile = profile;
        settings.FilePath = path;
        settings.IsMachine = machine;
        // Saving on every load persists the defaults and the rewrites above.
        settings.Save();
        return settings;
    }

    public static AppSettings LoadFromFolder(string folder, string profile)
    {
        Directory.CreateDirectory(folder);
        return LoadFrom(Path.Combine(folder, "settings.json"), profile, machine: false);
    }

    [JsonIgnore]
    public DateTime LastWriteUtc => File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;

    /// <summary>
    /// On IO, JSON or access errors, or a null result, the current values stay unchanged. Only the
    /// assigned fields are copied, so `IdentityKey` keeps its in-memory value.
    /// </summary>
    public void Reload()
    {
        AppSettings? disk;
        lock (_saveLock)
        {
            try { disk = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            { return; }
        }
        if (disk is null) return;
        ServerHost = disk.ServerHost;
        ServerPort = disk.ServerPort;
        ServerCertFingerprint = disk.ServerCertFingerprint;
        KnownHosts = disk.KnownHosts;
        PasswordHash = disk.PasswordHash;
        PasswordSalt = disk.PasswordSalt;
        AllowClipboard = disk.AllowClipboard;
        AllowFileTransfer = disk.AllowFileTransfer;
        DownloadFolder = disk.DownloadFolder;
        UpdateUrl = disk.UpdateUrl;
        AddressBook = disk.AddressBook;
        RecentConnections = disk.RecentConnections;
    }

    /// <summary>
    /// Writes every non-ignored property, including the protected `IdentityKey`.
    /// </summary>
    public void Save()
    {
        lock (_saveLock)
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Extra DPAPI input. Unprotecting needs exactly the same bytes as protecting.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.ASCII.GetBytes("RemoteDesk.Identity.v2");
    private DataProtectionScope KeyScope => IsMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    public string? IdentityKey { get; set; }

    /// <summary>
    /// The stored key is decrypted with the same entropy and scope, then imported, and the
    /// plaintext DER is zeroed. If the blob fails to decrypt or decode, a new P-256 key is created,
    /// protected and saved, which permanently replaces the previous identity. The caller owns the
    /// returned ECDsa.
    /// </summary>
    public ECDsa LoadOrCreateIdentity()
    {
        if (IdentityKey is not null)
        {
            try
            {
                var der = ProtectedData.Unprotect(Convert.FromBase64String(IdentityKey), DpapiEntropy, KeyScope);
                var dsa = ECDsa.Create();
                dsa.ImportPkcs8PrivateKey(der, out _);
                CryptographicOperations.ZeroMemory(der);
                return dsa;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        IdentityKey = Convert.ToBase64String(ProtectedData.Protect(pkcs8, DpapiEntropy, KeyScope));
        CryptographicOperations.ZeroMemory(pkcs8);
        Save();
        return key;
    }

    /// <summary>
    /// An empty or null password clears protection. Otherwise each call draws a fresh 16-byte salt
    /// and stores a 32-byte PBKDF2-SHA256 hash. Both cases save immediately.
    /// </summary>
    public void SetPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            PasswordHash = null;
            PasswordSalt = null;
        }
        else
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            PasswordSalt = Convert.ToBase64String(salt);
            PasswordHash = Convert.ToBase64String(Hash(password, salt));
        }
        Save();
    }

    public bool VerifyPassword(string password)
    {
        // Returns false when no password is set, so callers must check `HasPassword` first. The
        // comparison runs in constant time.
        if (!HasPassword || PasswordSalt is null) return false;
        var expected = Convert.FromBase64String(PasswordHash!);
        var actual = Hash(password, Convert.FromBase64String(PasswordSalt));
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
}

public sealed class AddressEntry
{
    public string Id { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class RecentConnection
{
    public string Id { get; set; } = "";
    public DateTime LastConnected { get; set; }
}
