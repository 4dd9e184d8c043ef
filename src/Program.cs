/*
 * Runs a device agent over MQTT. It connects to the broker named in settings, subscribes to an
 * inbound topic and publishes a JSON status message on a timer. Main attaches the event handlers
 * before connecting. MQTTConnect waits five seconds after each failed Connect and tries again, and
 * once connected it blocks inside SendStatusDevice's loop. A closed connection starts a new
 * connect on a fresh thread, and the shared connections counter ends the old status loop; incoming
 * messages addressed to all, the area or this device are dispatched to PowerManagement operations.
 */
using System;
using System.Threading;
using subscribe.Utility;
using Newtonsoft.Json;
using subscribe.Models;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace subscribe
{
    class Program
    {
        static Settings settingsObj = new Settings();
        /// <summary>
        /// Built during type initialization from the host setting; every handler and loop shares
        /// this single client.
        /// </summary>
        static MqttClient client = new MqttClient(settingsObj.GetSettings().host.ToString());
        /// <summary>
        /// Ticket counter for status loops: a loop keeps running only while its ticket is still the
        /// latest one handed out.
        /// </summary>
        static int connections = 0;
                                               
        static void Main(string[] args)
        {             
            // Handlers are attached before connecting, so the first subscribe acknowledgement and
            // incoming messages reach them.
            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.ConnectionClosed += client_MqttConnectionClosed;
            client.MqttMsgSubscribed += client_MqttSubscribed;
            
            MQTTConnect(settingsObj.GetSettings().username.ToString(), settingsObj.GetSettings().password.ToString());
        }

        private static void SendStatusDevice()
        {
            Message msg = new Message();
            msg.from = settingsObj.GetSettings().deviceName.ToString();
            msg.to = "server";
            msg.command = "client status";

            byte[] statusBuffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg));
            // The first loop gets ticket 1. After a reconnect the new loop gets 2, so the first
            // loop sees 1 != 2 and exits after its current sleep.
            int connection = Interlocked.Increment(ref connections);

            // Defaults to 5000 ms when the setting is empty; non-numeric text makes
            // Convert.ToInt32 throw.
            int statusReportInterval = 5000;            
            if (!string.IsNullOrEmpty(settingsObj.GetSettings().statusReportInterval.ToString()))
            {
                statusReportInterval = Convert.ToInt32(settingsObj.GetSettings().statusReportInterval.ToString());
            }
            
            // Ends when the connection drops, or when a reconnect has started a loop of its own.
            while(client.IsConnected && connection == connections)
            {
                client.Publish(settingsObj.GetSettings().topic.ToString(), statusBuffer);
                Thread.Sleep(statusReportInterval);
            }
        }

        private static void MQTTConnect(string uname = "", string pwd = "")
        {
            // Each attempt, including retries, connects under a fresh GUID client id.
            retry:
            string clientId = Guid.NewGuid().ToString();

            // Credentials are used only when both are non-empty; otherwise the anonymous connect
            // below is tried.
            if(!string.IsNullOrEmpty(uname) && !string.IsNullOrEmpty(pwd))
            {
                try
                {
                    client.Connect(clientId, uname, pwd);
                }
                catch(Exception)
                {
                    Console.WriteLine("Failed to connect to..." + settingsObj.GetSettings().host.ToString());
                    Thread.Sleep(5000);                    
                    goto retry;
                }                
            }

            // The return keeps a successful credentialed connect from falling through into a
            // second, anonymous Connect call.
            if(client.IsConnected)
            {                
                // QoS 0 (at most once), so commands sent while the link is down are not
                // redelivered.
                client.Subscribe(new string[] { settingsObj.GetSettings().topicIn.ToString() }, new byte[] { MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE });
                SendStatusDevice();
                return;
            }
            else
            {                
                try
                {
                    client.Connect(clientId);
                }
                catch(Exception)
                {
                    Console.WriteLine("Failed to connect to..." + settingsObj.GetSettings().host.ToString());
                    Thread.Sleep(5000);                    
                    goto retry;
                }                
            }

            if(client.IsConnected)
            {                
                client.Subscribe(new string[] { settingsObj.GetSettings().topicIn.ToString() }, new byte[] { MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE });
                SendStatusDevice();
            }
        }

        static void client_MqttConnectionClosed(object sender, EventArgs e)
        {
            // Reconnects on a thread of its own: the status loop would block the client's thread that raised the event.
            new Thread(() => MQTTConnect(settingsObj.GetSettings().username.ToString(), settingsObj.GetSettings().password.ToString())).Start();
        }

        static void client_MqttSubscribed(object sender, MqttMsgSubscribedEventArgs e)
        {
            // Prints the configured host, topic and device name, not details taken from the
            // acknowledgement.
            Console.WriteLine("Subscribing to : " + settingsObj.GetSettings().host.ToString() + " at " + settingsObj.GetSettings().topicIn.ToString() + " as machine " + settingsObj.GetSettings().deviceName.ToString());
        }

        static void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            var data = Encoding.UTF8.GetString(e.Message);
            Console.WriteLine("Topic : " + e.Topic + ", Message : " + data);
            // Empty payloads are logged above and then ignored.
            if(string.IsNullOrEmpty(data))
            {
                return;
            }

            Message message = new Message();

            try
            {                
                message = JsonConvert.DeserializeObject<Message>(data);                

                // Matching is exact and case-sensitive. A message without a "to" value throws here
                // and ends up in the catch below.
                if(message.to.ToString() == "all" || message.to.ToString() == settingsObj.GetSettings().areaName.ToString() || message.to.ToString() == settingsObj.GetSettings().deviceName.ToString())
                {                
                    // Execute commands here
                    switch(message.command)
                    {
                        case "shutdown":
                            new PowerManagement().DoOperation("Shutdown", null, null);
                            break;
                        case "reboot":
                            new PowerManagement().DoOperation("Reboot", null, null);
                            break;
                        case "update":
                            // "update" passes message.data as the third argument, while
                            // "updateAgent" passes dataString as the second.
                            new PowerManagement().DoOperation("Update", null, message.data);
                            break;
                        case "updateAgent":
                            new PowerManagement().DoOperation("UpdateAgent", message.dataString, null);
                            break;
                        // Unknown commands are silently ignored.
                        default:
                            break;
                    }              
                }        
            }
            catch(Exception ex)
            {
                // JSON and operation errors are only printed, so the handler returns normally and
                // the client keeps receiving.
                Console.WriteLine(ex.Message);
            }
        }
    }    
}
