using System.Windows;

namespace SolarLauncher
{
    public partial class App : Application
    {
    }
}
