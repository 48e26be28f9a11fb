using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using WinSCP;

namespace ALVEZO.Avatar.Model
{
    /// <summary>
    /// Wraps one WinSCP SCP session to the device. Operations report problems through OnMessage
    /// instead of throwing, and return false or an empty string on failure.
    /// </summary>
    public class AvatarConnection : IAvatarConnection
    {
        private string fingerprint = string.Empty;
        private Session session;

        public AvatarConnection()
        {
            this.SuppressMessages = false;
            // ConfigurationManager returns null when the key is missing from appSettings. The
            // value is copied into every session's options.
            this.SshHostKeyFingerprint = ConfigurationManager.AppSettings["SshHostKeyFingerprint"];
        }

        public string HostName { get; set; }

        public string SshHostKeyFingerprint { get; set; } // the device's host key, which the program's .config gives

        public bool SuppressMessages { get; set; } // suppress unwanted message boxes

        /// <summary>
        /// The private key file lives beside the running assembly. ExtractPPKFile writes it and
        /// RemovePPKFile deletes it, so sessions must be opened between those two calls. For
        /// example, an assembly in c:\DirTools.Deploy gives c:\DirTools.Deploy\WINSCParc.dll.
        /// </summary>
        public static string PPKPath
        {
            get
            {
                // setup WinSCP DLL and runtime PPK
                var assembly = Assembly.GetExecutingAssembly();

                System.IO.FileInfo filePathInfo = new System.IO.FileInfo(assembly.Location);
                return filePathInfo.DirectoryName + "\\WINSCParc.dll"; //eg. c:\DirTools.Deploy\WINSCParc.dll
            }
        }

