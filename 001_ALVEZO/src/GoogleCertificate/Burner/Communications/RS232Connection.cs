using ALVEZO.GoogleCertificate.Burner.Messages;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;

namespace ALVEZO.GoogleCertificate.Burner.Communications
{
    /// <summary>
    /// Serial link to the device. A background thread feeds bytes into one AvatarMessage and raises
    /// OnMessageReceived for each line ending in CR LF. A one-second timer retries Connect.
    /// </summary>
    public class RS232Connection
    {

        /// <summary>
        /// Backing field for baud rates
        /// </summary>
        private static ObservableCollection<BaudRate> baudRates;

        /// <summary>
        /// Backing field for ports
        /// </summary>
        private static ObservableCollection<ComPort> comPorts;

        /// <summary>
        /// The thread that we'll use to handle reading the serial port/wifi
        /// </summary>
        private Thread readThread;

        private SerialPort serialPort;

        /// <summary>
        /// Our response to name and type queries
        /// </summary>
        private AvatarMessage avatarMessage;

        /// <summary>
        /// Signal to the threads that we want to stop
        /// </summary>
        private bool stopThread;

        /// <summary>
        /// re-connect on the serial port every so often if we get disconnected ....
        /// </summary>
        private System.Timers.Timer timer;

        /// <summary>
        /// Delegate for handling avatar message received event use by this class
        /// </summary>
        /// <param name="sender">The sender of the message</param>
        /// <param name="e">The Control Message Event Arguments</param>
        public delegate void AvatarMessageReceivedEventHandler(object sender, AvatarMessageEventArgs e);

        /// <summary>
        /// Event for when this connection has connected
        /// </summary>
        public event EventHandler OnConnected;

        /// <summary>
        /// Event for when this connection has disconnected
        /// </summary>
        public event EventHandler OnDisconnected;

        /// <summary>
        /// Event for when a message is received by the device
        /// </summary>
        public event AvatarMessageReceivedEventHandler OnMessageReceived;

        /// <summary>
        /// Gets the list of known Baud Rates available on the device
        /// </summary>
        public static ObservableCollection<BaudRate> BaudRates
        {
            get
            {
                if (baudRates == null)
                {
                    baudRates = new ObservableCollection<BaudRate>();
                }

                return baudRates;
            }
        }

        /// <summary>
        /// Gets or sets the list of com ports on the device
        /// </summary>
        public static ObservableCollection<ComPort> ComPorts
        {
            get
            {
                if (comPorts == null)
                {
                    comPorts = new ObservableCollection<ComPort>();
                }

                return comPorts;
            }

            set
            {
                comPorts = value;
            }
        }

        /// <summary>
        /// Gets the baud rate of the connection
        /// </summary>
        public BaudRate BaudRate { get; private set; }

        /// <summary>
        /// Gets the com port of the connection
        /// </summary>
        public ComPort ComPort { get; private set; }

