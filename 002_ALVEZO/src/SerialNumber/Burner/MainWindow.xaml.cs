/*
 * Sets up the main window and the services it shares with its views. At start it adds a 115200
 * baud rate, fills the RS232 port list, and makes sure the WinSCP executable and .NET assembly sit
 * next to the program by extracting any that are missing from embedded resources. It then loads
 * the assembly and hooks assembly resolution so that any later request for WinSCP gets that loaded
 * copy. Log text from any thread is marshalled onto the UI dispatcher, added to an observable list
 * and passed on to the burner view. The allocate view shows or hides the burner tab, which is
 * populated each time it is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using ALVEZO.SerialNumber.Burner.Model;
using ALVEZO.SerialNumber.Burner.Communications;
using ALVEZO.SerialNumber.Burner.View;

namespace ALVEZO.SerialNumber.Burner
{
    /// <summary>
    /// Each entry is stamped with the local time at which it is created, not the time it is shown.
    /// </summary>
    public class LogMessage
    {
        public LogMessage(string message)
        {
            this.Time = DateTime.Now;
            this.Message = message;
        }

        public DateTime Time { get; private set; }
        public string Message { get; private set; }
    }

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Set when LoadEmbeddedResources has to write at least one of the two files to disk.
		/// </summary>
		private bool deleteFiles = false;

		public MainWindow()
		{
			InitializeComponent();
			this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
			Communications.RS232Connection.BaudRates.Add(new Communications.BaudRate(115200));
			Communications.ComPort.InitialisePorts();
			Communications.RS232Connection.ComPorts = Communications.ComPort.Ports;
			// This call must come before any code touches WinSCP types, because it installs the
			// resolver that supplies them.
			LoadEmbeddedResources();

			LogMessages = new ObservableCollection<LogMessage>();

			// The Opened handler and the views' MainWindow references are all in place before
			// openFileView.Open() runs.
			Model.DataFile.GetInstance().Opened += new EventHandler(DataFile_Opened);
			allocateView.MainWindow = this;
			burnerView.MainWindow = this;
			this.openFileView.Open();
		}

		public string DirectoryName { get; private set; }
		public ObservableCollection<LogMessage> LogMessages { get; set; }

		public void ShowBurnerTab(bool visible)
		{
			if(visible)
			{
				burnerTab.Visibility = System.Windows.Visibility.Visible;
				return;
			}
			// The allocate tab is selected first so that the burner tab is not left selected while
			// hidden.
			tabControl.SelectedItem = allocateTab;
			burnerTab.Visibility = System.Windows.Visibility.Hidden;
		}
		private Assembly WinSCPDll { get;set;}
		/// <summary>
		/// Any assembly name starting with "WinSCP" gets the copy loaded by LoadEmbeddedResources;
		/// other names get null, so normal resolution failure applies.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
    		Assembly ret = null;
			if(args.Name.StartsWith("WinSCP"))
			{
				ret = WinSCPDll;
			}
			return ret;
		}


		private void DataFile_Opened(object sender, EventArgs e)
		{
    
		}

 		private void LoadEmbeddedResources()
		{
			Assembly currentAssembly = Assembly.GetExecutingAssembly();
			string resource = String.Empty;
			string appName = currentAssembly.FullName.Substring(0, currentAssembly.FullName.IndexOf(","));
			FileInfo fileInfo = new FileInfo(currentAssembly.Location);
			DirectoryName = fileInfo.DirectoryName;

			string ns = appName + ".WinSCP";

			foreach (string filename in new string[]{"WinSCP.exe", "WinSCPnet.dll"})
			{
				// A file that already exists on disk is kept as it is and is not overwritten.
				if (!File.Exists(DirectoryName  + @"\"+ filename))
				{
					resource = ns + "." + filename;
					Stream stream = currentAssembly.GetManifestResourceStream(resource);
					stream.Seek(0, SeekOrigin.Begin);

					FileStream fs = new FileStream(DirectoryName  + @"\" + filename, FileMode.CreateNew);
					stream.CopyTo(fs);
					fs.Flush();
					fs.Close();
					deleteFiles = true;
				}
			}
			WinSCPDll = Assembly.LoadFile(DirectoryName + @"\WinSCPnet.dll");
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
		}

		public void LogMessage(string message)
		{

			// With no running Application, the message is dropped.
			if(Application.Current != null)
			{
				// Invoke blocks the caller until the UI thread has added the entries.
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{ 
					// Lines are added in reverse, so "a\nb\nc" adds c, b, a, and the burner view
					// then receives "a". A message with one non-empty line is added unchanged.
					string[] lines = message.Split(new char[]{'\n'}, StringSplitOptions.RemoveEmptyEntries);
					if(lines.Count() > 1)
					{
						for(int i = lines.Count() - 1; i >= 0; i--)
						{
							LogMessages.Add(new LogMessage(lines[i]));                               
						}
					}
					else
					{
						LogMessages.Add(new LogMessage(message));
					}
					burnerView.LogMessage(LogMessages[LogMessages.Count - 1].Message);
					this.UpdateLayout();					
				}), null);
			}
		}
        public void LogMessage(object sender, Avatar.Model.AvatarConnectionMessageEventArgs e)
        {
            LogMessage(e.Message);
        }

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged bubbles up from nested selectors, so only changes raised by a
			// TabControl are handled here.
			if(e.Source is TabControl && e.AddedItems.Count > 0 && e.AddedItems[0] == burnerTab)
			{
				((NumberBurner)burnerTab.Content).Populate();
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			Model.DataFile.Close();
			burnerView.Closing();
			// Closing is never cancelled.
			e.Cancel = false;
		}
	}

}
