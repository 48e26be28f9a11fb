/*
 * Hosts the update window. On construction it copies the embedded WinSCP executable and .NET
 * library next to the program when they are absent, loads that library and hands it to the
 * runtime's assembly resolution, and loads a splash logo from embedded resources. It then creates
 * the log list, an AvatarConnection whose messages feed LogMessage, and a command set for that
 * connection. LogMessage moves every log entry onto the application dispatcher, appends it to
 * LogMessages and forwards the newest entry to upgradeView, which also receives the window's
 * closing notification.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using ALVEZO.Avatar.Model;

namespace ALVEZO.Update
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to true when LoadEmbeddedResources writes at least one WinSCP file that did not
        /// already exist next to the executable.
        /// </summary>
        private bool deleteFiles;

        public MainWindow()
        {
            InitializeComponent();
          
            this.Title = "ALVEZO.Update (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")";
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            // Runs before the connection and commands are created, so the WinSCP library is loaded
            // and the resolve handler is registered first.
            LoadEmbeddedResources();
             // Must exist before the connection's message event is hooked up and LoadCommands
             // runs, since LogMessage appends to this collection.
             LogMessages = new ObservableCollection<LogMessage>();
             Connection = new AvatarConnection();
             Connection.OnMessage += new AvatarConnectionMessageEventHandler(LogMessage);
             LoadCommands();

             this.upgradeView.MainWindow = this;
            
        }

        public AvatarConnection Connection { get; private set; }
        
        public AvatarConnectionCommands Commands { get; private set; }

        public string DirectoryName { get; private set; }

        public System.Collections.ObjectModel.ObservableCollection<LogMessage> LogMessages { get; set; }
        
        public BitmapImage Logo { get; private set; }

        public void LogMessage(string message)
        {
            if (System.Windows.Application.Current != null)
            {
                // Invoke blocks the caller until the entry is added, so messages raised on other
                // threads reach the collection one at a time on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Empty entries are dropped, so "a\n\nb\n" yields two pieces.
                    string[] splitMsgs = message.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitMsgs.Count() > 1)
                    {
                        // Multi-line messages are added last line first: "a\nb" adds "b" then "a",
                        // so the entry forwarded below is the first line.
                        for (int index = splitMsgs.Count() - 1; index >= 0; index--)
                        {
                            LogMessages.Add(new LogMessage(splitMsgs[index]));
                        }
                    }
                    else
                    {
                        // A single piece, or no piece for an empty message, stores the original
                        // text unchanged, including any trailing newline.
                        LogMessages.Add(new LogMessage(message));
                    }
                    this.upgradeView.LogMessage(LogMessages[LogMessages.Count - 1].Message);
                    UpdateLayout();
                }));
            }
        }

        private Assembly WinSCPDll { get; set; }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly value = null;
            // Any requested name beginning with "WinSCP" gets the library loaded from disk; other
            // names return null, so resolution fails as it would without this handler.
            if (args.Name.StartsWith("WinSCP"))
            {
                value = WinSCPDll;
            }
            return value;
        }

        private void LoadCommands()
        {
            LogMessage("Loading command set");
            Commands = new ALVEZO.Avatar.Model.AvatarConnectionCommands(this.Connection);
            if (Commands.Load(null))
            {
                LogMessage("Commands loaded from " + Commands.CommandPath);
            }
            else
            {
                LogMessage("Unable to load commands from " + Commands.CommandPath);
            }
        }

        private void LogMessage(object sender, AvatarConnectionMessageEventArgs e)
        {
            LogMessage(e.Message);
        }

        private void LoadEmbeddedResources()
        {
            string resourceName = string.Empty;
            System.IO.Stream stream = null;
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            // The simple name is the text before the first comma, e.g. "ALVEZO.Update,
            // Version=..." gives "ALVEZO.Update".
            string namespacePath = myAssembly.FullName.Substring(0, myAssembly.FullName.IndexOf(","));
            FileInfo info = new FileInfo(myAssembly.Location);
            DirectoryName = info.DirectoryName;
            string section = namespacePath + ".WinSCP";

            // copy the embedded WinSCP files next to the executable when they are missing
            foreach (string file in new string[] { "WinSCP.exe" , "WinSCPnet.dll"})
            {
                // Existing files are kept as they are; CreateNew below would throw if the file
                // appeared in between.
                if (!File.Exists(DirectoryName + "\\" + file))
                {
                    resourceName = section + "." + file;
                    stream = myAssembly.GetManifestResourceStream(resourceName);
                    stream.Seek(0, SeekOrigin.Begin);
                    FileStream f = new FileStream(DirectoryName + "\\" + file, FileMode.CreateNew);
                    stream.CopyTo(f);
                    f.Flush();
                    f.Close();
                    this.deleteFiles = true;
                }                
            }

            // Loaded from the directory whether the file was just extracted or already present, so
            // CurrentDomain_AssemblyResolve can return it.
            WinSCPDll = System.Reflection.Assembly.LoadFile(DirectoryName + "\\WinSCPnet.dll");
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            section = namespacePath + ".images";
            resourceName = section + ".AlvezoSplashScreen.png";
            stream = myAssembly.GetManifestResourceStream(resourceName);
            // When the image resource is missing, Logo stays null.
            if (stream != null)
            {
                stream.Seek(0, SeekOrigin.Begin);
                Logo = new BitmapImage();
                Logo.BeginInit();
                Logo.StreamSource = stream;
                // OnLoad reads the whole stream at EndInit, and Freeze makes the image read-only
                // so it can be shared across threads.
                Logo.CacheOption = BitmapCacheOption.OnLoad;
                Logo.EndInit();
                Logo.Freeze();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Hands the closing notification to the upgrade view; the close itself is not
            // cancelled here.
            this.upgradeView.Closing();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }
    }
}
