using System.Windows;

namespace RemoteDesk.App;

/// <summary>--machine-settings: makine ayarlarını (gözetimsiz şifre, pano/dosya) düzenler.</summary>
public sealed class MachineSettingsWindow : Window
{
    public static bool IsElevated => throw new NotImplementedException();
    public MachineSettingsWindow() => throw new NotImplementedException();
}
