using System.Security.Cryptography;
using System.Windows;
using RemoteDesk.App.Net;

namespace RemoteDesk.App;

/// <summary>Uzak bilgisayarın ekranı: izleyici oturumunun penceresi.</summary>
public sealed class RemoteWindow : Window
{
    /// <summary>Ana pencerenin Bağlan düğmesi: ID'ye bağlanır, oturumu bu pencerede açar.</summary>
    public static void Connect(Window owner, ServerConnection server, AppSettings settings, ECDsa identity,
        string targetId, string password) => throw new NotImplementedException();
}
