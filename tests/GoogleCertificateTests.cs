using System;
using System.IO;
using System.Reflection;
using System.Text;
using ALVEZO.Avatar.Model;
using ALVEZO.GoogleCertificate.Burner.Messages;
using Xunit;

namespace ALVEZO.Tests
{
    public class GoogleCertificateTests
    {
        private static string Key(string device)
        {
            // read as EthernetCertificateBurner.Run and AvatarMessage read it
            string resource = "ALVEZO.GoogleCertificate.Burner.Certificate." + device + ".key.encrypted";
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Request(AvatarMessage message)
        {
            // ToRequestByteArray gives a length and a buffer, and only the first Item1 bytes form
            // the request.
            Tuple<int, byte[]> request = message.ToRequestByteArray();
            return Encoding.ASCII.GetString(request.Item2, 0, request.Item1);
        }

        [Fact]
        public void EthernetBurnStoresTheChosenKeyOnTheDevice()
        {
            using (Device device = new Device())
            {
                // The old key is removed, so the later read can only show what this run stored.
                device.Output("rm -f \"$DEVICE_STATE/key\"");

                // A null command file is passed, as NumberBurner.Run passes it to Load, and the
                // chosen key is set as the certificate parameter.
                AvatarConnectionCommands commands = device.Run(null, "certificate", Key("SampleDevice1"));

                Assert.Equal(AvatarConnectionRunState.Success, commands.RunState);
                // Both sides are trimmed, so a trailing line end from echo or cat does not affect
                // the comparison.
                Assert.Equal(Key("SampleDevice1").Trim(), device.Output("cat \"$DEVICE_STATE/key\"").Trim());
            }

            // Validation refuses a connection whose host name is burner.local.
            Assert.False(new AvatarConnection() { HostName = "burner.local" }.ValidateConnectionDetails());
        }

        [Fact]
        public void BytesUpToCrLfMakeOneTrimmedMessageAndTheNextStartsClean()
        {
            AvatarMessage message = new AvatarMessage(AvatarMessageType.Message);
            message.Initialise();
            foreach (byte b in Encoding.ASCII.GetBytes(" root@unit1:~# \r"))
            {
                message.ProcessByte(b);
            }
            // Bytes up to and including the carriage return leave the message open, and only the
            // line feed completes it.
            Assert.False(message.IsComplete());

            message.ProcessByte((byte)'\n');
            Assert.True(message.IsComplete());
            // Leading and trailing spaces are trimmed from the text.
            Assert.Equal("root@unit1:~#", message.Message);

            // Initialise clears the message, so the second line keeps nothing from the first.
            message.Initialise();
            foreach (byte b in Encoding.ASCII.GetBytes("ok\r\n"))
            {
                message.ProcessByte(b);
            }
            Assert.Equal("ok", message.Message);
        }

        [Fact]
        public void StageRequestsCarryTheChosenKeyAndTheirCommands()
        {
            string copy = Request(new AvatarMessage(AvatarMessageType.CopyCertificate) { Device = "SampleDevice2" });
            // The key is echoed in single quotes into Device.key.encrypted and ends with the
            // platform newline.
            Assert.Equal("echo '" + Key("SampleDevice2") + "' > Device.key.encrypted" + Environment.NewLine, copy);
            // A device name followed by " (spare)" builds the same request as the plain name.
            Assert.Equal(copy, Request(new AvatarMessage(AvatarMessageType.CopyCertificate) { Device = "SampleDevice2 (spare)" }));

            Assert.Contains("teeStoreKey -g -e -f Device.key.encrypted", Request(new AvatarMessage(AvatarMessageType.InstallPrivateKey)));
            Assert.Contains("restart", Request(new AvatarMessage(AvatarMessageType.TidyAndRestart)));
        }
    }
}
