using System.Windows;

namespace DeviceManager
{
    public partial class App : Application
    {
    }
}
