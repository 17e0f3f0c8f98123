using System.Windows;

namespace VPNRakyat.Windows;

public partial class App : Application
{
}
