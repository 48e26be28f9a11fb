/*
 * Declares what the command runner needs from a device connection: running commands with
 * expected-output tests, reading command output, transferring files, waiting for connection or
 * disconnection, and logging. The runner sets SuppressMessages to true around elements that ask
 * for it and clears it after each element.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using ALVEZO.Avatar.Model;

namespace ALVEZO.Avatar.Model
{
	public delegate void AvatarConnectionMessageEventHandler(object sender, AvatarConnectionMessageEventArgs e);

	public enum AvatarConnectionMessageType
	{ 
		Command,
		Info,
		Error,
		Message
	}

	public interface IAvatarConnection
	{
		String HostName { get; set; }
		bool SuppressMessages { get; set; }
		bool Connect();
		void Disconnect();
		bool ExecuteCommand(string command, string[] tests);
		String ExecuteCommandWithOutput(string command);
		void ExtractPPKFile();
		void LogMessage(string message);
		void RemovePPKFile();
		bool TransferFile(string localPath, string remotePath);
		bool ValidateConnectionDetails();
		bool WaitConnection(TimeSpan timeout);
		bool WaitDisconnect(TimeSpan timeout);
	}
}
