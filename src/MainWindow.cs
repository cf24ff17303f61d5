using System.Windows;

namespace RemoteDesk.App;

public sealed class MainWindow : Window
{
    public MainWindow(AppSettings settings) => throw new NotImplementedException();
}
