using System;
using System.Reflection;
using System.Text;

namespace ALVEZO.GoogleCertificate.Burner.Messages
{
    /// <summary>
    /// Avatar message wrapper
    /// </summary>
    public class AvatarMessage
    {
        /// <summary>
        /// The maximum permitted message size
        /// </summary>
        private const int MAX_SIZE = 1000;

        /// <summary>
        /// The data array
        /// </summary>
        private byte[] data = new byte[MAX_SIZE];

        /// <summary>
        /// The index into the data buffer
        /// </summary>
        private int data_idx;

        /// <summary>
        /// Initializes a new instance of the AvatarMessage class.
        /// </summary>
        /// <param name="type">Type of the message</param>
        public AvatarMessage(AvatarMessageType type)
        {
            this.MessageType = type;
        }

        /// <summary>
        /// Gets the maximum permitted message size
        /// </summary>
        public static int MaxSize
        {
            get { return MAX_SIZE; }
        }

        /// <summary>
        /// Gets or sets the device identification string 
        /// </summary>
        public string Device { get; set; }

        /// <summary>
        /// Gets the ASCII text in the message (if any)
        /// </summary>
        public string Message
        {
            // Both the received text and the command text it builds are decoded as ASCII: one
            // character per byte, with bytes above 0x7F decoded as '?'.
            get
            {
                // Needs data_idx greater than 1 so the trailing CR LF can be cut. For example, the
                // bytes "OK\r\n" give data_idx 4 and the message "OK". Bytes left past data_idx
                // from an earlier, longer line are cut off by the Substring.
                string message = string.Empty;

                // is there at least one character?
                if (this.data_idx > 1)
                {
                    // copy all available bytes from index 0 except the last 2 characters which are /CR/NL
                    message = ASCIIEncoding.ASCII.GetString(this.data).Substring(0, this.data_idx - 2).Trim();
                }

                return message;
            }
        }

        /// <summary>
        /// Gets or sets the type of the message
        /// </summary>
        public AvatarMessageType MessageType { get; set; }

        /// <summary>
        /// Gets the state of the message
        /// </summary>
        public AvatarMessageState State { get; private set; }

