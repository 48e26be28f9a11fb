/*
 * Holds one line-based message for the serial link: it either collects received bytes until CR LF
 * arrives or renders an outgoing command as ASCII text. For receiving, Initialise resets it, and
 * ProcessByte adds bytes to a fixed 1000-byte buffer and sets State to Populated at CR LF. After
 * that, further bytes are ignored until Initialise is called again, and Message returns the text
 * without the terminator. For sending, ToRequestByteArray chooses the bytes by MessageType. It
 * builds shell command lines, quotes SerialNumber and MACAddress where they appear, and for
 * CopyCertificate reads an embedded resource chosen by the current device name.
 */
using ALVEZO.SerialNumber.Burner.Model;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ALVEZO.SerialNumber.Burner.Messages
{
    public class AvatarMessage
    {
        /// <summary>
        /// Bounds both the receive buffer and, through MaxSize, the serial port's write buffer
        /// size.
        /// </summary>
        private const int MAX_SIZE = 1000;
        /// <summary>
        /// Number of bytes stored, which is also the position where the next byte is written.
        /// </summary>
        private int data_idx = 0;

        private byte[] data = new byte[MAX_SIZE];

        public AvatarMessage(AvatarMessageType type)
        {
            MessageType = type;
        }

        /// <summary>
        /// The maximum size of the message
        /// </summary>
        public static int MaxSize { get { return MAX_SIZE; }}

        /// <summary>
        /// Gets/sets the command to execute
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// Gets the actual message
        /// </summary>
        public string Message
        {
            get
            {
                string result = string.Empty;
                if (data_idx > 1)
                {
                    // ASCII decoding gives one character per byte, so the character index matches
                    // the byte index. Cutting at data_idx - 2 drops the CR LF and any stale bytes
                    // left later in the buffer; for example 'o','k',13,10 gives data_idx 4 and the
                    // text "ok".
                    result = Encoding.ASCII.GetString(data).Substring(0, data_idx - 2).Trim();
                }
                return result;
            }
        }

        /// <summary>
        /// The message type
        /// </summary>
        public AvatarMessageType MessageType { get; set; }

        /// <summary>
        /// The current state of the message
        /// </summary>
        public AvatarMessageState State { get; private set; }

        /// <summary>
        /// Gets/sets the MAC Address
        /// </summary>
        public string MACAddress { get; set; }

        /// <summary>
        /// Gets/sets the Serial Number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Place the message to be sent/received in initialise state
        /// </summary>
        public void Initialise()
        {
            // The buffer is not cleared; old bytes remain but are ignored, because reading and
            // copying stop at data_idx.
            State = AvatarMessageState.Initialised;
            data_idx = 0;
        }

        /// <summary>
        /// Tests whether the message has been successfull sent or received
        /// </summary>
        /// <returns></returns>
        public bool IsComplete()
        {
            return State == AvatarMessageState.Populated;
        }

        /// <summary>
        /// Is the message in a none initialised state
        /// </summary>
        /// <returns></returns>
        public bool IsProcessing()
        {
            // The shown code only ever sets Initialised or Populated, so this is true exactly when
            // a complete line is held.
            return State != AvatarMessageState.Initialised;
        }

        /// <summary>
        /// Process each byte of the received message
        /// </summary>
        /// <param name="data_byte"></param>
        /// <returns></returns>
        public bool ProcessByte(byte data_byte)
        {
            bool result = true;

            switch (State)
            {
                case AvatarMessageState.Initialised:
                {
                    // Ensure we don't overrun
                    if (data_idx < data.Length)
                    {
                        // Add this byte to the buffer
                        data[data_idx] = data_byte;
                        // The terminator test runs after every stored byte, so a message ends at
                        // the first CR LF pair, even if that pair falls inside a longer run of
                        // bytes.
                        data_idx++;

                        // Check for end of message being <CR><LF>
                        if ((data_idx >= 2) && (data[data_idx - 2] == 13) && (data[data_idx - 1] == 10))
                        {
                            // Message is available
                            State = AvatarMessageState.Populated;
                        }
                    }
                    else
                    {
                        // With 1000 bytes stored and no CR LF, the incoming byte is dropped and
                        // the index resets, so the partial line is lost and collection starts
                        // again with the next byte.
                        data_idx = 0;
                    }
                    break;
                }
                case AvatarMessageState.Populated:
                {
                    // While Populated, bytes are discarded; the reader has to call Initialise
                    // after handling the message to receive the next one.
                    break;
                }
            }

            // The result is always true; callers learn of completion through IsComplete.
            return result;
        }

        /// <summary>
        /// Quotes a value for use as a single shell argument
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string QuoteArgument(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' so the
            // shell sees one literal argument, for example O'Neil becomes 'O'\''Neil', and null
            // becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Converts the message to a byte array
        /// </summary>
        /// <returns>The byte array and the byte array length as a tuple</returns>
        public Tuple<int, byte[]> ToRequestByteArray()
        {
            byte[] result = null;

            switch (MessageType)
            {
                case AvatarMessageType.Message:
                {
                    // only the bytes received so far
                    result = new byte[data_idx];
                    // Sends back only the received bytes, including the CR LF when the message is
                    // complete.
                    Array.Copy(data, result, data_idx);
                    break;
                }
                case AvatarMessageType.Command:
                {
                    // Environment.NewLine is CR LF on Windows, so each command line sent ends in
                    // CR LF.
                    result = Encoding.ASCII.GetBytes(Command + Environment.NewLine);
                    break;
                }
                case AvatarMessageType.TryLogin:
                {
                    string login_command = "root" + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(login_command);
                    break;
                }
                case AvatarMessageType.GetPrompt:
                {
                    // A lone line-feed byte.
                    result = new byte[1];
                    result[0] = 10;
                    break;
                }
                case AvatarMessageType.GetValues:
                {
                    // Both commands go out in a single write, each on its own line.
                    string cmd = "FactoryTest get serialnumber " + Environment.NewLine + "FactoryTest get ethernetmac " + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.SetValues:
                {
                    // Quoting passes each value as a single argument even when it contains spaces
                    // or shell characters.
                    string cmd = "FactoryTest set serialnumber " + QuoteArgument(SerialNumber) + Environment.NewLine + "FactoryTest set ethernetmac " + QuoteArgument(MACAddress) + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.SetSerialNumber:
                {
                    string cmd = "FactoryTest set serialnumber " + QuoteArgument(SerialNumber) + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.GetSerialNumber:
                {
                    string cmd = "FactoryTest get serialnumber " + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.SetMACAddress:
                {
                    string cmd = "FactoryTest set ethernetmac " + QuoteArgument(MACAddress) + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.GetMACAddress:
                {
                    string cmd = "FactoryTest get ethernetmac " + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.CopyCertificate:
                {
                    // Only the part before " (" is kept, so a name such as "X (rev B)" selects the
                    // resource for "X".
                    string device = DataFile.GetInstance().DeviceName;
                    int idx = device.IndexOf(" (");
                    if(idx > -1)
                    {
                        device = device.Substring(0, idx);
                    }
                    var assembly = Assembly.GetExecutingAssembly();

                    // If no resource has this name, the stream is null and the StreamReader
                    // constructor throws ArgumentNullException.
                    var resourceName = "ALVEZO.SerialNumber.Burner.Certificate." + device + ".key.encrypted";
                    string certstring = string.Empty;
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            certstring = reader.ReadToEnd();
                        }
                    }
                    
                    // The whole resource text is placed between single quotes in one echo line,
                    // which writes Device.key.encrypted to the device shell's current directory.
                    string cmd = "echo '" + certstring + "' > Device.key.encrypted" + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.StopStreamSDK:
                {
                    string cmd = "stop" + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.InstallPrivateKey:
                {
                    // Two lines go out in one write: a listing of /factory/ and the teeStoreKey
                    // call that reads Device.key.encrypted, the file that CopyCertificate creates.
                    string cmd = "ls -la /factory/" + Environment.NewLine + "teeStoreKey -g -e -f Device.key.encrypted " + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
                case AvatarMessageType.TidyAndRestart:
                {
                    // Five lines go out in one write: two removals, a listing, a tail started in
                    // the background with &, and then restart.
                    string cmd = "rm -rf /factory/client.* " + Environment.NewLine + "rm -rf Device.key.encrypted " + Environment.NewLine + "ls -la /factory/ " + Environment.NewLine + "tail -F /tmp/log-nSDK | grep Google &" + Environment.NewLine + "restart " + Environment.NewLine;
                    result = Encoding.ASCII.GetBytes(cmd);
                    break;
                }
            }

            // Returning the length with the array lets Send write exactly that many bytes. If
            // MessageType matches no case, result stays null and reading Length throws
            // NullReferenceException.
            return Tuple.Create(result.Length, result);
        }
    }
}
