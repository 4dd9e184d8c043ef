// Stand-in for M2Mqtt (uPLibrary.Networking.M2Mqtt), the MQTT client library that src/Program.cs uses:
// no NuGet registry here serves it. It holds only the members Program.cs calls and hands the MQTT work
// (MQTT 3.1.1, the broker's port 1883) to the served package MQTTnet.
using System;
using System.Buffers;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        private readonly string brokerHostName;
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;
        public event EventHandler<MqttMsgSubscribedEventArgs> MqttMsgSubscribed;
        public event EventHandler ConnectionClosed;

        public bool IsConnected => client.IsConnected;

        public MqttClient(string brokerHostName)
        {
            this.brokerHostName = brokerHostName;
            client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += e =>
            {
                // Raised on the client's own thread, only after a live connection drops.
                if (e.ClientWasConnected)
                {
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
                }
                return Task.CompletedTask;
            };
        }

        public byte Connect(string clientId, string username = null, string password = null)
        {
            var options = new MqttClientOptionsBuilder().WithTcpServer(brokerHostName, 1883).WithClientId(clientId).WithProtocolVersion(MqttProtocolVersion.V311);
            if (username != null)
            {
                options.WithCredentials(username, password);
            }
            return (byte)client.ConnectAsync(options.Build()).GetAwaiter().GetResult().ResultCode;
        }

        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++)
            {
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            }
            client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
            // In this stub the event carries empty arguments and Subscribe returns nothing,
            // whereas M2Mqtt's Subscribe returns the message id and its event arguments hold the
            // message id and granted QoS levels.
            MqttMsgSubscribed?.Invoke(this, new MqttMsgSubscribedEventArgs());
        }

        /// <summary>
        /// Publish returns nothing in this stub, while M2Mqtt's returns the message id.
        /// </summary>
        public void Publish(string topic, byte[] message)
        {
            // Queued, not awaited, as M2Mqtt does.
            _ = client.PublishBinaryAsync(topic, message);
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_AT_MOST_ONCE = 0x00;
    }

    public class MqttMsgPublishEventArgs : EventArgs
    {
        public string Topic { get; }
        public byte[] Message { get; }

        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }
    }

    public class MqttMsgSubscribedEventArgs : EventArgs
    {
    }
}
