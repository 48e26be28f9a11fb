using ALVEZO.Avatar.Model;
using ALVEZO.SerialNumber.Burner.Messages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;

namespace ALVEZO.SerialNumber.Burner.Communications
{
    /// <summary>
    /// Serial-console counterpart of the SSH connection. A background thread splits incoming bytes
    /// into CR LF lines and raises OnMessageReceived. Commands are written as text lines, and their
    /// replies are collected from those events.
    /// </summary>
    public class RS232Connection : IAvatarConnection
    {
        /// <summary>
        /// These lists are static, so every instance shares them.
        /// </summary>
        private static ObservableCollection<BaudRate> baudRates;
        private static ObservableCollection<ComPort> comPorts;

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;

        public AvatarConnectionMessageEventHandler OnMessage;
        public delegate void AvatarMessageReceivedEventHandler(object sender, AvatarMessageEventArgs e);
        public event AvatarMessageReceivedEventHandler OnMessageReceived;

        private Thread readThread;
        private SerialPort serialPort;
        private AvatarMessage avatarMessage;

        private bool stopThread;

        private ManualResetEvent waitHandle = new ManualResetEvent(false);
        private System.Timers.Timer timer;

        /// <summary>
        /// Access to the possible baud rates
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
        /// Access to the available com ports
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
        /// Constructor
        /// </summary>
        public RS232Connection()
        {
            avatarMessage = new AvatarMessage(AvatarMessageType.Message);
            avatarMessage.Initialise();

            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timers.Timer fires on a thread-pool thread, so Connect is marshalled to the UI
            // thread. ReviewPorts also disconnects on that thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.Connect();
            }));
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~RS232Connection()
        {
            timer.Stop();

            // Close the connection
            Disconnect();
        }

        /// <summary>
        /// Gets/sets the baud rate
        /// </summary>
        public BaudRate BaudRate { get; set; }

        /// <summary>
        /// Gets/sets the com port
        /// </summary>
        public ComPort ComPort { get; set; }

        /// <summary>
        /// Gets/sets the host name
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets/sets whether messages should be suppressed in the output window
        /// </summary>
        public bool SuppressMessages { get; set; }

        /// <summary>
        /// The actual command
        /// </summary>
        private AvatarMessage Command { get; set; }

        /// <summary>
        /// The actual command output
        /// </summary>
        private string CommandOutput { get; set; }

        /// <summary>
        /// Connects to the host
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            bool ret = false;

            // Close any open connection
            if ((serialPort != null) && (serialPort.IsOpen))
            {
                Disconnect();
            }

            // Create the serial port object
            serialPort = new SerialPort(ComPort.Port, BaudRate.Value, Parity.None, 8);
            // ComPort and BaudRate must be set before Connect. The port runs 8 data bits, no
            // parity, one stop bit and no flow control.
            serialPort.StopBits = StopBits.One;
            // The 2-second read timeout makes ReadByte return regularly, so the read thread can
            // notice stopThread or a replaced port.
            serialPort.ReadTimeout = 2000;
            serialPort.WriteTimeout = 2000;
            serialPort.Handshake = Handshake.None;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;
            // This matches the 1000-byte receive buffer of AvatarMessage.
            serialPort.WriteBufferSize = AvatarMessage.MaxSize;

            try
            {
                // Open the connection
                serialPort.Open();

                // Start the read thread
                stopThread = false;
                // The reader starts before the login is sent, so it captures the reply.
                readThread = new Thread(Read);
                readThread.Start();

                AvatarMessage login = new AvatarMessage(AvatarMessageType.Command);
                login.Command = "root";
                // Logs in by sending the user name "root" as a line.
                Send(login);

                // Clears any partial line held in the receive buffer.
                avatarMessage.Initialise();

                timer.Stop();

                OnConnected?.Invoke(this, new System.EventArgs());

                ret = true;
            }
            catch (Exception ex)
            {
                // On failure serialPort stays assigned but closed, so Connected reports false.
                LogMessage(ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Disconnects from the host
        /// </summary>
        public void Disconnect()
        {
            // Close any open connection
            if ((serialPort != null) && (serialPort.IsOpen))
            {
                serialPort.Close();
            }

            // OnDisconnected is raised even when no port was open.
            OnDisconnected?.Invoke(this, new System.EventArgs());

            // The read thread exits at its next check, within one read timeout.
            stopThread = true;

            serialPort = null;
        }

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="tests"></param>
        /// <returns></returns>
        public bool ExecuteCommand(string command, string[] tests)
        {
            bool ret = true;

            TimeSpan timeout = new TimeSpan(0, 1, 0);
            // Without tests the reply is awaited for 5 seconds; with tests, for up to a minute.
            if ((tests == null) || (tests.Length == 0))
            {
                timeout = new TimeSpan(0, 0, 5);
            }

            // On a timeout the output received so far is checked, so a slow reply fails the tests
            // instead of blocking.
            string output = ExecuteCommandWithOutput(command, timeout);

            string error = string.Empty;
            if (tests != null)
            {
                foreach (string test in tests)
                {
                    // Same matching as the SSH connection: each test needs any one of its '|'
                    // alternatives in the output, and every test must pass.
                    var search = test.Split('|');
                    bool passed = false;
                    foreach (var s in search)
                    {
                        if (output.IndexOf(s) > -1)
                        {
                            passed = true;
                            break;
                        }
                    }

                    if (!passed)
                    {
                        ret = false;
                        error += "Expected: " + test + Environment.NewLine;
                    }
                }

                if (!ret)
                {
                    LogMessage("ERROR: " + error);
                }
            }

            return ret;
        }

        /// <summary>
        /// Return the output of a command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public string ExecuteCommandWithOutput(string command)
        {            
            return ExecuteCommandWithOutput(command, new TimeSpan(0, 1, 0));
        }

        /// <summary>
        /// Return the output of a command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public string ExecuteCommandWithOutput(string command, TimeSpan timeout)
        {
            string result = string.Empty;

            Command = new AvatarMessage(AvatarMessageType.Command);
            Command.Command = command;

            // Command and CommandOutput are shared fields, so only one command may be in flight
            // per connection.
            CommandOutput = string.Empty;
            waitHandle.Reset();
            // Subscribing before Send ensures no reply line arrives before the handler is
            // attached.
            this.OnMessageReceived += RS232Connection_OnMessageReceived;
            Send(Command);
            // The result of the wait is not checked; after a timeout, whatever has arrived is
            // returned.
            waitHandle.WaitOne(timeout);
            result = CommandOutput;
            this.OnMessageReceived -= RS232Connection_OnMessageReceived;

            return result;
        }

        /// <summary>
        /// Runs on the read thread for each received line.
        /// </summary>
        private void RS232Connection_OnMessageReceived(object sender, AvatarMessageEventArgs e)
        {
            string message = e.Message.Message;
            int idx = message.IndexOf("~#");
            if(idx > -1)
            {
                // Drops the shell prompt, e.g. "root@dev:~# ls" becomes "ls".
                message = message.Substring(idx+2).Trim();
            }

            // The echoed command line is logged instead of being collected.
            if(!message.Equals(Command.Command))
            {
                CommandOutput += message + Environment.NewLine;
            }
            else
            {
                LogMessage(e.Message.Message);
            }

            // A line that is empty after prompt removal ends the reply, but only once some output
            // has been collected. A command with no output therefore waits for the full timeout.
            if ((string.IsNullOrEmpty(message.Trim())) && (!string.IsNullOrEmpty(CommandOutput.Trim())))
            {
                CommandOutput = CommandOutput.Trim();
                LogMessage(CommandOutput);
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Extracts the key file
        /// </summary>
        public void ExtractPPKFile()
        {
            // None Applicable
        }

        /// <summary>
        /// Logs a message against this connection
        /// </summary>
        /// <param name="message"></param>
        public void LogMessage(string message)
        {
            if ((!SuppressMessages) && (OnMessage != null))
            {
                OnMessage(this, new AvatarConnectionMessageEventArgs()
                {
                    MessageType = AvatarConnectionMessageType.Message,
                    Message = string.Format("{0}", message)
                });
            }
        }


        /// <summary>
        /// Removes the key file
        /// </summary>
        public void RemovePPKFile()
        {
            // None Applicable
        }

        /// <summary>
        /// Transfers a local file to a remote location
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="remotePath"></param>
        /// <returns></returns>
        public bool TransferFile(string localPath, string remotePath)
        {
            // None Applicable
            return false;
        }

        /// <summary>
        /// Validate the connection details
        /// </summary>
        /// <returns></returns>
        public bool ValidateConnectionDetails()
        {
            return true;
        }

        /// <summary>
        /// Waits for a successful connection with a given timeout
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitConnection(TimeSpan timeout)
        {
            // An open port returns true at once, without the echo probe.
            bool ret = Connected;
            if(!ret)
            {
                this.Connect();

                var phrase = "Serial Number Burner";
                
                // Wait for a successful connection
                DateTime time_marker = DateTime.Now;
                // A zero timeout retries without limit. Each probe waits up to 10 seconds for the
                // echoed phrase.
                while ((timeout == TimeSpan.Zero) || (DateTime.Now < time_marker.Add(timeout)))
                {
                    string message = ExecuteCommandWithOutput("echo " + phrase, new TimeSpan(0, 0, 10));

                    if (message.Contains(phrase))
                    {
                        ret = true;
                        break;
                    }

                    LogMessage("RETRY: " + message);

                    // A port that could not be opened is tried again
                    if (!Connected)
                    {
                        this.Connect();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Waits for a disconnected with a given timeout
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitDisconnect(TimeSpan timeout)
        {
            // None applicable
            return true;
        }

        /// <summary>
        /// Tests whether the host is currently connected
        /// </summary>
        public bool Connected
        {
            get
            {
                bool ret = false;
                if(serialPort != null)
                {
                    ret = serialPort.IsOpen;
                }
                return ret;
            }
        }
        

        /// <summary>
        /// Read from the output
        /// </summary>
        public void Read()
        {
            // Each reader keeps the port it was started for, so a thread left over from an earlier
            // Connect stops once a new port replaces it.
            SerialPort port = serialPort;
            while (true)
            {
                // Stop when asked to, or when a reconnect has replaced our port with a new one
                if (stopThread || port != serialPort)
                {
                    break;
                }

                // A read timeout only means two seconds without data and is ignored. Any other
                // error discards the partial line.
                try
                {
                    if (Connected)
                    {
                        // Read what we have received
                        int next_byte = serialPort.ReadByte();

                        // Anything new?
                        if (next_byte >= 0)
                        {
                            // Process each character
                            avatarMessage.ProcessByte((byte)next_byte);

                            // Have we a complete message?
                            if (avatarMessage.IsComplete())
                            {
                                // Handlers run on this thread and receive the shared buffer, which
                                // is reset as soon as they return, so they must copy what they
                                // need.
                                OnMessageReceived?.Invoke(this, new AvatarMessageEventArgs() { Message = avatarMessage });
                                avatarMessage.Initialise();
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // Re-initialise
                    avatarMessage.Initialise();
                }
            }
        }

        /// <summary>
        /// Reviews the available ports looking for changes
        /// </summary>
        public void ReviewPorts()
        {
            // Get a list of available ports
            ComPort.InitialisePorts();

            // Runs only inside a WPF application, because the list is updated on its dispatcher.
            if(Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // First remove any ports that are no longer available
                    if (ComPorts.Count > 0)
                    {
                        // Iterates backwards so that removing an entry does not skip the next one.
                        // Ports are matched by number, not by instance.
                        for (int idx = ComPorts.Count - 1; idx >= 0; idx--)
                        {
                            var existing_port = ComPorts[idx];

                            // Still exists?
                            if (!ComPort.Ports.Where(knownPort => knownPort.Value == existing_port.Value).Any())
                            {
                                ComPorts.Remove(existing_port);

                                // Have we removed our port?
                                if (this.ComPort == existing_port)
                                {
                                    Disconnect();
                                }
                            }
                        }
                    }

                    // Now check for new additions
                    foreach (var port in ComPort.Ports)
                    {
                        // Already exists?
                        if (!ComPorts.Where(knownPort => knownPort.Value == port.Value).Any())
                        {
                            ComPorts.Add(port);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Sends a message to the UUT
        /// </summary>
        /// <param name="message"></param>
        public void Send(AvatarMessage message)
        {
            // While the port is closed, nothing is sent and no error is raised.
            if (Connected)
            {
                Tuple<int, byte[]> request = message.ToRequestByteArray();
           
                // Item1 is the byte count, and the whole request is written in one call.
                serialPort.Write(request.Item2, 0, request.Item1);
                // Every send pauses the caller for 30 ms before returning.
                Thread.Sleep(30);
            }
        }
    }
}
