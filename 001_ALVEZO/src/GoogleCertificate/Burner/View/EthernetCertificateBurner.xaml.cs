/*
 * Drives a certificate burn over SSH from a WPF control. The constructor fills the device list
 * from embedded resource names, and the burn button starts Run on a worker thread, one at a time,
 * guarded by runThread. Run extracts the key file, waits up to a minute for the host to answer,
 * connects, loads the command set, puts the chosen device's encrypted key into the "certificate"
 * parameter and executes everything. Its finally block removes the key file, disconnects and
 * clears runThread. Log lines from this control and from AvatarConnection are marshalled to the UI
 * thread into logMessages, which the log list shows.
 */
using ALVEZO.Avatar.Model;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;

namespace ALVEZO.GoogleCertificate.Burner.View
{
    /// <summary>
    /// Interaction logic for EthernetCertificateBurner.xaml
    /// </summary>
    public partial class EthernetCertificateBurner : UserControl
    {
        private string device = string.Empty;
        /// <summary>
        /// Shared by every run; OnMessage is wired once in the constructor, and HostName is
        /// overwritten on each burn click.
        /// </summary>
        private AvatarConnection connection;

        private ObservableCollection<string> logMessages;
        private bool suppressMessages;
        /// <summary>
        /// Non-null while a burn is in progress; burn_Click refuses to start another until Run's
        /// finally block sets it back to null.
        /// </summary>
        private Thread runThread;

        public EthernetCertificateBurner()
        {
            InitializeComponent();

            this.logMessages = new ObservableCollection<string>();
            log.ItemsSource = this.logMessages;

            connection = new AvatarConnection();
            // Routes connection events to the two-argument LogMessage, which prefixes the message
            // category.
            connection.OnMessage += LogMessage;

            // We need to populate the devices using the encyrpted certs that we have baked into the build as embedded resources
            string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (var resource in resources)
            {
                string name = resource;
                // Only resources containing this suffix name a device; e.g.
                // ALVEZO.GoogleCertificate.Burner.Certificate.Foo.key.encrypted becomes Foo after
                // cutting the suffix and keeping what follows the last dot.
                int start = resource.IndexOf(".key.encrypted");
                if (start >= 0)
                {
                    name = resource.Substring(0, start);
                    start = name.LastIndexOf(".");
                    // A device name that itself contains a dot keeps only its last segment here.
                    name = name.Substring(start+1);
                    devices.Items.Add(name);
                }
            }

            // Nothing is selected yet, so the burn button starts disabled.
            ReviewControls();
        }

        public void Window_Closing()
        {
            Thread thread = runThread; // Run clears the field when it ends
            if (thread != null)
            {
                // Stops a burn in progress when the window closes; Run's finally block still
                // removes the key file and disconnects.
                thread.Abort();
            }
        }

