/*
 * Each test drives host-side rules only through public calls. The settings tests each get their
 * own temporary folder, reload it through a second AppSettings instance to prove that values
 * reached disk, and delete the folder at the end. The guard and colour tests keep everything in
 * memory, and the colour test pins a buffer because the decoder reads from a pointer.
 */
using System.Runtime.InteropServices;
using RemoteDesk.App;
using RemoteDesk.App.Host;
using RemoteDesk.App.Video;
using Xunit;

namespace RemoteDesk.Tests;

/// <summary>Gelen bağlantının ve görüntünün dayandığı kurallar: şifre, ajanın ayar yenilemesi, deneme sınırı, renk dönüşümü.</summary>
public class HostRulesTests
{
    [Fact]
    public void Password_IsVerified_AndAnEmptyOneRemovesIt()
    {
        // A fresh temporary folder per test keeps saved settings from leaking between runs or
        // tests.
        var dir = Directory.CreateTempSubdirectory("rd-settings-").FullName;
        var settings = AppSettings.LoadFromFolder(dir, "test");
        settings.SetPassword("gizli şifre");
        // A second instance loaded from the same folder accepts the password, so SetPassword saved
        // it to disk and did not only keep it in memory.
        Assert.True(AppSettings.LoadFromFolder(dir, "test").VerifyPassword("gizli şifre"));
        // Only one letter differs (ş against s), so verification compares the exact text.
        Assert.False(settings.VerifyPassword("gizli sifre"));

        // An empty password removes the stored one instead of saving an empty value, so afterwards
        // even an empty attempt fails.
        settings.SetPassword("");
        Assert.False(settings.HasPassword);
        Assert.False(settings.VerifyPassword(""));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void AgentSettings_SeeAnotherInstancesSave_AndReloadBringsPasswordAndSwitches()
    {
        var dir = Directory.CreateTempSubdirectory("rd-settings-").FullName;
        var agent = AppSettings.LoadFromFolder(dir, "test");
        agent.Save();
        // The timestamp after the agent's own save; any later change means another instance wrote
        // the file.
        var seen = agent.LastWriteUtc;
        Thread.Sleep(50); // dosya zamanı saat adımıyla ilerler

        // --machine-settings penceresi gibi ayrı bir örnek kaydeder.
        var editor = AppSettings.LoadFromFolder(dir, "test");
        editor.AllowClipboard = false;
        editor.AllowFileTransfer = false;
        // SetPassword is the only call on the editor that writes, yet the agent later reads both
        // switches as false, so that save carries every field and not just the password.
        editor.SetPassword("yeni şifre");

        // LastWriteUtc follows the file on disk and changes without Reload, while HasPassword
        // keeps the loaded value until Reload is called.
        Assert.NotEqual(seen, agent.LastWriteUtc);
        Assert.False(agent.HasPassword);
        agent.Reload();
        Assert.True(agent.VerifyPassword("yeni şifre"));
        Assert.False(agent.AllowClipboard);
        Assert.False(agent.AllowFileTransfer);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void AuthGuard_BlocksAViewerAfterFiveFailures_AndEveryoneAfterTwenty()
    {
        // Five failures from one viewer ID block that ID only; a different ID is still allowed.
        var guard = new HostAuthGuard();
        for (var i = 0; i < 5; i++) guard.RecordFailure("111");
        Assert.True(guard.IsBlocked("111", out var reason));
        Assert.NotEmpty(reason);
        Assert.False(guard.IsBlocked("222", out _));

        // Başarı yalnız o izleyicinin kaydını siler; hatalar toplamda sayılmaya devam eder.
        guard.RecordSuccess("111");
        // RecordSuccess cleared the failure count for 111.
        Assert.False(guard.IsBlocked("111", out _));
        // Fifteen failures spread over new IDs bring the total to twenty (5 + 15), which blocks
        // even an ID never seen before; the earlier success did not reset the total.
        for (var i = 0; i < 15; i++) guard.RecordFailure("viewer" + i);
        Assert.True(guard.IsBlocked("333", out _));
    }

    [Fact]
    public void ColorConversion_RoundTripsThroughNv12()
    {
        const int w = 4, h = 2;
        // Eight pixels of one solid colour, written in B, G, R, A byte order.
        byte[] bgra = [.. Enumerable.Repeat<byte[]>([200, 100, 50, 255], w * h).SelectMany(p => p)];
        // NV12 holds a full-size luma plane plus half as much interleaved chroma: 4 × 2 × 3 / 2 =
        // 12 bytes.
        var nv12 = new byte[w * h * 3 / 2];
        ColorConverter.BgraToNv12(bgra, w * 4, w, h, nv12);
        var back = new byte[w * h * 4];
        // Nv12ToBgra reads through a raw pointer, so the array is pinned to stop the GC moving it,
        // and the pin is released in finally.
        var handle = GCHandle.Alloc(nv12, GCHandleType.Pinned);
        try { ColorConverter.Nv12ToBgra(handle.AddrOfPinnedObject(), w, h, w, h, back); }
        finally { handle.Free(); }
        // The trip through YUV loses a little precision, so each byte, alpha included, may be off
        // by up to 4.
        for (var i = 0; i < bgra.Length; i++)
            Assert.InRange(back[i] - bgra[i], -4, 4);
    }
}
