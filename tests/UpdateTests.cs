/*
 * Checks that Update.xml copies the chosen script to the device and runs it there, and that a
 * failing script gives errors with ErrorCode naming the step.
 */
using System;
using System.IO;
using ALVEZO.Avatar.Model;
using Xunit;

namespace ALVEZO.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateRunsTheChosenFileOnTheDeviceAndNamesAFailingStep()
        {
            // A GUID in the marker name keeps separate runs from seeing each other's file.
            string marker = "/tmp/alvezo-updated-" + Guid.NewGuid().ToString("N");
            string script = Path.GetTempFileName();
            File.WriteAllText(script, "echo updated > " + marker + "\n");
            using (Device device = new Device())
            {
                Assert.Equal(AvatarConnectionRunState.Success, device.Run("Update.xml", "updateFile", script).RunState);
                Assert.Equal("updated", device.Output("cat " + marker).Trim());
                device.Output("rm -f " + marker);

                // Exit status 3 makes the step that runs the script fail.
                File.WriteAllText(script, "exit 3\n");
                AvatarConnectionCommands commands = device.Run("Update.xml", "updateFile", script);
                Assert.Equal(AvatarConnectionRunState.Errors, commands.RunState);
                Assert.Equal("Step 5", commands.ErrorCode); // title, visible, description, parameter, transfer
            }
            File.Delete(script);
        }
    }
}
