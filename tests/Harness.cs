using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Xunit;

// The tests' broker takes the fixed port 1883, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace subscribe.Tests
{
    // The tests' broker on 127.0.0.1:1883: takes only the agent's credentials (or, refusing them, only anonymous clients)
    // and keeps what arrives on the status topic.
    public sealed class Broker : IDisposable
    {
        readonly MqttServer server;
        readonly BlockingCollection<string> status = new BlockingCollection<string>();

        public Broker(bool acceptCredentials = true)
        {
            server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(1883).Build());
            server.ValidatingConnectionAsync += e =>
            {
                bool accepted = acceptCredentials ? e.UserName == "agent" && e.Password == "secret" : string.IsNullOrEmpty(e.UserName);
                e.ReasonCode = accepted ? MqttConnectReasonCode.Success : MqttConnectReasonCode.BadUserNameOrPassword;
                return Task.CompletedTask;
            };
            server.InterceptingPublishAsync += e =>
            {
                if (e.ApplicationMessage.Topic == "status")
                {
                    status.Add(e.ApplicationMessage.ConvertPayloadToString());
                }
                return Task.CompletedTask;
            };
            server.StartAsync().Wait();
        }

        public dynamic NextStatus()
        {
            Assert.True(status.TryTake(out string message, 30000), "no status message");
            return JsonConvert.DeserializeObject(message);
        }

        // Drops every client while the broker stays up, so that the agent reconnects at once.
        public void DropClients()
        {
            foreach (var client in server.GetClientsAsync().Result)
            {
                client.DisconnectAsync(new MqttServerClientDisconnectOptions()).Wait();
            }
        }

        // How many status messages arrive in the given time.
        public int CountStatus(int milliseconds)
        {
            while (status.TryTake(out _))
            {
            }
            Thread.Sleep(milliseconds);
            return status.Count;
        }

        public void Send(string payload)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic("commands").WithPayload(payload).Build();
            server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message)).Wait();
        }

        public void Dispose()
        {
            server.StopAsync().Wait();
            server.Dispose();
        }
    }

    // The agent as its own process (dotnet subscribe.dll), on this machine or through stubs/device/run, in a temporary
    // working folder whose settings.json points at the tests' broker; its output is read line by line.
    public sealed class Agent : IDisposable
    {
        public const string Subscribed = "Subscribing to : 127.0.0.1 at commands as machine pi1";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        readonly List<string> lines = new List<string>();
        readonly Process process;

        public Agent(bool onDevice = false, int statusReportInterval = 200, string deviceName = "pi1")
        {
            string workFolder = Directory.CreateDirectory(Path.Combine(Folder, "agent")).FullName;
            File.WriteAllText(Path.Combine(workFolder, "settings.json"), JsonConvert.SerializeObject(new
            {
                host = "127.0.0.1", username = "agent", password = "secret", deviceName, areaName = "lobby",
                topic = "status", topicIn = "commands", statusReportInterval
            }));
            string agent = Path.Combine(AppContext.BaseDirectory, "subscribe.dll");
            var start = onDevice ? new ProcessStartInfo(Path.Combine(Root, "stubs/device/run"), "dotnet " + agent) : new ProcessStartInfo("dotnet", agent);
            start.WorkingDirectory = workFolder;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        // Waits until a whole line of output stands there the given times, and returns how many times it does.
        public int WaitFor(string line, int times = 1)
        {
            for (DateTime until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                lock (lines)
                {
                    int count = lines.FindAll(l => l == line).Count;
                    if (count >= times || DateTime.Now > until)
                    {
                        Assert.True(count >= times, "no line '" + line + "' in:\n" + string.Join("\n", lines));
                        return count;
                    }
                }
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
