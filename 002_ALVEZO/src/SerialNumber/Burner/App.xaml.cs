using System.Windows;

namespace ALVEZO.SerialNumber.Burner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
