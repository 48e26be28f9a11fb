// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll), holding only what the ALVEZO programs call.
// It is not WinSCP: commands run on an SSH exec channel and files go up by SCP, through SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol
    {
        Scp
    }

    public enum TransferMode
    {
        Binary
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SshHostKeyFingerprint { get; set; }
        public TimeSpan Timeout { get; set; }
        public string SshPrivateKeyPath { get; set; }
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
    }

    public class CommandExecutionResult
    {
        public bool IsSuccess { get; internal set; }
        public string Output { get; internal set; }
        public string ErrorOutput { get; internal set; }
    }

    public class TransferEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
    }

    public class TransferOperationResult
    {
        internal Exception Failure { get; set; }

        public List<TransferEventArgs> Transfers { get; } = new List<TransferEventArgs>();

        /// <summary>
        /// Throws the failure of a transfer that did not succeed.
        /// </summary>
        public void Check()
        {
            if (Failure != null)
            {
                throw Failure;
            }
        }
    }

    public class SessionLocalException : Exception
    {
        public SessionLocalException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class Session : IDisposable
    {
        private SshClient ssh;
        private ScpClient scp;

        public bool DisableVersionCheck { get; set; }

        public void Open(SessionOptions options)
        {
            if (string.IsNullOrEmpty(options.SshHostKeyFingerprint))
            {
                throw new ArgumentException("SessionOptions.SshHostKeyFingerprint is not set");
            }
            AuthenticationMethod method = string.IsNullOrEmpty(options.SshPrivateKeyPath)
                ? (AuthenticationMethod)new PasswordAuthenticationMethod(options.UserName, options.Password)
                : new PrivateKeyAuthenticationMethod(options.UserName, new PrivateKeyFile(FindFile(options.SshPrivateKeyPath)));
            ConnectionInfo info = new ConnectionInfo(options.HostName, options.UserName, method) { Timeout = options.Timeout };
            ssh = new SshClient(info);
            scp = new ScpClient(info);
            ssh.HostKeyReceived += (s, e) => e.CanTrust = Matches(options.SshHostKeyFingerprint, e);
            scp.HostKeyReceived += (s, e) => e.CanTrust = Matches(options.SshHostKeyFingerprint, e);
            try
            {
                ssh.Connect();
                scp.Connect();
            }
            catch
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            scp?.Dispose();
            ssh?.Dispose();
            scp = null;
            ssh = null;
        }

        public void Dispose()
        {
            Close();
        }

        public CommandExecutionResult ExecuteCommand(string command)
        {
            // WinSCP runs no interactive commands: their input is empty
            using (SshCommand run = Connected(ssh).RunCommand("exec </dev/null; " + command))
            {
                return new CommandExecutionResult { IsSuccess = run.ExitStatus == 0, Output = run.Result, ErrorOutput = run.Error };
            }
        }

        /// <summary>
        /// Uploads one local file; a remote path that ends in '/' is a folder that keeps the file's name.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            TransferOperationResult result = new TransferOperationResult();
            Connected(scp);
            try
            {
                FileInfo local = new FileInfo(localPath);
                scp.Upload(local, remotePath.EndsWith("/") ? remotePath + local.Name : remotePath);
                result.Transfers.Add(new TransferEventArgs { FileName = local.FullName });
                if (remove)
                {
                    local.Delete();
                }
            }
            catch (Exception e)
            {
                result.Failure = e;
            }
            return result;
        }

        private static T Connected<T>(T client) where T : BaseClient
        {
            if (client == null || !client.IsConnected)
            {
                throw new SessionLocalException("Connection has been unexpectedly closed");
            }
            return client;
        }

        /// <summary>
        /// A fingerprint is given as "type bits fingerprint" or the fingerprint alone, in SHA-256 (base64) or MD5 (hex) form.
        /// </summary>
        private static bool Matches(string fingerprint, Renci.SshNet.Common.HostKeyEventArgs key)
        {
            string given = fingerprint.Trim().Split(' ').Last().TrimEnd('=');
            return given == key.FingerPrintSHA256.TrimEnd('=') || string.Equals(given, key.FingerPrintMD5, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Windows finds a file whatever the case of its name; on other systems the folder is searched for it.
        /// </summary>
        private static string FindFile(string path)
        {
            string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            return File.Exists(full) ? full : Directory.GetFiles(Path.GetDirectoryName(full)).FirstOrDefault(f => string.Equals(f, full, StringComparison.OrdinalIgnoreCase)) ?? full;
        }
    }
}