        public string MACAddress { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Initialise this instance
        /// </summary>
        public void Initialise()
        {
            this.State = AvatarMessageState.Initialised;
            // Only the index is reset. Old bytes stay in the buffer but are never read past
            // data_idx.
            this.data_idx = 0;
        }

        /// <summary>
        /// Does this instance represent a completed message
        /// </summary>
        /// <returns>True if complete, false otherwise</returns>
        public bool IsComplete()
        {
            return (this.State == AvatarMessageState.Populated);
        }

        /// <summary>
        /// Is this message in the process of being processed
        /// </summary>
        /// <returns>True if processing, false otherwise</returns>
        public bool IsProcessing()
        {
            return (this.State != AvatarMessageState.Uninitialised);
        }

        /// <summary>
        /// Process the byte
        /// </summary>
        /// <param name="data_byte">Byte to process</param>
        /// <returns>True if there is more data to do</returns>
        public bool ProcessByte(byte data_byte)
        {
            bool moreData = true;
            switch (this.State)
            {
                case AvatarMessageState.Initialised:
                    // When 1000 bytes arrive with no CR LF, the next byte is dropped and the index
                    // returns to 0, so the overlong line is discarded.
                    if (this.data_idx < this.data.Length)
                    {
                        // record as much data as possible keeping track of its size
                        this.data[this.data_idx] = data_byte;
                        this.data_idx++;

                        // look for <CR><NL>
                        if (this.data_idx >= 2)
                        {
                            // Only the last two stored bytes are checked, so a bare LF does not
                            // complete a message.
                            if ((this.data[this.data_idx - 2] == '\r') && (this.data[this.data_idx - 1] == '\n'))
                            {
                                // completed reception - we can stop processing
                                this.State = AvatarMessageState.Populated;
                            }
                        }
                    }
                    else
                    {
                        this.data_idx = 0;
                    }
                    break;

                // Once complete, further bytes are ignored until Initialise is called. The serial
                // reader calls it after raising its event.
                case AvatarMessageState.Populated:
                    break;
            }

            // return if we can keep going
            return moreData;
        }

        /// <summary>
        /// Convert the message command to a request byte array to send to the device
        /// </summary>
        /// <returns>Tuple indicating length of array and the byte array</returns>
        public Tuple<int, byte[]> ToRequestByteArray()
        {
            byte[] byteArray = null;
            switch (this.MessageType)
            {
                case AvatarMessageType.Message:
                    // only the bytes received so far
                    byteArray = new byte[this.data_idx];
                    Array.Copy(this.data, byteArray, this.data_idx);
                    break;

                case AvatarMessageType.TryLogin:
                    // Environment.NewLine is "\r\n" on Windows, so each command line ends in CR
                    // LF. GetPrompt, by contrast, sends a lone LF.
                    string login = "root" + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(login);
                    break;

                case AvatarMessageType.GetPrompt:
                    byteArray = new byte[1];
                    byteArray[0] = 0xa;
                    break;

                case AvatarMessageType.GetValues:
                    string command = "FactoryTest get serialnumber " + Environment.NewLine +
                                     "FactoryTest get ethernetmac " + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(command);
                    break;

                case AvatarMessageType.SetValues:
                    // A null SerialNumber or MACAddress is concatenated as an empty value.
                    command = "FactoryTest set serialnumber " + this.SerialNumber + Environment.NewLine +
                              "FactoryTest set ethernetmac " + this.MACAddress + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(command);
                    break;

                case AvatarMessageType.SetSerialNumber:
                    command = "FactoryTest set serialnumber " + this.SerialNumber + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(command);
                    break;

                case AvatarMessageType.GetSerialNumber:
                    command = "FactoryTest get serialnumber " + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(command);
                    break;

                case AvatarMessageType.SetMACAddress:
                    command = "FactoryTest set ethernetmac " + this.MACAddress + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(command);
                    break;

                case AvatarMessageType.GetMACAddress:
                    command = "FactoryTest get ethernetmac " + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(command);
                    break;

                case AvatarMessageType.CopyCertificate:
                    // find the cert embedded resource ...
                    string device = this.Device;
                    // Text from " (" onward is dropped, so "ABC (rev 2)" selects the resource
                    // "ALVEZO.GoogleCertificate.Burner.Certificate.ABC.key.encrypted".
                    int pos = device.IndexOf(" (");
                    if (pos > -1)
                    {
                        device = device.Substring(0, pos);
                    }
                    var assembly = Assembly.GetExecutingAssembly();
                    string resource = "ALVEZO.GoogleCertificate.Burner.Certificate." + device + ".key.encrypted";
                    string certstring = string.Empty;
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            certstring = reader.ReadToEnd();
                        }
                    }

                    // build the command to run ..
                    string copycommand = "echo '" + certstring + "' > Device.key.encrypted" + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(copycommand);
                    break;

                case AvatarMessageType.StopStreamSDK:
                    string stop = "stop" + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(stop);
                    break;

                case AvatarMessageType.InstallPrivateKey:
                    string install = "ls -la /factory/" + Environment.NewLine +
                                     "teeStoreKey -g -e -f Device.key.encrypted " + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(install);
                    break;

                case AvatarMessageType.TidyAndRestart:
                    string tidy = "rm -rf /factory/client.* " + Environment.NewLine +
                                  "rm -rf Device.key.encrypted " + Environment.NewLine +
                                  "ls -la /factory/ " + Environment.NewLine +
                                  "tail -F /tmp/log-nSDK | grep Google &" + Environment.NewLine +
                                  "restart " + Environment.NewLine;
                    byteArray = ASCIIEncoding.ASCII.GetBytes(tidy);
                    break;
            }

            // A MessageType with no matching case leaves byteArray null, so this line throws
            // NullReferenceException.
            return Tuple.Create(byteArray.Length, byteArray);
        }
    }
}
