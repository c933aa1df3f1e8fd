/*
 * Runs a console MQTT client. Main may take the broker host from the first argument. MqttClient
 * then builds the shared client and options, attaches three handlers and connects. Once connected,
 * Connected subscribes to one topic and publishes a command through Publish, which reconnects if
 * needed and sends to "CR/" plus a controller id. Incoming payloads are parsed as JSON, and by
 * their Operator field they are either answered through Publish or logged. The static client and
 * options are shared by every method, so Publish sends nothing until MqttClient has run.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Threading.Tasks;

namespace MqttDemo
{
    class Program
    {
        /// <summary>
        /// Set by MqttClient; while it is still null, Publish returns without sending.
        /// </summary>
        static MqttClient mqttClient = null;
        /// <summary>
        /// Kept so Publish can reconnect with the same host, port, credentials and client id.
        /// </summary>
        static IMqttClientOptions options = null;
        static string ServerUrl = "192.168.1.41";
        /// <summary>
        /// Held as text and converted with Convert.ToInt32 when the options are built; a
        /// non-numeric value throws there and is reported by the catch in MqttClient.
        /// </summary>
        static string Port = "2023";
        static string UserId = "admin";
        static string Password = "YOUR_PASSWORD";
        static bool Retained = false;
        /// <summary>
        /// Publish maps 0, 1 and 2 to at-most-once, at-least-once and exactly-once delivery; any
        /// other value leaves the builder's default level.
        /// </summary>
        static int QualityOfServiceLevel = 0;
        static void Main(string[] args)
        {
            if (args.Length > 0) ServerUrl = args[0];
            MqttClient();
            // Keeps the process alive while the client keeps working through its handlers after
            // MqttClient returns; a key press ends it.
            Console.ReadKey();
        }
        public static void MqttClient()
        {
            try
            {
                MqttFactory mqttFactory = new MqttFactory();
                mqttClient = mqttFactory.CreateMqttClient() as MqttClient;
                options = new MqttClientOptionsBuilder().WithTcpServer(ServerUrl, Convert.ToInt32(Port)).WithCredentials(UserId, Password).WithClientId("ISCS").Build();

                mqttClient.ConnectedHandler = new MqttClientConnectedHandlerDelegate(Connected);
                mqttClient.DisconnectedHandler = new MqttClientDisconnectedHandlerDelegate(Disconnected);
                mqttClient.ApplicationMessageReceivedHandler = new MqttApplicationMessageReceivedHandlerDelegate(MqttApplicationMessageReceived);
                // The handlers are attached before the connect, and the connect is waited for, so its
                // exceptions reach the catch below.
                mqttClient.ConnectAsync(options).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine("连接MQTT服务：" + ex.Message);
            }
        }
        static async Task Connected(MqttClientConnectedEventArgs e)
        {
            try
            {
                Console.WriteLine("连接MQTT服务成功");

                // Because the subscription is made in the connected handler, it is made again on
                // every later connect, including one triggered by Publish.
                var Online = new TopicFilterBuilder().WithTopic("ISCS/CR/1").Build();
                await mqttClient.SubscribeAsync(Online);

                string ReturnStr = "{\"CmdID\":\"20200609114812345\",\"CmdCode\":\"1\",\"CmdParams\":{}}";
                // Controller id 1 sends this command to topic CR/1.
                Publish(1, ReturnStr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("添加订阅：" + ex.Message);
            }
        }
        public static void Publish(int ControllerId, string Message)
        {
            try
            {
                string Topic = "CR/" + ControllerId;
                if (mqttClient == null)
                    return;
                // The reconnect is waited for; if it fails, the catch below reports it.
                if (!mqttClient.IsConnected)
                    mqttClient.ConnectAsync(options).GetAwaiter().GetResult();
                // If the reconnect attempt did not leave the client connected, the message is
                // dropped without any log line.
                if (!mqttClient.IsConnected)
                {
                    return;
                }
                MqttApplicationMessageBuilder mqttApplicationMessageBuilder = new MqttApplicationMessageBuilder().WithTopic(Topic).WithPayload(Message).WithRetainFlag(Retained);
                if (QualityOfServiceLevel == 0)
                {
                    mqttApplicationMessageBuilder = mqttApplicationMessageBuilder.WithAtMostOnceQoS();
                }
                else if (QualityOfServiceLevel == 1)
                {
                    mqttApplicationMessageBuilder = mqttApplicationMessageBuilder.WithAtLeastOnceQoS();
                }
                else if (QualityOfServiceLevel == 2)
                {
                    mqttApplicationMessageBuilder = mqttApplicationMessageBuilder.WithExactlyOnceQoS();
                }
                var mqttApplicationMessage = mqttApplicationMessageBuilder.Build();
                // PublishAsync is waited for, so a failure reaches the catch below.
                mqttClient.PublishAsync(mqttApplicationMessage).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine("发布：" + ex.Message);
            }
        }
        static void MqttApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            // The payload is read as UTF-8 text and must be a JSON object that has an Operator
            // field.
            string Message = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
            try
            {
                // A payload that is not a JSON object, or has no Operator field, throws here and
                // is only logged by the catch below.
                var ReceiveMessage = (JObject)JsonConvert.DeserializeObject(Message);
                string Operator = ReceiveMessage["Operator"].ToString();
                if (Operator.Equals("IsConnect"))
                {
                    // The format gives a compact timestamp: for example, 14:05:09.042 gives
                    // 140509042 after the eight date digits.
                    string DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    string SendStr = "{\"Operator\":\"IsConnect-ACK\",\"DateTime\":\"" + DateTime + "\",\"MessageId\":\"2012410038-1627454405049\"}";
                    Publish(1, SendStr);
                }
                else if (Operator.Equals("QueryCmd-ACK"))
                {
                    // The int conversion throws if CmdCode is missing or not numeric, and the
                    // catch below logs that.
                    int CmdCode = (int)ReceiveMessage["CmdCode"];
                    Console.WriteLine("查询命令应答：" + CmdCode);
                }
                else if (Operator.Equals("CheckCode"))
                {
                    string MessageId = ReceiveMessage["MessageId"].ToString();
                    // The reply carries the received MessageId back in its own MessageId field.
                    string SendStr = "{\"Operator\":\"CheckCode-ACK\",\"MessageId\":\"" + MessageId + "\",\"Status\":\"1\"}";
                    Publish(1, SendStr);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("接收消息：" + ex.Message);
            }
        }

        /// <summary>
        /// Only logs the disconnect and starts no reconnect; the next Publish call reconnects if it
        /// finds the client disconnected.
        /// </summary>
        static async Task Disconnected(MqttClientDisconnectedEventArgs e)
        {
            Console.WriteLine("与服务器断开连接");
        }
    }
}
