using System;
using System.Text;
using ALVEZO.Avatar.Model;
using ALVEZO.SerialNumber.Burner.Messages;
using ALVEZO.SerialNumber.Burner.Model;
using Xunit;

namespace ALVEZO.Tests
{
    public class SerialNumberTests
    {
        private static string Request(AvatarMessage message)
        {
            Tuple<int, byte[]> request = message.ToRequestByteArray();
            return Encoding.ASCII.GetString(request.Item2, 0, request.Item1);
        }

        [Fact]
        public void BurnWritesTheSerialNumberAndMACAddressIntoTheDevice()
        {
            // Seven digits come from the clock, so ticks ending in 0001234 give ALV-CB0001234, and
            // a value left by an earlier run is unlikely to match.
            string serialNumber = "ALV-CB" + (DateTime.Now.Ticks % 10000000).ToString("D7");
            using (Device device = new Device())
            {
                AvatarConnectionCommands commands = device.Run("SerialNumber.xml", "serialNumber", serialNumber, "macAddress", "00:11:22:AA:BB:CC");

                Assert.Equal(AvatarConnectionRunState.Success, commands.RunState);
                // FactoryTest get prints the result as "name = value".
                Assert.Equal("serialnumber = " + serialNumber, device.Output("FactoryTest get serialnumber").Trim());
                Assert.Equal("ethernetmac = 00:11:22:AA:BB:CC", device.Output("FactoryTest get ethernetmac").Trim());
            }
        }

        [Fact]
        public void RecordTextParsesIntoItsFieldsAndWritesBackTheSame()
        {
            // The text is the 7-character number, the 12-character MAC address and the 2-character
            // MY, followed by the unallocated date and a newline.
            string text = "0001234001122AABBCCCB" + DataRecord.UNALLOCATED_DATE + Environment.NewLine;

            DataRecord record = DataRecord.FromString(text);
            Assert.Equal("0001234", record.Number);
            Assert.Equal("001122AABBCC", record.MACAddress);
            Assert.Equal("CB", record.MY);
            Assert.Equal(DataRecord.UNALLOCATED_DATE, record.AllocatedDate);
            // ToString writes back exactly the text that was parsed.
            Assert.Equal(text, record.ToString());

            // A one-character MY is not taken, and the field keeps CB.
            record.MY = "D";
            Assert.Equal("CB", record.MY);
        }

        [Fact]
        public void RequestsSendTheCommandAndQuoteValues()
        {
            Assert.Equal("ls /factory" + Environment.NewLine, Request(new AvatarMessage(AvatarMessageType.Command) { Command = "ls /factory" }));

            string set = Request(new AvatarMessage(AvatarMessageType.SetValues) { SerialNumber = "ALV'1", MACAddress = "00:11" });
            // A quote in a value closes the quoting, adds an escaped quote and reopens it, so
            // ALV'1 becomes 'ALV'\''1'.
            Assert.Contains("FactoryTest set serialnumber 'ALV'\\''1'" + Environment.NewLine, set);
            Assert.Contains("FactoryTest set ethernetmac '00:11'" + Environment.NewLine, set);
        }
    }
}
