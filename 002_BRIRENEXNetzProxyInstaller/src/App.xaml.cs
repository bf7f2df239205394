using System.Windows;

namespace BRIRENEX.NetzProxy.Installer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
