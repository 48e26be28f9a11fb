/*
 * Builds the main window: it shows the assembly version in the title label, fills the shared
 * static baud-rate and port lists, and creates one serial connection. The burner view receives
 * that connection, and its handlers are wired to the connection's connect and message events. On
 * closing, the steps run in reverse: polling stops, handlers are removed, the link is dropped and
 * the Ethernet view is told to close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ALVEZO.GoogleCertificate.Burner.Communications;
using ALVEZO.GoogleCertificate.Burner.Messages;
using System.Timers;
using System.Reflection;
using System.Windows.Threading;
using ALVEZO.GoogleCertificate.Burner.View;

namespace ALVEZO.GoogleCertificate.Burner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private RS232Connection connection;

        public MainWindow()
        {
            InitializeComponent();

            Assembly assembly = Assembly.GetExecutingAssembly();
            this.appNameVersion.Content = "Google Certificate Burner (" + assembly.GetName().Version.ToString() + ")";

            // BaudRates and ComPorts are static, so they are filled before the connection is
            // created and handed to the view, which binds its combo boxes to them.
            RS232Connection.BaudRates.Add(new BaudRate(115200));
            ComPort.InitialisePorts();
            
            RS232Connection.ComPorts = ComPort.Ports;             

            this.connection = new RS232Connection();
            this.burnerView.Connection = this.connection;
            this.connection.OnConnected += new EventHandler(this.burnerView.Connection_OnConnected);
            this.connection.OnMessageReceived += new RS232Connection.AvatarMessageReceivedEventHandler(this.burnerView.MessageReceivedEventHandler);
        }

      private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
      {
        // Turning polling off first keeps the port timer from reconnecting while the link is torn
        // down; the setter also clears the view's connection.
        this.burnerView.CheckConnection = false;

        this.connection.OnConnected -= new EventHandler(this.burnerView.Connection_OnConnected);
        this.connection.OnMessageReceived -= new RS232Connection.AvatarMessageReceivedEventHandler(this.burnerView.MessageReceivedEventHandler);
        this.connection.Disconnect();
        this.connection = null;
        this.ethernetBurnerView.Window_Closing();

        e.Cancel = false;
      }

    }
}
