using System;
using System.Collections.Generic;
using System.Linq;
using ALVEZO.Avatar.Model;
using Xunit;

// The tests share the device stand-in and the key file that ExtractPPKFile writes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVEZO.Tests
{
    /// <summary>
    /// An AvatarConnection to the device stand-in, joined as the programs' Run methods join it.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public Device()
        {
            Connection = new AvatarConnection() { HostName = "127.0.0.1" };
            Connection.OnMessage += (sender, e) => Log.Add(e.Message);
            Connection.ExtractPPKFile();
            Assert.True(Connection.ValidateConnectionDetails());
            Assert.True(Connection.WaitConnection(new TimeSpan(0, 0, 30)));
            Assert.True(Connection.Connect());
        }

        public AvatarConnection Connection { get; private set; }

        public List<string> Log { get; } = new List<string>();

        /// <summary>
        /// Loads a command file, sets parameters from name and value pairs, and runs it all.
        /// </summary>
        public AvatarConnectionCommands Run(string commandFile, params string[] values)
        {
            AvatarConnectionCommands commands = new AvatarConnectionCommands(Connection);
            Assert.True(commands.Load(commandFile));
            for (int i = 0; i < values.Length; i += 2)
            {
                commands.Parameters.First(p => p.Name == values[i]).Value = values[i + 1];
            }
            commands.ExecuteAll();
            return commands;
        }

        public string Output(string command)
        {
            return Connection.ExecuteCommandWithOutput(command);
        }

        public void Dispose()
        {
            Connection.RemovePPKFile();
            Connection.Disconnect();
        }
    }
}