        /// <summary>
        /// Initializes a new instance of the RS232Connection class.
        /// </summary>
        public RS232Connection()
        {
            this.avatarMessage = new AvatarMessage(AvatarMessageType.Message); // Create a message to receive data
            this.avatarMessage.Initialise();

            // Elapsed fires on a thread-pool thread, which is why Timer_Elapsed hands Connect to
            // the UI dispatcher.
            timer = new System.Timers.Timer(1000.0);
            timer.Elapsed += Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Retries with the port and baud rate from the last successful open.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // This will reconnect if the device is subsequently powered up after app has started
                this.Connect(this.ComPort, this.BaudRate);
            }));
        }

        /// <summary>
        /// Finalises an instance of the RS232Connection class.
        /// </summary>
        ~RS232Connection()
        {
            timer.Stop();

            this.Disconnect();
        }

        /// <summary>
        /// Connect to the device using the specified port and baud rate
        /// </summary>
        /// <param name="port">Com port to use</param>
        /// <param name="baudRate">Baud rate to use</param>
        public void Connect(ComPort port, BaudRate baudRate)
        {
            // An open port is closed first. That raises OnDisconnected, and the old reader thread
            // exits because its captured port no longer matches serialPort.
            if (this.serialPort != null)
            {
                if (this.serialPort.IsOpen == true)
                {
                    this.Disconnect();
                }
            }

            // create the object
            this.serialPort = new SerialPort(port.Port, baudRate.Value, Parity.None, 8);
            this.serialPort.StopBits = StopBits.One;
            // Reads give up after 2000 ms with a TimeoutException. Read ignores it, so its loop
            // can recheck the stop conditions.
            this.serialPort.ReadTimeout = 2000;
            this.serialPort.WriteTimeout = 2000;
            this.serialPort.Handshake = Handshake.None;
            this.serialPort.RtsEnable = true;
            this.serialPort.DtrEnable = true;
            this.serialPort.WriteBufferSize = AvatarMessage.MaxSize;

            // If Open fails, for example because the port is busy or missing, the exception is
            // swallowed. serialPort then stays set but closed, BaudRate and ComPort keep their old
            // values, and no thread or event starts.
            try
            {
                // open connection
                this.serialPort.Open();
                
                // stop any current threads
                this.stopThread = false;
                
                // and start a new one
                this.readThread = new Thread(new ThreadStart(this.Read));
                // stopThread has already been cleared at this point, otherwise the new reader
                // would exit on its first pass.
                this.readThread.Start();

                // save the port and baud we used OK
                this.BaudRate = baudRate;
                this.ComPort = port;

                // initialise the avatar message
                this.avatarMessage.Initialise();

                timer.Stop();               // we are connected so stop trying to connect

                this.OnConnected?.Invoke(this, new EventArgs());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected
        /// </summary>
        public bool Connected
        {
            get
            {
                bool connected = false;
                if (this.serialPort != null)
                {
                    connected = this.serialPort.IsOpen;
                }
                return connected;
            }
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public void Disconnect()
        {
            if (this.serialPort != null)
            {
                if (this.serialPort.IsOpen == true)
                {
                    this.serialPort.Close();
                }
            }
            // Raised even when no port was open.
            this.OnDisconnected?.Invoke(this, new EventArgs());

            // make sure the threads know they must stop and set the port to null now we've closed it
            this.stopThread = true;
            // After this, Connected reports false, and the reader exits on its next loop pass.
            this.serialPort = null;
        }

        /// <summary>
        /// Read the port on another thread
        /// </summary>
        public void Read()
        {
            // The port is captured once at start. A reader left over from an earlier Connect then
            // stops once a newer port replaces it, even though that Connect cleared stopThread
            // again.
            SerialPort port = this.serialPort;
            while (true)
            {
                // if we've been asked to stop, or a reconnect has replaced our port, do it ...
                if (this.stopThread == true || port != this.serialPort)
                {
                    break;
                }

                // go forth and process the stuff 
                try
                {
                    if (this.Connected)
                    {                        
                        int input = this.serialPort.ReadByte();
                        if (input >= 0)
                        {
                            this.avatarMessage.ProcessByte((byte)input);
                            if (this.avatarMessage.IsComplete())
                            {
                                this.OnMessageReceived?.Invoke(this, new AvatarMessageEventArgs() { Message = this.avatarMessage });
                                // The same AvatarMessage instance is handed to handlers and then
                                // reset, so a handler must copy what it needs before returning.
                                this.avatarMessage.Initialise();
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // Any other read error throws away the partly received line.
                    this.avatarMessage.Initialise();
                }
            }
        }

        /// <summary>
        /// Review our list of com ports on a refresh 
        /// </summary>
        public void ReviewPorts()
        {
            ALVEZO.GoogleCertificate.Burner.Communications.ComPort.InitialisePorts();

            // we need to run on the UI thread as we're updating UI elements ...
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Removal runs from the back so indices stay valid. Entries are matched by
                    // Value against the freshly read list.
                    if (RS232Connection.ComPorts.Count > 0)
                    {
                        for (int i = RS232Connection.ComPorts.Count - 1; i >= 0; --i)
                        {
                            ComPort port = RS232Connection.ComPorts[i];
                            if (ALVEZO.GoogleCertificate.Burner.Communications.ComPort.Ports.Where(knownPort => knownPort.Value == port.Value).Any() == false)
                            {
                                RS232Connection.ComPorts.Remove(port);
                                // Compared by reference, because ComPort defines no equality of
                                // its own.
                                if (this.ComPort == port)
                                {
                                    this.Disconnect();
                                }
                            }
                        }
                    }

                    foreach (ComPort port in ALVEZO.GoogleCertificate.Burner.Communications.ComPort.Ports)
                    {
                        if (RS232Connection.ComPorts.Where(knownPort => knownPort.Value == port.Value).Any() == false)
                        {
                            RS232Connection.ComPorts.Add(port);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Send an avatar message on the port
        /// </summary>
        /// <param name="message">Message to send</param>
        public void Send(AvatarMessage message)
        {
            if (this.Connected)
            {
                // Item1 is the full array length, so the whole request is written. Nothing is sent
                // while the port is closed.
                Tuple<int, byte[]> request = message.ToRequestByteArray();
                this.serialPort.Write(request.Item2, 0, request.Item1);
                System.Threading.Thread.Sleep(30); // some required dwell time between letters ...
            }
        }
    }
}
