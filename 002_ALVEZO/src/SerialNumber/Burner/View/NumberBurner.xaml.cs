using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ALVEZO.Avatar.Model;
using ALVEZO.SerialNumber.Burner.Communications;
using ALVEZO.SerialNumber.Burner.Model;

namespace ALVEZO.SerialNumber.Burner.View
{
	/// <summary>
	/// Interaction logic for NumberBurner.xaml
	/// </summary>
	public partial class NumberBurner : UserControl
	{
		private MainWindow mainWindow;
		private RS232Connection connection;
		private Thread runThread;
		private string nextSerialNumber = string.Empty;
		private string nextMACAddress = string.Empty;

		public NumberBurner()
		{
			InitializeComponent();
			burn.IsEnabled = false;
		}

		/// <summary>
		/// Gets/sets the main window, which has filled the port and baud rate lists by then
		/// </summary>
		public MainWindow MainWindow
		{
			get
			{
				return mainWindow;
			}
			set
			{
				mainWindow = value;
				comPort.ItemsSource = RS232Connection.ComPorts;
				baudRate.ItemsSource = RS232Connection.BaudRates;
				baudRate.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Ends a running burn and disconnects
		/// </summary>
		public void Closing()
		{
			Thread thread = runThread; // Run clears the field when it ends
			if(thread != null)
			{
				thread.Abort();
				runThread = null;
			}
			if(connection != null)
			{
				connection.Disconnect();
			}
		}

		/// <summary>
		/// Shows the message on the progress line
		/// </summary>
		public void LogMessage(string message)
		{
			if(Application.Current != null)
			{
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					progress.Content = message;
				}), null);
			}
		}

		/// <summary>
		/// Shows how many numbers remain this month and the next serial number and MAC address to burn
		/// </summary>
		public void Populate()
		{
			string MY = DataFile.GetInstance().MY;
			Tuple<int, int, int> available = DataFile.GetCurrentAvailableStartEnd(MY);
			remaining.Content = available == null ? string.Empty : available.Item3.ToString();

			// GetNextMatch reads on from the current position, and SetBurntDate writes where it stops
			DataFile.Reset();
			Tuple<string, string> next = DataFile.GetNextMatch(MY);
			nextSerialNumber = next == null ? string.Empty : next.Item1;
			nextMACAddress = next == null ? string.Empty : next.Item2;
			serialNumber.Content = nextSerialNumber;
			macAddress.Content = nextMACAddress;
			burn.IsEnabled = next != null && runThread == null;
		}

		private void burn_Click(object sender, RoutedEventArgs e)
		{
			if(runThread == null)
			{
				burn.IsEnabled = false;
				connection = new RS232Connection()
				{
					ComPort = comPort.SelectedItem as ComPort,
					BaudRate = baudRate.SelectedItem as BaudRate
				};
				connection.OnMessage += MainWindow.LogMessage;
				runThread = new Thread(new ThreadStart(Run));
				runThread.Start();
			}
		}

		/// <summary>
		/// Burns the shown serial number and MAC address over the serial console
		/// </summary>
		private void Run()
		{
			try
			{
				if(connection.WaitConnection(new TimeSpan(0, 1, 0)))
				{
					AvatarConnectionCommands commands = new AvatarConnectionCommands(connection);
					commands.Load(null);
					commands.Parameters.First(p => p.Name == "serialNumber").Value = nextSerialNumber;
					commands.Parameters.First(p => p.Name == "macAddress").Value = nextMACAddress;
					commands.ExecuteAll();

					if(commands.RunState == AvatarConnectionRunState.Success)
					{
						DataFile.SetBurntDate();
						MainWindow.LogMessage("Burnt serial number " + nextSerialNumber);
					}
					else
					{
						MainWindow.LogMessage("Burn failed (" + commands.ErrorCode + ")");
					}
				}
				else
				{
					MainWindow.LogMessage("Unable to connect to the device");
				}
			}
			catch(Exception ex)
			{
				MainWindow.LogMessage("EXCEPTION :" + ex.Message);
			}
			finally
			{
				connection.Disconnect();
				runThread = null;
			}

			// not reached when the burn is aborted, as the window is closing
			if(Application.Current != null)
			{
				Application.Current.Dispatcher.Invoke(new Action(Populate));
			}
		}
	}
}
