using System.Windows;

namespace ALVEZO.GoogleCertificate.Burner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
