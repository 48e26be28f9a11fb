/*
 * Drives a certificate-burning session with a board over a serial link. A one-second port timer
 * watches for the last-used port and reconnects through the same click handler the user presses.
 * Once connected, a one-second login timer sends prompt requests until the board answers. Incoming
 * lines arrive on another thread, are marshalled to the UI thread and logged, and each shell
 * prompt moves ProcessingStage one step through copy certificate, stop stream SDK, install private
 * key and tidy-and-restart, sending the matching command. The log list shows loggerMessages
 * through a filtered view, and the same filter decides which entry the login timer treats as the
 * latest.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ALVEZO.GoogleCertificate.Burner.Communications;
using System.Collections.ObjectModel;
using ALVEZO.GoogleCertificate.Burner.Messages;
using System.Timers;
using System.Reflection;

namespace ALVEZO.GoogleCertificate.Burner.View
{
    /// <summary>
    /// Interaction logic for CertificateBurner.xaml
    /// </summary>
    public partial class CertificateBurner : UserControl
    {
      /// <summary>
      /// Holds every line received or generated; the log list shows it only through the filtered
      /// view in messages.
      /// </summary>
      private ObservableCollection<string> loggerMessages;
      private CollectionViewSource messages;
      private RS232Connection connection;

      public CertificateBurner()
      {
          InitializeComponent();

          // System.Timers callbacks run off the UI thread, which is why the handlers below go
          // through the dispatcher before touching controls.
          this.comPortTimer = new System.Timers.Timer(1000);
          this.comPortTimer.Elapsed += new ElapsedEventHandler(this.ComPortTimer_Elapsed);

          // Timer to be started once connected - we're waiting for the board name in the prompt
          this.loginTimer = new Timer(1000);
          this.loginTimer.Elapsed += new ElapsedEventHandler(this.LoginTimer_Elapsed);

          // Setting this through the property starts the port timer, so it must come after the
          // timer is created.
          this.CheckConnection = true;

          string[] resourceList = Assembly.GetExecutingAssembly().GetManifestResourceNames();

          foreach (string resource in resourceList)
          {
            // Device names come from embedded resources ending in .key.encrypted: for
            // A.B.dev1.key.encrypted, cutting at the suffix leaves A.B.dev1, and the text after
            // the last dot, dev1, goes into the devices list.
            string devResource = resource;
            int devPos = resource.IndexOf(".key.encrypted"); // only private key in resources so this *should* be unique
            if (devPos >= 0)
            {
              devResource = resource.Substring(0, devPos);
              devPos = devResource.LastIndexOf(".");
              devResource = devResource.Substring(devPos + 1);
              this.devices.Items.Add(devResource);
            }
          }

          // The log collection must exist before SetUpFilter makes it the source of the view.
          loggerMessages = new ObservableCollection<string>();

          SetUpFilter();          
      }

      public bool CheckConnection 
      {
        get { return this.checkConnection; }
        set 
        {
          this.checkConnection = value;
          if (value == true)
          {
            this.comPortTimer.Start();
          }
          else
          {
            // Turning checking off detaches the connection and discards the port timer, which is
            // what happens when the window closes.
            this.Connection = null;
            this.comPortTimer.Stop();
            this.comPortTimer = null;
          }
        }
      }

      public RS232Connection Connection
      {
         get { return this.connection; }
          set
          {
            // Unsubscribing from the old connection before replacing it stops a discarded
            // connection from calling back into this view; assigning null only detaches.
            if (this.connection != null)
            {
              this.connection.OnDisconnected -= new EventHandler(Connection_OnDisconnected);
            }
              
            this.connection = value;
            if (this.connection != null)
            {
              this.connection.OnDisconnected += new EventHandler(Connection_OnDisconnected);
              // Initialise binds the baud-rate and port lists, so they are bound only once a
              // connection has been assigned.
              this.Initialise();
            }
          }
      }

      public void Connection_OnConnected(object sender, EventArgs e)
      {
        // Raised from the connection's thread, this runs synchronously on the UI thread and resets
        // the session: a fresh log, no validation errors, stage Login, and the login timer started
        // to draw out the first prompt.
        Application.Current.Dispatcher.Invoke((Action)(() =>
          {
              this.connecting = false;
              // connect_Click hid the button and locked the port and rate while connecting
              this.connect.Visibility = Visibility.Visible;
              this.comPort.IsEnabled = true;
              this.baudRate.IsEnabled = true;
              this.ReviewControls();
              this.loginTimer.Start();
              this.loginAttempt = 0;
              this.ProcessingStage = ProcessingStage.Login;
              this.validationMessage = string.Empty;
              this.certificateGenerated = false;  
              this.loggerMessages.Clear();
              this.loggerMessages.Add("Connected");
          }));

      }

      public void MessageReceivedEventHandler(object sender, AvatarMessageEventArgs e)
      {
        Application.Current.Dispatcher.Invoke((Action)(() => 
        { 
          // HandleMessage runs on the UI thread because it touches the log and the devices list.
          this.HandleMessage(e.Message);
        }));
      }
 
      void Connection_OnDisconnected(object sender, EventArgs e)
      {
        // comes back on separate thread so need this to access WPF controls
        if (Application.Current != null)
        {
          // The null check skips the UI work when there is no current application.
          Application.Current.Dispatcher.Invoke((Action)(() =>
          {
            this.ReviewControls();
            this.loginTimer.Stop();
            this.ProcessingStage = ProcessingStage.Disconnected;
            this.loggerMessages.Add("Disconnected");
          }));
        }
      }

      private void HandleMessage(AvatarMessage message)
      {
        string messageString = message.Message;
        // Every line is logged before it is parsed, so unrecognised output is kept and shows up
        // when the filter is turned off.
        this.loggerMessages.Add(message.Message);

        string deviceName = string.Empty;
       
        
        // A login prompt ends the login retries. For 'board login:', pos is 6 and Substring(0, 5)
        // gives 'board', dropping the separating character. The handler then sends a login attempt
        // followed by five prompt requests.
        int pos = messageString.IndexOf("login:");
        if (pos > -1)
        {
          // have logged in
          this.loginTimer.Stop();

          // try to retrieve the name
          deviceName = pos > 0 ? messageString.Substring(0, pos - 1) : string.Empty;

          Application.Current.Dispatcher.Invoke((Action)(() =>
              {
                this.loggerMessages.Add("Logging In to " + deviceName);
              }));
          
          Connection.Send(new AvatarMessage(AvatarMessageType.TryLogin));
          Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
          Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
          Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
          Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
          Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));

        }
        else if (messageString.StartsWith("root@") && messageString.EndsWith(":~#"))
        {
          // prompt
          this.loginTimer.Stop(); // not sure whether this is necessary

          // For 'root@board:~#', pos is 10, so Substring(5, 5) yields 'board'.
          pos = messageString.IndexOf(":~#");
          deviceName = messageString.Substring(5, pos - 5);

          // lagging behind so empty the queue
          switch (this.ProcessingStage)
          {
            case ProcessingStage.Login:
            case ProcessingStage.CopyCertificate:
              this.certificateGenerated = false;

              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              AvatarMessage copyCertificateMessage = new AvatarMessage(AvatarMessageType.CopyCertificate);
              // The copy command carries the device chosen in the devices list.
              copyCertificateMessage.Device = (string)this.devices.SelectedValue;
              Connection.Send(copyCertificateMessage);
              this.ProcessingStage = ProcessingStage.StopStreamSDK;
              break;
            case ProcessingStage.StopStreamSDK:

              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              AvatarMessage stopStreamSDKMessage = new AvatarMessage(AvatarMessageType.StopStreamSDK);
              Connection.Send(stopStreamSDKMessage);
              this.ProcessingStage = ProcessingStage.InstallPrivateKey;
              break;
            case ProcessingStage.InstallPrivateKey:

              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              AvatarMessage installPrivateKey = new AvatarMessage(AvatarMessageType.InstallPrivateKey);
              Connection.Send(installPrivateKey);
              this.ProcessingStage = ProcessingStage.TidyAndRestart;

              break;
            case ProcessingStage.TidyAndRestart:

              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              Connection.Send(new AvatarMessage(AvatarMessageType.GetPrompt));
              AvatarMessage tidyAndRestart = new AvatarMessage(AvatarMessageType.TidyAndRestart);
              Connection.Send(tidyAndRestart);
              this.ProcessingStage = ProcessingStage.Complete;

              break;

            // Complete reports only after 'Starting nSDK components' has been seen; a prompt
            // before that leaves the stage unchanged, so a later prompt is checked again.
            case ProcessingStage.Complete:

              if (this.certificateGenerated)
              {
                
                if (!string.IsNullOrEmpty(this.validationMessage))
                {
                  Application.Current.Dispatcher.Invoke((Action)(() =>
                  {

                    this.loggerMessages.Add("ERRORS " + Environment.NewLine + this.validationMessage);
                    // Selecting the last row and forcing a layout pass lets WPF generate its
                    // container so the entry can be coloured and scrolled into view; if no
                    // container is produced, the styling is skipped.
                    this.log.SelectedIndex = this.log.Items.Count - 1;
                    this.UpdateLayout();
                    object selectedItem = this.log.SelectedItem;
                    ListViewItem listViewItem = (ListViewItem)this.log.ItemContainerGenerator.ContainerFromItem(selectedItem);
                    if (listViewItem != null)
                    {
                      listViewItem.Foreground = new SolidColorBrush(Colors.Maroon);
                      this.log.ScrollIntoView(listViewItem);
                    } 
                  }));
                }
                else
                {
                  Application.Current.Dispatcher.Invoke((Action)(() =>
                  {
                    this.loggerMessages.Add("SUCCESS Burning complete" + Environment.NewLine);
                    this.log.SelectedIndex = this.log.Items.Count - 1;
                    this.UpdateLayout();
                    object selectedItem = this.log.SelectedItem;
                    ListViewItem listViewItem = (ListViewItem)this.log.ItemContainerGenerator.ContainerFromItem(selectedItem);
                    if (listViewItem != null)
                    {
                      listViewItem.FontWeight = FontWeights.Bold;
                      listViewItem.Foreground = new SolidColorBrush(Colors.Black);
                      this.log.ScrollIntoView(listViewItem);
                    }
                  }));
                }
                // disconnect to prevent messages intefering with any external app
                this.ProcessingStage = ProcessingStage.Disconnect;
              }
              break;
          }
        }
        else if (messageString.IndexOf("Starting nSDK components") >= 0)
        {
          // Seeing this text is what lets the Complete stage report a result on the next prompt.
          this.certificateGenerated = true;
        }
      }

      private ProcessingStage ProcessingStage { get; set; }

      private void Initialise()
      {
          // Without a connection the combo boxes stay unbound, but the button state is still
          // refreshed.
          if (connection != null)
          {
            baudRate.ItemsSource = RS232Connection.BaudRates;
            baudRate.SelectedIndex = 0;

            comPort.ItemsSource = RS232Connection.ComPorts;
          }
        ReviewControls();
      }

      private void ReviewControls()
      {
        // The button stays disabled until a connection object exists and a device is chosen;
        // otherwise its label shows connected, connecting or idle.
        if (connection != null && devices.SelectedIndex > -1)
        {
          if (Connection.Connected)
          {
            this.connect.Content = "Disconnect";
            this.connect.IsEnabled = true;
          }
          else if (this.connecting)
          {
            this.connect.Content = "Connecting";
            this.connect.IsEnabled = false;
          }
          else
          {
            this.connect.Content = "Connect";
            this.connect.IsEnabled = true;
          }
        }
        else
        {
          this.connect.IsEnabled = false;
        }
      }

      #region ComPortTimer
      /// <summary>
      /// The port last used for a connect: the port timer reconnects to it, and a user disconnect
      /// clears it to stop that.
      /// </summary>
      private ComPort connectedPort = null;
      bool connecting = false;
      private const string BAUDRATE_SETTING = "BaudRate";
      private const string COMPORT_SETTING = "ComPort";
      private int connectWait = 50000;

      bool checkConnection = true;
      private System.Timers.Timer comPortTimer = null;

      private void ComPortTimer_Elapsed(object sender, ElapsedEventArgs e)
      {
        if (Connection != null && CheckConnection)
        {
          // ReviewPorts refreshes the port list first, so the lookup below sees ports that
          // appeared or vanished since the last tick.
          Connection.ReviewPorts();
          if (Connection != null && !Connection.Connected)
          {
            if (this.connectedPort != null)
            {
              // is our port present?
              bool attemptConnect = RS232Connection.ComPorts.Where(port => port.Value == connectedPort.Value).FirstOrDefault() != null;

              Application.Current.Dispatcher.Invoke((Action)(() =>
                  {

                    if (attemptConnect)
                    {
                      this.comPort.SelectedItem = RS232Connection.ComPorts.Where(port => port.Value == connectedPort.Value).FirstOrDefault();
                      // With the 1000 ms interval the threshold is 10000 / 1000 = 10, and
                      // connectWait is 50000, so the button is disabled and laid out again before
                      // reconnecting.
                      if (this.connectWait > (10000 / this.comPortTimer.Interval))
                      {
                        this.connect.IsEnabled = false;
                        this.UpdateLayout();
                      }

                    }
                  }), null);
              if (attemptConnect)
              {
                Application.Current.Dispatcher.Invoke((Action)(() => 
                  { 
                    // Reconnecting reuses the click handler, so the port selected just above and
                    // the current baud rate are what get connected.
                    connect_Click(this, null); 
                  }), null);
              }
            }
          }
        }
      }
     #endregion

      #region Login Attempts
      private Timer loginTimer = null;
      private int loginAttempt = 0;

      private void LoginTimer_Elapsed(object sender, ElapsedEventArgs e)
      {
        // Ticks do nothing once the stage has moved past Login.
        if (this.ProcessingStage == ProcessingStage.Login)
        {
          // has it worked?
          Application.Current.Dispatcher.Invoke((Action)(() =>
            {
              string lastMessage = string.Empty;
              // The newest entry that passes FilterMessage counts as the last one, so hidden board
              // output does not reset the counter. An attempt line is rewritten in place:
              // 'Attempting Login' becomes 'Attempting Login (2)' on the next tick. Any other line
              // starts a new entry with the count at 1.
              int lastMessageIndex = this.loggerMessages.Count - 1;
              if (this.loggerMessages.Count > 0)
              {
                for (int i = this.loggerMessages.Count - 1; i >= 0; i--)
                {
                  if (this.FilterMessage(this.loggerMessages[i]))
                  {
                    lastMessageIndex = i;
                    lastMessage = this.loggerMessages[i];
                    break;
                  }
                }
              }
              if (lastMessage.StartsWith("Attempting Login"))
              {
                this.loginAttempt++;
                this.loggerMessages[lastMessageIndex] = "Attempting Login (" + this.loginAttempt + ")";
              }
              else
              {
                this.loginAttempt = 1;
                this.loggerMessages.Add("Attempting Login");
              }
            }));

          // Each tick sends another prompt request; a login or shell prompt in reply stops the
          // timer in HandleMessage.
          AvatarMessage logItem = new AvatarMessage(AvatarMessageType.GetPrompt);
          Connection.Send(logItem);          
        }
      }
      #endregion

      #region Filters setup
      private void SetUpFilter()
      {
        // A new view source is built each time, so the filter is run again over every logged line
        // with the current checkbox state.
        this.messages = new CollectionViewSource();
        this.messages.Filter += new FilterEventHandler(this.Filter);
        this.messages.Source = this.loggerMessages;
        this.log.ItemsSource = this.messages.View;
      }

      private void Filter(object sender, FilterEventArgs e)
      {
        if (e.Item != null)
        {
          string logMessage = (string)e.Item;
          e.Accepted = this.FilterMessage(logMessage);
        }

      }

      private bool FilterMessage(string message)
      {
        bool acceptMessage = false;
        if (this.filterOutput.IsChecked.Value)
        {
          // With filtering on, a line must start with one of these words or contain '=', and must
          // then have no '[' or ' = ' and not end in ':~#'. So 'a=b' shows, while 'a = b' and the
          // prompt 'root@board:~#' do not.
          if ( // WPI nGen boards
              message.StartsWith("root@")
            || message.StartsWith("ok")
            || message.IndexOf("Logging") == 0
            || message.IndexOf("Attempt") == 0
            || message.IndexOf("Connect") == 0
            || message.IndexOf("Disconnected") == 0
            || message.IndexOf("Generating certificate") == 0
            // below lot for cloud boards
            || message.IndexOf("private key") == 0
            || message.IndexOf("SUCCESS") == 0
            || message.IndexOf("ERRORS") == 0
            || ((message.IndexOf("Error") == 0) && message.IndexOf("linein") == -1) // this one is for total nonsense
            || message.IndexOf("Failed") == 0
            || message.IndexOf("=") > -1

            )
          {
            // board prompts, responses in ok are given on separate lines when required so no need for "| message.IndexOf("ok") == 0"
            if (message.IndexOf("[") == -1 && message.IndexOf(" = ") == -1 && !message.EndsWith(":~#")) // ignore [info] and [error] in WPI board, also bash prompts and check outs
            {
              acceptMessage = true;
            }
          }
        }
        else
        {
          acceptMessage = true; // display full output
        }
        return acceptMessage;
      }

      private void filterOutput_Click(object sender, RoutedEventArgs e)
      {
        // Rebuilding the view is how a checkbox change takes effect on lines already logged.
        SetUpFilter();
      }

      #endregion

      #region User Interface Interaction
      /// <summary>
      /// Non-empty text here makes the Complete stage log ERRORS with this text in maroon instead
      /// of a bold SUCCESS line.
      /// </summary>
      private string validationMessage = string.Empty;
      /// <summary>
      /// Set when the board prints 'Starting nSDK components' and cleared on connect and when the
      /// copy step is sent; Complete waits for it.
      /// </summary>
      private bool certificateGenerated = false;
      
      private void baudRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
        // Changing the rate or port while connected drops the link, so the next connect uses the
        // new choice.
        if (this.CheckConnection && this.Connection.Connected) 
        {
          this.Connection.Disconnect(); 
        }
          this.ReviewControls();
      }

      private void comPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
        if (this.CheckConnection && this.Connection.Connected) 
        {  
          this.Connection.Disconnect();
        }
        this.ReviewControls();

      }



      void devices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
      {
          this.ReviewControls();
      }
      #endregion

      #region Connect/disconnect

      private void connect_Click(object sender, RoutedEventArgs e)
      {
        this.connecting = false; // do not change this, false assumed to enable buttons
        if (Connection.Connected)
        {
          this.connectedPort = null; // the user disconnected, so the port timer does not reconnect
          Connection.Disconnect();
        }
        else
        {           
          this.connecting = true;
          connect.Visibility = Visibility.Hidden;
          this.comPort.IsEnabled = false;
          this.baudRate.IsEnabled = false;
          
          ComPort port = (ComPort)comPort.SelectedItem;
          BaudRate rate = (BaudRate)baudRate.SelectedItem;

          if (port != null)
          {
              // Remembering the port here is what lets the port timer reconnect to it after an
              // unrequested disconnect.
              this.connectedPort = port;
              Connection.Connect(port, rate);
          }
        }
        // Refreshing here shows 'Connecting' while the attempt is pending, because Connected is
        // still false and connecting is true.
        ReviewControls();
      }

      #endregion
    }
}