        private void LogMessage(string message)
        {
            // Without a WPF application the message is dropped; Invoke blocks the calling worker
            // thread until the UI thread has added the lines.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // the message may have multiple lines - add them individually so we get them in the correct order on screen
                        char[] separator = { '\n' };
                        // E.g. "a\nb\n" gives two entries added separately, while "a\n" gives one,
                        // so the original text is added unchanged with its newline.
                        string[] multiline = message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        if (multiline.Count() > 1)
                        {
                            for (int i = 0; i < multiline.Count(); ++i)
                            {
                                logMessages.Add(multiline[i]);
                            }
                        }
                        else
                        {
                            logMessages.Add(message);
                        }
                        this.UpdateLayout();
                }));
            }
        }

        private void LogMessage(object sender, AvatarConnectionMessageEventArgs e)
        {
            if (this.suppressMessages == false)
            {
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // Prefixes the category, e.g. "Error: Session not connected"; the nested
                        // Invoke runs at once because this code is already on the UI thread.
                        LogMessage(e.MessageType.ToString() + ": " + e.Message);
                        // Keeps the newest line visible after the add above.
                        log.ScrollIntoView(log.Items[this.logMessages.Count - 1]);
                    }));
                }
            }
        }

        /// <summary>
        /// Called on construction and on each selection change.
        /// </summary>
        private void ReviewControls()
        {
            // enable the burn button only if there is a device selected
            this.burn.IsEnabled = (devices.SelectedIndex > -1);
        }

        private void Run()
        {
            try
            {
                // Writes the private key next to the assembly so WinSCP can read it from disk; the
                // finally block deletes it again.
                connection.ExtractPPKFile();

                // Rejects host text that is not an IP address and rewrites HostName to its parsed
                // form before it is logged.
                if (connection.ValidateConnectionDetails() == true)
                {
                    LogMessage("WAITING TO CONNECT " + connection.HostName);
                    // Polls test connections for at most one minute, covering a device still
                    // booting, then drops any session before the real Connect.
                    if (connection.WaitConnection(new TimeSpan(0, 1, 0)) == true)
                    {
                        if (connection.Connect() == true)
                        {
                            LogMessage("CONNECTED " + connection.HostName);

                            AvatarConnectionCommands commands = new AvatarConnectionCommands(connection);
                            commands.Load(null);

                            if (System.Windows.Application.Current != null)
                            {
                                // Run is on a worker thread, so the selection is read through the
                                // dispatcher; device keeps its earlier value if there is no
                                // Application.
                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    device = (string)devices.SelectedValue;
                                }));
                            }

                            // Drops any " (" suffix, e.g. "Foo (x)" becomes "Foo", so the name
                            // matches the resource naming scheme below.
                            int pos = device.IndexOf(" (");
                            if (pos > -1)
                            {
                                device = device.Substring(0, pos);
                            }

                            // find the cert embedded resource ...
                            var assembly = Assembly.GetExecutingAssembly();
                            // Same naming scheme the constructor parsed, so a listed device maps
                            // back to its resource.
                            string resource = "ALVEZO.GoogleCertificate.Burner.Certificate." + device + ".key.encrypted";
                            string certstring = string.Empty;
                            Stream fileStream = assembly.GetManifestResourceStream(resource);
                            // A missing resource gives null rather than an exception; it is
                            // reported below and no commands are executed.
                            if (fileStream != null)
                            {
                                using (var reader = new StreamReader(fileStream))
                                {
                                    certstring = reader.ReadToEnd();
                                }
                                // If no parameter is named "certificate", the commands still
                                // execute without the key text.
                                AvatarConnectionParameter parameter = (from p in commands.Parameters where p.Name == "certificate" select p).FirstOrDefault();
                                if (parameter != null)
                                {
                                    parameter.Value = certstring;           // replace the placeholder with our cert
                                }
                                commands.ExecuteAll();          // go do everything
                            }
                            else
                            {
                                LogMessage("Error: Unable to locate encrypted key for " + device);
                            }
                        }
                    }
                    else
                    {
                        LogMessage("UNABLE TO CONNECT TO DEVICE");
                    }
                }
                else
                {
                    LogMessage("INVALID CONNECTION DETAILS");
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the finally block still cleans up.
                LogMessage("EXCEPTION :" + e.Message);
            }
            finally
            {
                // Runs on success, failure and abort, in this order: delete the key file, close
                // the session, then free runThread so a new burn can start.
                connection.RemovePPKFile();
                connection.Disconnect();
                LogMessage("DISCONNECTED");
                this.runThread = null;
            }
        }

        private void burn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.runThread == null)
            {
                // Clears the previous run's log before the new one starts.
                this.logMessages.Clear();
                // Host text is read here on the UI thread, since Run does not touch the text box.
                this.connection.HostName = this.ipAddress.Text;
                this.runThread = new Thread(new ThreadStart(this.Run));
                this.runThread.Start();
            }
        }

        private void abort_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Thread thread = this.runThread; // Run clears the field when it ends
            if (thread != null)
            {
                // Aborting lands in Run's finally block, which cleans up and clears runThread.
                thread.Abort();
            }
        }

        private void devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ReviewControls();
        }
    }
}
