/*
 * Checks the agent's start-up. Settings, created in an empty folder, must write a complete
 * settings.json. The agent, run as its own process against the in-process test broker, must
 * connect with the configured credentials, or anonymously when those are refused, and must
 * reconnect after the broker stops or drops it.
 */
using System.IO;
using subscribe.Utility;
using Xunit;

namespace subscribe.Tests
{
    public class AgentTests
    {
        [Fact]
        public void FirstStartWritesEverySettingProgramReads()
        {
            string folder = Directory.CreateTempSubdirectory().FullName, before = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is restored in finally before the
            // folder is deleted, and tests never run in parallel.
            Directory.SetCurrentDirectory(folder);
            try
            {
                var settings = new Settings();
                Assert.True(File.Exists("settings.json"));
                dynamic values = settings.GetSettings();
                foreach (string key in new[] { "host", "username", "password", "deviceName", "areaName", "topic", "topicIn", "statusReportInterval" })
                {
                    Assert.False(string.IsNullOrEmpty((string)values[key]), key);
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ConnectsWithCredentialsAndReportsStatus()
        {
            using var broker = new Broker();
            // The non-ASCII device name must come through unchanged, both at the end of the
            // subscribe line and in the status message's from field.
            using var agent = new Agent(statusReportInterval: 40000, deviceName: "pi1ä");
            agent.WaitFor(Agent.Subscribed + "ä");
            dynamic status = broker.NextStatus();
            Assert.Equal("pi1ä", (string)status.from);
            Assert.Equal("server", (string)status.to);
            Assert.Equal("client status", (string)status.command);
        }

        [Fact]
        public void RefusedCredentialsFallBackToAnonymous()
        {
            using var broker = new Broker(acceptCredentials: false);
            using var agent = new Agent();
            agent.WaitFor(Agent.Subscribed);
            broker.NextStatus();
        }

        [Fact]
        public void ConnectsOnceBrokerIsUpAndReconnectsAfterItStops()
        {
            using var agent = new Agent();
            // The agent starts before any broker exists, so its first connection attempt has to
            // fail and print this line.
            agent.WaitFor("Failed to connect to...127.0.0.1");
            using (var broker = new Broker())
            {
                agent.WaitFor(Agent.Subscribed);
                broker.NextStatus();
            }
            // Once this broker is disposed, the agent's retries fail again, so the failure line
            // now has to appear twice in all.
            agent.WaitFor("Failed to connect to...127.0.0.1", 2);
            using (var broker = new Broker())
            {
                agent.WaitFor(Agent.Subscribed, 2);
                broker.NextStatus();
                broker.DropClients();
                // Dropping the client makes the agent subscribe a third time; at the default 200
                // ms interval, one status loop sends about 10 messages in 2000 ms, while loops
                // added on each reconnect would send several times that.
                agent.WaitFor(Agent.Subscribed, 3);
                // One status loop is left, sending once each 200 ms.
                Assert.InRange(broker.CountStatus(2000), 1, 12);
            }
        }
    }
}
