using System.IO;
using System.Linq;
using ALVEZO.Avatar.Model;
using Xunit;

namespace ALVEZO.Tests
{
    public class CommandInterpreterTests
    {
        [Fact]
        public void AnyFailedCheckFailsTheCommandEvenWhenALaterOnePasses()
        {
            using (Device device = new Device())
            {
                // Checks.xml holds checks where one fails, and RunState must report errors even
                // though a later check passes.
                AvatarConnectionCommands commands = device.Run("Checks.xml");

                Assert.Equal(AvatarConnectionRunState.Errors, commands.RunState);
                Assert.Equal("Step 1", commands.ErrorCode); // the first command passed on its second alternative
                // The failed check's expected text reaches the log through OnMessage.
                Assert.Contains(device.Log, line => line.Contains("Expected: gamma"));
            }
        }

        [Fact]
        public void DefaultsAreSubstitutedAndStopOnErrorFalseGoesOn()
        {
            using (Device device = new Device())
            {
                // No parameter values are passed, so the run relies on the defaults in the file.
                AvatarConnectionCommands commands = device.Run("Parameters.xml");

                Assert.Equal(AvatarConnectionRunState.Success, commands.RunState);
                // The exact echo line must appear twice, which shows that the default went into
                // the command and that the run carried on past that step.
                Assert.Equal(2, device.Log.Count(line => line == "Executing: echo hello"));
            }
        }

        [Fact]
        public void SetRegionTakesTheFirstMatchingPrefixAndFailsWithNone()
        {
            using (Device device = new Device())
            {
                // Serial XY123 must match a region prefix, after which the device's country file
                // reads GB.
                Assert.Equal(AvatarConnectionRunState.Success, device.Run("Region.xml", "serial", "XY123").RunState);
                Assert.Equal("GB", device.Output("cat \"$DEVICE_STATE/country\""));

                // QQ123 matches no prefix, so the run ends with errors.
                Assert.Equal(AvatarConnectionRunState.Errors, device.Run("Region.xml", "serial", "QQ123").RunState);
            }
        }

        [Fact]
        public void VersionCheckComparesTheDeviceVersion()
        {
            using (Device device = new Device())
            {
                // Version 100 passes with GE, while 123 fails with LT.
                Assert.Equal(AvatarConnectionRunState.Success, device.Run("Version.xml", "version", "100", "comparison", "GE").RunState);
                Assert.Equal(AvatarConnectionRunState.Errors, device.Run("Version.xml", "version", "123", "comparison", "LT").RunState);
            }
        }

        [Fact]
        public void TransferDeliversAFileAndAMissingFileStopsTheRun()
        {
            // The file holds its own temporary name, so its content is unique and a copy left on
            // the device by an earlier run cannot pass.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "delivered " + Path.GetFileName(file));
            using (Device device = new Device())
            {
                // The content parameter carries the text the device must end up holding.
                AvatarConnectionCommands commands = device.Run("Transfer.xml", "file", file, "content", File.ReadAllText(file));
                Assert.Equal(AvatarConnectionRunState.Success, commands.RunState);

                // A path that does not exist makes the transfer fail.
                commands = device.Run("Transfer.xml", "file", file + ".missing", "content", string.Empty);
                Assert.Equal(AvatarConnectionRunState.Errors, commands.RunState);
                Assert.Equal("Step 2", commands.ErrorCode); // the two parameters, then the transfer stopped it
            }
            File.Delete(file);
        }

        [Fact]
        public void EchoResourceWritesAResourceHoldingAQuote()
        {
            using (Device device = new Device())
            {
                // A successful run is the only check that the resource holding a quote was
                // written.
                Assert.Equal(AvatarConnectionRunState.Success, device.Run("Echo.xml").RunState);
            }
        }

        [Fact]
        public void WithoutASessionCommandsAndTransfersFail()
        {
            // Connect is never called, so there is no session.
            AvatarConnection connection = new AvatarConnection();

            Assert.False(connection.ExecuteCommand("echo", null));
            Assert.False(connection.TransferFile("a", "/tmp/a"));
        }

        [Fact]
        public void ADeviceShowingAnotherHostKeyIsRefusedAndNoSessionIsKept()
        {
            AvatarConnection connection = new AvatarConnection() { HostName = "127.0.0.1", SshHostKeyFingerprint = "ssh-ed25519 255 AAAAC3NzaC1lZDI1NTE5AAAAIPvMH+fJIrWzRnSH2XC" };
            // The key file is written as for a real connection and removed at the end, because the
            // tests share it.
            connection.ExtractPPKFile();

            Assert.False(connection.Connect());
            Assert.False(connection.Connect()); // the failed session was not kept
            Assert.False(connection.ExecuteCommand("echo", null));
            connection.RemovePPKFile();
        }
    }
}
