/*
 * Wraps a WinSCP session to run shell commands on a host and upload files to it over SCP, and
 * reports each step through the OnMessage handler. Connect checks that HostName is an IP address,
 * then opens one session and keeps it in the session field, which ExecuteCommand,
 * ExecuteCommandWithOutput and TransferFile all use. Disconnect closes that session and clears it.
 * Sign-in uses a private key file at PPKPath, which ExtractPPKFile writes from an embedded
 * resource and RemovePPKFile deletes, so the file has to exist before Connect or TestConnection
 * runs. TestConnection opens and closes a separate short-lived session, and WaitConnection and
 * WaitDisconnect call it repeatedly until the host's state changes or the timeout passes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WinSCP;

namespace ALVEZO.Avatar.Model
{
    /// <summary>
    /// Implements IAvatarConnection for a host reached over the network; each instance is stateful
    /// and holds at most one open session at a time.
    /// </summary>
    public class AvatarConnection : IAvatarConnection
    {
        /// <summary>
        /// Session shared by the command and transfer methods; null means not connected, and each
        /// of those methods checks it first and logs "Session not connected" instead of running.
        /// </summary>
        private Session session;
        private string fingerprint = string.Empty;

        /// <summary>
        /// A public delegate field rather than an event, so callers assign it directly; every Log
        /// method calls it synchronously on the calling thread, and skips it while SuppressMessages
        /// is true or while it is null.
        /// </summary>
        public AvatarConnectionMessageEventHandler OnMessage;

        public AvatarConnection()
        {
            SuppressMessages = false;
            // Read from the SshHostKeyFingerprint appSettings entry; if that entry is absent this
            // is null, and Connect and TestConnection pass it to WinSCP as it is.
            SshHostKeyFingerprint = ConfigurationManager.AppSettings["SshHostKeyFingerprint"];
        }

        /// <summary>
        /// Constructs the path to the PPK file
        /// </summary>
        public static string PPKPath
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();

                var assemblyFileInfo = new FileInfo(assembly.Location);

                // The key file sits in the same folder as this assembly under a fixed name, so
                // ExtractPPKFile, RemovePPKFile, Connect and TestConnection all work on the same
                // file.
                return assemblyFileInfo.DirectoryName + "\\WINSCParc.dll";
            }
        }

        /// <summary>
        /// Gets/sets the host name
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets/sets whether messages should be suppressed in the output window
        /// </summary>
        public bool SuppressMessages { get; set; }

        /// <summary>
        /// Gets/sets the device's host key, which the program's .config gives
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }

        /// <summary>
        /// Connects to the host
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            // ret starts true, so calling Connect while a session is already held does nothing and
            // still reports success.
            bool ret = true;

            try
            {
                // A new session is only built when none is held; an existing one is reused without
                // checking that it is still open.
                if (session == null)
                {
                    // ValidateConnectionDetails also rewrites HostName into its canonical IP text
                    // before the options below use it.
                    if (ValidateConnectionDetails())
                    {
                        // Setup session options
                        session = new Session();

                        // Skips WinSCP's check that its .NET assembly and its executable have
                        // matching versions.
                        session.DisableVersionCheck = true;

                        // The 30-minute timeout governs this long-lived session, in contrast to
                        // the 15 seconds that TestConnection uses for a single probe.
                        var sessionOptions = new SessionOptions
                        {
                            Protocol = Protocol.Scp,
                            HostName = HostName,
                            UserName = "root",
                            Password = "",
                            SshHostKeyFingerprint = SshHostKeyFingerprint,
                            Timeout = new TimeSpan(0, 30, 0),
                            SshPrivateKeyPath = PPKPath
                        };

                        LogMessage("Establishing a connection to " + HostName);
                        // Open throws on any failure, such as an unreachable host, a host key
                        // mismatch or a rejected key, and the catch below handles it.
                        session.Open(sessionOptions);

                        LogMessage("Connected successfully");
                    }
                    else
                    {
                        LogError("Invalid Connection Details");
                        ret = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including one thrown by Open, is logged as an error and
                // makes Connect return false.
                LogError(ex);
                Disconnect(); // a session that did not open is not kept
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Disconnects from the host
        /// </summary>
        public void Disconnect()
        {
            if (session != null)
            {
                try
                {
                    session.Close();
                }
                catch
                {
                }
            }

            fingerprint = string.Empty;

            session = null;
        }

        /// <summary>
        /// Executes the SSH command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="tests"></param>
        /// <returns></returns>
        public bool ExecuteCommand(string command, string[] tests)
        {
            bool ret = true;

            if (session != null)
            {
                try
                {
                    LogCommand("Executing: " + command);
                    // IsSuccess below reflects whether the remote command exited with code zero; a
                    // command that fails leaves the session open for later calls.
                    CommandExecutionResult result = session.ExecuteCommand(command);

                    if (result.IsSuccess)
                    {
                        bool success = true;

                        string error = string.Empty;
                        // When tests is null, only the exit status decides the result.
                        if (tests != null)
                        {
                            // Every test must pass. Within one test, '|' separates alternatives
                            // and finding any one of them is enough. For example, with tests
                            // {"OK|DONE", "ready"} the output must contain "ready" and also "OK"
                            // or "DONE".
                            foreach (string test in tests)
                            {
                                // An empty test splits into one empty string, which IndexOf finds
                                // at position 0, so it always passes.
                                var search = test.Split('|');
                                bool passed = false;
                                foreach (var s in search)
                                {
                                    if (result.Output.IndexOf(s) > -1)
                                    {
                                        passed = true;
                                        break;
                                    }
                                }

                                // Failed tests are collected rather than ending the loop at the
                                // first one, so the logged error lists every missing expectation.
                                if (!passed)
                                {
                                    success = false;
                                    error += "Expected: " + test + Environment.NewLine;
                                }
                            }
                        }

                        if (success)
                        {
                            LogInfo(result.Output);
                        }
                        else
                        {
                            // The list of failed expectations comes first, followed by the full
                            // command output.
                            LogError(error + result.Output);
                            ret = false;
                        }
                    }
                    else
                    {
                        // A nonzero exit logs only the error output, and the tests are not
                        // evaluated.
                        LogError(result.ErrorOutput);
                        ret = false;
                    }
                }
                catch (SessionLocalException e)
                {
                    LogError(e);
                    ret = false;
                }
                catch (Exception e)
                {
                    LogError(e);
                    ret = false;
                }
            }
            else
            {
                LogError("Session not connected");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Return the output of a ssh command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public string ExecuteCommandWithOutput(string command)
        {
            // Every failure path, whether no session, a nonzero exit or an exception, returns this
            // empty string, so callers cannot tell a failure from empty output except through the
            // logged errors.
            string ret = string.Empty;

            if (session != null)
            {
                try
                {
                    LogCommand("Executing: " + command);
                    CommandExecutionResult result = session.ExecuteCommand(command);

                    if (result.IsSuccess)
                    {
                        // Output is returned exactly as WinSCP captured it, without trimming.
                        ret = result.Output;
                        LogInfo(result.Output);
                    }
                    else
                    {
                        LogError(result.ErrorOutput);
                    }
                }
                catch (SessionLocalException e)
                {
                    LogError(e);
                }
                catch (Exception e)
                {
                    LogError(e);
                }
            }
            else
            {
                LogError("Session not connected");
            }

            return ret;
        }

        /// <summary>
        /// Extracts the key file to the application folder
        /// </summary>
        public void ExtractPPKFile()
        {
            // Nothing is written when the key file already exists, so an existing file is never
            // overwritten.
            if(!File.Exists(PPKPath))
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Keeps the simple name before the first comma of FullName; for example "Name,
                // Version=..., Culture=..." gives "Name".
                string name = assembly.FullName.Substring(0, assembly.FullName.IndexOf(","));

                var assemblyFileInfo = new FileInfo(assembly.Location);
                string assemblyFolder = assemblyFileInfo.DirectoryName;

                // The resource is looked up by its exact manifest name. If no resource has this
                // name, GetManifestResourceStream returns null and the Seek call below throws.
                var resourceName = name + ".WinSCP" + ".alvezo_debug_key.ppk";

                if(!File.Exists(assemblyFolder + "\\" + "WinSCParc.dll"))
                {
                    Stream stream = assembly.GetManifestResourceStream(resourceName);
                    stream.Seek(0, SeekOrigin.Begin);
                    // FileMode.CreateNew throws if the file already exists, and the existence
                    // check above guards against that.
                    FileStream fileStream = new FileStream(assemblyFolder + "\\" + "WinSCParc.dll", FileMode.CreateNew);
                    stream.CopyTo(fileStream);
                    fileStream.Flush();
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Removes the key file from the application folder
        /// </summary>
        public void RemovePPKFile()
        {
            if(File.Exists(PPKPath))
            {
                // Deleting the key file means Connect and TestConnection cannot sign in until
                // ExtractPPKFile runs again.
                File.Delete(PPKPath);
            }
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
        /// Transfers a local file to a remote location
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="remotePath"></param>
        /// <returns></returns>
        public bool TransferFile(string localPath, string remotePath)
        {
            bool ret = true;

            if (session != null)
            {
                try
                {
                    TransferOptions transferOptions = new TransferOptions();
                    transferOptions.TransferMode = TransferMode.Binary;

                    // The false argument keeps the local file after upload; binary mode copies the
                    // bytes without converting line endings.
                    TransferOperationResult transferResult = session.PutFiles(localPath, remotePath, false, transferOptions);

                    // Throw on any error
                    transferResult.Check();

                    // Print results
                    foreach (TransferEventArgs transfer in transferResult.Transfers)
                    {
                        // One line is logged for each file transferred, so a wildcard localPath
                        // can produce several lines.
                        LogInfo(string.Format("Upload of {0} succeeded", transfer.FileName));
                    }
                }
                catch (Exception e)
                {
                    LogError(e);
                    ret = false;
                }
            }
            else
            {
                LogError("Session not connected");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// The probe runs in its own Session and never touches the session field, so it does not
        /// disturb an open connection.
        /// </summary>
        public bool TestConnection()
        {
            bool ret = false;

            try
            {
                // Setup session options
                Session s = new Session();
                s.DisableVersionCheck = true;

                // The 15-second timeout limits how long a single probe, and so each pass of
                // WaitConnection or WaitDisconnect, can block.
                var sessionOptions = new SessionOptions
                {
                    Protocol = Protocol.Scp,
                    HostName = HostName,
                    UserName = "root",
                    Password = "",
                    SshHostKeyFingerprint = SshHostKeyFingerprint,
                    Timeout = new TimeSpan(0, 0, 15),
                    SshPrivateKeyPath = PPKPath
                };

                // Connect
                LogMessage("Establishing a connection to " + HostName);
                // A failed Open throws, which skips both the success message and ret = true.
                s.Open(sessionOptions);

                // Disconnect                   
                LogMessage("Connection successful");

                // The probe session is closed straight away; only whether Open succeeded matters.
                s.Close();

                ret = true;
            }
            catch (Exception e)
            {
                // The result depends on the exception text. A message containing "Timeout" gives
                // false, one containing "target machine actively refused" gives true, and any
                // other exception leaves ret false. Exceptions are not logged here.
                if (e.Message.IndexOf("Timeout") > -1)
                {
                    ret = false;
                }
                else if (e.Message.IndexOf("target machine actively refused") > -1)
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Validate the connection details
        /// </summary>
        /// <returns></returns>
        public bool ValidateConnectionDetails()
        {
            bool ret = true;

            System.Net.IPAddress ip_address;
            // TryParse accepts IPv4 or IPv6 text, so a DNS name fails and Connect refuses it; a
            // null HostName also fails.
            if (System.Net.IPAddress.TryParse(HostName, out ip_address))
            {
                // Stores the canonical form, for example "0:0:0:0:0:0:0:1" becomes "::1".
                HostName = ip_address.ToString();
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        public bool WaitConnection(TimeSpan timeout)
        {
            bool ret = true;

            DateTime time_marker = DateTime.Now;

            // The deadline is fixed once at the start, measured in local clock time.
            time_marker = time_marker.Add(timeout);
            // Probes run back to back with no pause between them; each one can block for up to 15
            // seconds.
            while(!TestConnection())
            {
                // A zero timeout waits with no limit. The deadline is only checked after a failed
                // probe, so the call returns false at the first failed probe that ends after the
                // deadline, which can be up to one probe later than the timeout.
                if ((timeout != TimeSpan.Zero) && (time_marker < DateTime.Now))
                {
                    ret = false;
                    break;
                }
            }

            // Any held session is dropped whether or not the wait succeeded, so Connect has to be
            // called again before running commands.
            Disconnect();

            return ret;
        }

        public bool WaitDisconnect(TimeSpan timeout)
        {
            bool ret = true;

            DateTime time_marker = DateTime.Now;

            time_marker = time_marker.Add(timeout);
            // Keeps probing while TestConnection reports true, and that includes the
            // refused-connection case it treats as true.
            while (TestConnection())
            {
                if ((timeout != TimeSpan.Zero) && (time_marker < DateTime.Now))
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Logs a command against this connection
        /// </summary>
        /// <param name="message"></param>
        private void LogCommand(string message)
        {
            if ((!SuppressMessages) && (OnMessage != null))
            {
                OnMessage(this, new AvatarConnectionMessageEventArgs()
                {
                    MessageType = AvatarConnectionMessageType.Command,
                    Message = string.Format("{0}", message)
                });
            }
        }

        /// <summary>
        /// Logs an error against this connection
        /// </summary>
        /// <param name="e"></param>
        private void LogError(Exception e)
        {
            if ((!SuppressMessages) && (OnMessage != null))
            {
                // Formatting the exception uses its ToString, so the message includes the
                // exception type and stack trace, not only its Message.
                OnMessage(this, new AvatarConnectionMessageEventArgs()
                {
                    MessageType = AvatarConnectionMessageType.Error,
                    Message = string.Format("{0}", e)
                });
            }
        }

        /// <summary>
        /// Logs an error against this connection
        /// </summary>
        /// <param name="message"></param>
        private void LogError(string message)
        {
            if ((!SuppressMessages) && (OnMessage != null))
            {
                OnMessage(this, new AvatarConnectionMessageEventArgs()
                {
                    MessageType = AvatarConnectionMessageType.Error,
                    Message = string.Format("{0}", message)
                });
            }
        }

        /// <summary>
        /// Logs a message against this connection
        /// </summary>
        /// <param name="message"></param>
        private void LogInfo(string message)
        {
            if ((!SuppressMessages) && (OnMessage != null))
            {
                OnMessage(this, new AvatarConnectionMessageEventArgs()
                {
                    MessageType = AvatarConnectionMessageType.Info,
                    Message = string.Format("{0}", message)
                });
            }
        }

        /// <summary>
        /// Waits while still processing window messages, so the UI keeps responding during the
        /// delay.
        /// </summary>
        public void Wait(int milliseconds)
        {
            var timer1 = new System.Windows.Forms.Timer();
            // A zero or negative delay returns at once; the timer created above is then never
            // started.
            if (milliseconds == 0 || milliseconds < 0) return;

            timer1.Interval = milliseconds;
            timer1.Enabled = true;
            timer1.Start();

            // The handler stops the timer at its first tick, which ends the loop below.
            timer1.Tick += (s, e) =>
            {
                timer1.Enabled = false;
                timer1.Stop();
            };

            // A Windows Forms timer ticks through the message queue of the thread that created it,
            // so this loop has to pump messages with DoEvents for the tick to arrive; other UI
            // events can also run during the wait.
            while (timer1.Enabled)
            {
                Application.DoEvents();
            }
        }
    }
}