        /// <summary>
        /// Connect to the device using SCP and our manually configured parameters
        /// </summary>
        /// <returns>True if success, false otherwise</returns>
        public bool Connect()
        {
            // Returns true without doing anything when a session already exists. In that case
            // HostName is not validated again.
            bool success = true;
            try
            {
                // use SCP protocol to talk to the arm linux system
                if (this.session == null)
                {
                    // This must run before the options are built, because validation also rewrites
                    // HostName into canonical form.
                    if (this.ValidateConnectionDetails() == true)
                    {
                        this.session = new Session();
                        this.session.DisableVersionCheck = true;

                        // This 30-minute timeout is much longer than TestConnection's 15 seconds,
                        // and it applies to every command run on this session.
                        SessionOptions sessionOptions = new SessionOptions
                        {
                            Protocol = WinSCP.Protocol.Scp,
                            HostName = this.HostName,
                            UserName = "root",
                            Password = "", // we don't need a password - we use the PPK in the client
                            SshHostKeyFingerprint = this.SshHostKeyFingerprint,
                            Timeout = new TimeSpan(0, 30, 0), // I have observed a sporadic issue where commands started taking 15 seconds to execute (vs less than 5 ms normally)
                            SshPrivateKeyPath = AvatarConnection.PPKPath,
                        };

                        // do the connection
                        this.LogMessage("Establishing a connection to " + this.HostName);
                        this.session.Open(sessionOptions);
                        this.LogMessage("Connected successfully");
                    }
                    else
                    {
                        this.LogError("Invalid Connection Details");
                        success = false;
                    }
                }
            }
            catch (Exception e)
            {
                this.LogError(e);
                this.Disconnect(); // a session that did not open is not kept
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public void Disconnect()
        {
            if (this.session != null)
            {
                // Errors from Close are swallowed. The session is discarded either way, and the
                // fields below are always reset.
                try
                {
                    this.session.Close();
                }
                catch
                {
                }
            }
            this.fingerprint = string.Empty;
            // Once this is null, the next Connect builds a fresh session, and the Execute and
            // Transfer methods log "Session not connected".
            this.session = null;
        }

        /// <summary>
        /// Execute a command on the device
        /// </summary>
        /// <param name="command">Command to execute</param>
        /// <param name="tests">Array of tests that must pass for the command to be confirmed as successful</param>
        /// <returns>True if command executed successfully, false otherwise</returns>
        public bool ExecuteCommand(string command, string[] tests)
        {
            // Each entry in tests must appear in the output as a case-sensitive substring. '|'
            // separates alternatives, and any one of them satisfies the entry. With {"OK|Done",
            // "ready"}, the output "Done, ready" passes, but "OK" alone fails because "ready" is
            // missing.
            bool success = true;

            // if we have a session, we can use it
            if (this.session != null)
            {
                try
                {
                    this.LogCommand("Executing: " + command);
                    CommandExecutionResult result = this.session.ExecuteCommand(command);
                    // A non-zero exit status fails at once without checking tests, and only
                    // ErrorOutput is logged.
                    if (result.IsSuccess)
                    {
                        // if there are tests to check, we must check them else if the command is just /r or /n then thats fine too
                        bool testOK = true;
                        string detail = string.Empty;
                        // A null or empty tests array means only the exit status counts. An empty
                        // alternative, such as one from a trailing '|', matches any output because
                        // IndexOf of an empty string returns 0.
                        if (tests != null)
                        {
                            foreach (string test in tests)
                            {
                                char[] separator = { '|' };
                                string[] splitTest = test.Split(separator);

                                bool passed = false;

                                foreach (string orTest in splitTest)
                                {
                                    if (result.Output.IndexOf(orTest) > -1)
                                    {
                                        passed = true;
                                        break;
                                    }
                                }

                                if (passed == false)
                                {
                                    testOK = false;
                                    // Every unmatched entry is listed, not just the first one, and
                                    // the list is logged ahead of the output.
                                    detail = detail + "Expected: " + test + Environment.NewLine;
                                }
                            }
                        }

                        // emit the result
                        if (testOK == true)
                        {
                            this.LogInfo(result.Output);
                        }
                        else
                        {
                            this.LogError(detail + result.Output);
                            success = false;
                        }
                    }
                    else
                    {
                        this.LogError(result.ErrorOutput);
                        success = false;
                    }
                }
                catch (SessionLocalException e) // caused by trying to use the connection after it has died
                {
                    this.LogError(e);
                    success = false;
                }
                catch (Exception e)
                {
                    this.LogError(e);
                    success = false;
                }
            }
            else
            {
                this.LogError("Session not connected");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Execute a command and pass back the output to the caller
        /// </summary>
        /// <param name="command">Command to run</param>
        /// <returns>String containing return resulkt output from command</returns>
        public string ExecuteCommandWithOutput(string command)
        {
            // An empty result stands for no session, a failing exit status or an exception.
            // Callers cannot tell these apart from a command that printed nothing.
            string output = string.Empty;

            // if we have a session, we can use it
            if (this.session != null)
            {
                try
                {
                    this.LogCommand("Executing: " + command);
                    CommandExecutionResult result = this.session.ExecuteCommand(command);
                    if (result.IsSuccess)
                    {
                        // emit the result
                        output = result.Output;
                        this.LogInfo(result.Output);
                    }
                    else
                    {
                        this.LogError(result.ErrorOutput);
                    }
                }
                catch (SessionLocalException e) // caused by trying to use the connection after it has died
                {
                    this.LogError(e);
                }
                catch (Exception e)
                {
                    this.LogError(e);
                }
            }
            else
            {
                this.LogError("Session not connected");
            }

            return output;
        }

        /// <summary>
        /// Must run before Connect or TestConnection, because both point WinSCP at PPKPath. Nothing
        /// is written if the file already exists.
        /// </summary>
        public void ExtractPPKFile()
        {
            if (System.IO.File.Exists(PPKPath) == false)
            {
                // we need to write the embedded resource ppk to a real file as WinSCP cannot use Avatars resource name mapping system to open assemblies
                Assembly thisAssem = Assembly.GetExecutingAssembly();
                // The simple assembly name is the part of FullName before the first comma. For
                // example, "Name, Culture=neutral, ..." gives "Name".
                string nameSpace = thisAssem.FullName.Substring(0, thisAssem.FullName.IndexOf(","));
                FileInfo pathInfo = new FileInfo(thisAssem.Location);
                string resourceName = nameSpace + ".WinSCP";
                string path = pathInfo.DirectoryName;
                if (System.IO.File.Exists(path + "\\WinSCParc.dll") == false)
                {
                    Stream stream = thisAssem.GetManifestResourceStream(resourceName + ".alvezo_debug_key.ppk");
                    stream.Seek(0, SeekOrigin.Begin);
                    // CreateNew throws rather than overwriting if the file appears between the
                    // existence check and this line.
                    System.IO.FileStream diskStream = new System.IO.FileStream(path + "\\WinSCParc.dll", System.IO.FileMode.CreateNew);
                    stream.CopyTo(diskStream);
                    diskStream.Flush();
                    diskStream.Close();
                }
            }
        }

        public void RemovePPKFile()
        {
            // Does nothing when the file is absent, so it can be called on every exit path.
            if (System.IO.File.Exists(PPKPath) == true)
            {
                System.IO.File.Delete(PPKPath);
            }
        }

        /// <summary>
        /// All the log helpers do nothing while SuppressMessages is set or no handler is attached.
        /// string.Format turns a null message into an empty string.
        /// </summary>
        public void LogMessage(string message)
        {
            if (this.SuppressMessages == false)
            {
                if (this.OnMessage != null)
                {
                    this.OnMessage(this, new AvatarConnectionMessageEventArgs() { MessageType = AvatarConnectionMessageType.Message, Message = string.Format("{0}", message) });
                }
            }
        }

        /// <summary>
        /// Transfer files from one location to another
        /// </summary>
        /// <param name="localPath">Path of the local file</param>
        /// <param name="remotePath">Path of the remote file to copy to device</param>
        /// <returns>True if success, false otherwise</returns>
        public bool TransferFile(string localPath, string remotePath)
        {
            // Binary mode copies bytes without line-ending conversion. The false argument keeps
            // the local file after upload.
            bool success = true;

            // if we have a session, we can use it
            if (this.session != null)
            {
                try
                {
                    TransferOptions transferOptions = new TransferOptions();
                    transferOptions.TransferMode = TransferMode.Binary;

                    // initiate a transfer
                    TransferOperationResult transferResult = this.session.PutFiles(localPath, remotePath, false, transferOptions);

                    // Throw on any error
                    transferResult.Check();

                    // Print results
                    foreach (TransferEventArgs transfer in transferResult.Transfers)
                    {
                        this.LogInfo(string.Format("Upload of {0} succeeded", transfer.FileName));
                    }
                }
                catch (Exception e)
                {
                    this.LogError(e);
                    success = false;
                }
            }
            else
            {
                this.LogError("Session not connected");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Test the connection is OK with our current parameters
        /// </summary>
        /// <returns>True if OK, false if the test connection failed</returns>
        public bool TestConnection()
        {
            // Uses a separate throwaway session with a 15-second timeout and never touches the
            // member session. Returns true if the open succeeds or is actively refused, and false
            // on a timeout or any other exception.
            bool success = false;

            try
            {
                // use SCP protocol to talk to the arm linux system
                Session testSession = new Session();
                testSession.DisableVersionCheck = true;

                SessionOptions sessionOptions = new SessionOptions
                {
                    Protocol = WinSCP.Protocol.Scp,
                    HostName = this.HostName,
                    UserName = "root",
                    Password = "", // we don't need a password - we use the PPK in the client
                    SshHostKeyFingerprint = this.SshHostKeyFingerprint,
                    Timeout = new TimeSpan(0, 0, 15), // connection timeout
                    SshPrivateKeyPath = AvatarConnection.PPKPath
                };

                // do the connection
                LogMessage("Establishing a connection to " + this.HostName);
                testSession.Open(sessionOptions);
                LogMessage("Connection successful");
                testSession.Close();
                success = true;
            }
            catch (Exception e)
            {
                // The result depends on the wording of the exception message. A message worded
                // differently falls through and leaves false.
                if (e.Message.IndexOf("Timeout") > -1)
                {
                    success = false; // no point researching, the unit has just not started post power up boot
                }
                else if (e.Message.IndexOf("target machine actively refused") > -1)
                {
                    success = true; // on newer hardware power cycling reteaches SSH and so the connection attempt is refused - though the reset may take some seconds to happen
                }
            }

            return success;
        }

        /// <summary>
        /// Validate that our connection details are OK - we check that it is a valid IP address.
        /// </summary>
        /// <returns>True if success, false otherwise</returns>
        public bool ValidateConnectionDetails()
        {
            // Only IP literals pass, so a name such as "device.local" fails, and so does a null
            // HostName.
            bool success = true;

            // we can only talk to IP address at this point so throw away anything else suggesting it is not IP if it is not IP
            IPAddress address = null;
            if (IPAddress.TryParse(this.HostName, out address) == true)
            {
                // HostName is rewritten to the parsed form. For example,
                // "FE80:0000:0000:0000:0000:0000:0000:0001" becomes "fe80::1".
                this.HostName = address.ToString();
            }
            else
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Wait for the connection to be valid and signaling everything is OK to connect to with our current configuration; or timeout
        /// </summary>
        /// <param name="timeout">Maximum time to try to connect</param>
        /// <returns>True if we connected; false otherwise</returns>
        public bool WaitConnection(TimeSpan timeout)
        {
            // Calls TestConnection back to back with no delay. A timeout of TimeSpan.Zero waits
            // forever. The deadline is only checked after a failed test, so one test of up to 15
            // seconds can overrun it.
            bool success = true;

            DateTime finish = DateTime.Now;
            finish = finish.Add(timeout);

            while (this.TestConnection() == false)
            {
                if (timeout != TimeSpan.Zero)
                {
                    if (finish < DateTime.Now)
                    {
                        success = false;
                        break;
                    }
                }
            }

            // This closes any session opened earlier, so Connect has to be called after this wait,
            // not before.
            this.Disconnect();
            return success;
        }

        /// <summary>
        /// Wait for the connection to be invalid and signaling eerything is OK; or timeout
        /// </summary>
        /// <param name="timeout">Maximum time to try to connect</param>
        /// <returns>True if we disconnected; false otherwise</returns>
        public bool WaitDisconnect(TimeSpan timeout)
        {
            // The inverse of WaitConnection. A refused connection still counts as reachable here,
            // because TestConnection returns true for it.
            bool success = true;

            DateTime finish = DateTime.Now;
            finish = finish.Add(timeout);

            while (this.TestConnection() == true)
            {
                if (timeout != TimeSpan.Zero)
                {
                    if (finish < DateTime.Now)
                    {
                        success = false;
                        break;
                    }
                }
            }

            return success;
        }

        private void LogCommand(string message)
        {
            if (this.SuppressMessages == false)
            {
                if (this.OnMessage != null)
                {
                    this.OnMessage(this, new AvatarConnectionMessageEventArgs() { MessageType = AvatarConnectionMessageType.Command, Message = string.Format("{0}", message) });
                }
            }
        }

        private void LogError(Exception e)
        {
            if (this.SuppressMessages == false)
            {
                if (this.OnMessage != null)
                {
                    // Formatting the exception with {0} uses its ToString, so the log includes the
                    // type and stack trace, not just the message.
                    this.OnMessage(this, new AvatarConnectionMessageEventArgs() { MessageType = AvatarConnectionMessageType.Error, Message = string.Format("{0}", e) });
                }
            }
        }

        private void LogError(string message)
        {
            if (this.SuppressMessages == false)
            {
                if (this.OnMessage != null)
                {
                    this.OnMessage(this, new AvatarConnectionMessageEventArgs() { MessageType = AvatarConnectionMessageType.Error, Message = string.Format("{0}", message) });
                }
            }
        }

        private void LogInfo(string message)
        {
            if (this.SuppressMessages == false)
            {
                if (this.OnMessage != null)
                {
                    this.OnMessage(this, new AvatarConnectionMessageEventArgs() { MessageType = AvatarConnectionMessageType.Info, Message = string.Format("{0}", message) });
                }
            }
        }

        /// <summary>
        /// Pumps the Windows Forms message loop until the timer ticks, so UI events keep being
        /// processed while waiting. Zero or negative values return at once.
        /// </summary>
        public void Wait(int milliseconds)
        {
            var timer1 = new System.Windows.Forms.Timer();
            if (milliseconds == 0 || milliseconds < 0) return;

            timer1.Interval = milliseconds;
            timer1.Enabled = true;
            timer1.Start();

            // Attaching the handler after Start is fine, because the tick can only be raised from
            // the DoEvents call on this thread.
            timer1.Tick += (s, e) =>
            {
                timer1.Enabled = false;
                timer1.Stop();
            };

            while (timer1.Enabled)
            {
                System.Windows.Forms.Application.DoEvents();
            }
        }

        public AvatarConnectionMessageEventHandler OnMessage; // use <T> rather than Delegate otherwise += is a problem in code as it has no add method
    }
}
