/*
 * Sends JSON commands on the broker's commands topic to an agent run through the device stub. Each
 * test checks, by whole output lines, the shell commands the agent runs for shutdown, reboot,
 * update and updateAgent. It also checks that messages for other devices, and messages that are
 * not JSON, are ignored.
 */
using System.IO;
using Xunit;

namespace subscribe.Tests
{
    // The agent runs through stubs/device/run, so the commands reach the device's stand-ins.
    public class CommandTests
    {
        [Fact]
        public void ShutdownAndRebootRunThroughSudo()
        {
            using var broker = new Broker();
            using var agent = StartOnDevice();
            broker.Send("{\"to\":\"all\",\"command\":\"shutdown\"}");
            agent.WaitFor("sudo /sbin/shutdown -h now");
            broker.Send("{\"to\":\"all\",\"command\":\"reboot\"}");
            agent.WaitFor("sudo /sbin/reboot -h now");
        }

        [Fact]
        public void UpdateHandsTheVideoLoopsToTheDownloadScript()
        {
            using var broker = new Broker();
            using var agent = StartOnDevice();
            // The first loop name decodes to motion".mp4, yet the expected line holds motion.mp4,
            // so the double quote must not reach the download script's arguments.
            broker.Send("{\"to\":\"all\",\"command\":\"update\",\"data\":{\"motionVideoLoop\":\"motion\\\".mp4\",\"stillVideoLoop\":\"still.mp4\",\"audioVideoLoop\":\"audio.mp4\"}}");
            agent.WaitFor("download.sh motion.mp4 still.mp4 audio.mp4");
        }

        [Fact]
        public void UpdateAgentHandsTheAddressToTheUpdater()
        {
            using var broker = new Broker();
            using var agent = StartOnDevice();
            // Folder is the parent of the agent's working folder, so the updater sits in a sibling
            // MMSAgentUpdater folder, where newAgentPath.txt must then hold exactly the address,
            // with no line ending.
            string updater = Directory.CreateDirectory(Path.Combine(agent.Folder, "MMSAgentUpdater")).FullName;
            File.Copy(Path.Combine(Agent.Root, "stubs/MMSAgentUpdater/MMSAgentUpdater.exe"), Path.Combine(updater, "MMSAgentUpdater.exe"));
            broker.Send("{\"to\":\"all\",\"command\":\"updateAgent\",\"dataString\":\"http://localhost/agent.zip\"}");
            agent.WaitFor("MMSAgentUpdater.exe http://localhost/agent.zip");
            Assert.Equal("http://localhost/agent.zip", File.ReadAllText(Path.Combine(updater, "newAgentPath.txt")));
        }

        [Fact]
        public void ActsOnlyOnMessagesToItsAreaOrDevice()
        {
            using var broker = new Broker();
            using var agent = StartOnDevice();
            broker.Send("{\"to\":\"pi2\",\"command\":\"shutdown\"}");
            broker.Send("");
            broker.Send("not json");
            broker.Send("{\"to\":\"lobby\",\"command\":\"reboot\"}");
            // The reboot for area lobby is awaited first; if the agent handles messages in arrival
            // order, the count of 1 below shows the shutdown for pi2 never ran.
            agent.WaitFor("sudo /sbin/reboot -h now");
            broker.Send("{\"to\":\"pi1\",\"command\":\"shutdown\"}");
            Assert.Equal(1, agent.WaitFor("sudo /sbin/shutdown -h now"));
        }

        static Agent StartOnDevice()
        {
            var agent = new Agent(onDevice: true);
            // Injected messages are not retained, so a command sent before the agent subscribes
            // would be lost.
            agent.WaitFor(Agent.Subscribed);
            return agent;
        }
    }
}
