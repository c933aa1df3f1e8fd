// Stand-in for the MQTTnet 3 client API that Program.cs is written against (MQTTnet 3 is not served here).
// It holds only the types and members Program.cs calls, and hands each call on to MQTTnet 5.
extern alias MQTTnet5;
using System;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using Mqtt5 = MQTTnet5::MQTTnet;

namespace MQTTnet
{
    public class MqttFactory
    {
        public Client.MqttClient CreateMqttClient() => new Client.MqttClient();
    }

    public class TopicFilterBuilder
    {
        readonly Mqtt5.MqttTopicFilterBuilder builder = new Mqtt5.MqttTopicFilterBuilder();
        public TopicFilterBuilder WithTopic(string topic) { builder.WithTopic(topic); return this; }
        public Mqtt5.Packets.MqttTopicFilter Build() => builder.Build();
    }

    public class MqttApplicationMessageBuilder
    {
        readonly Mqtt5.MqttApplicationMessageBuilder builder = new Mqtt5.MqttApplicationMessageBuilder();
        public MqttApplicationMessageBuilder WithTopic(string topic) { builder.WithTopic(topic); return this; }
        public MqttApplicationMessageBuilder WithPayload(string payload) { builder.WithPayload(payload); return this; }
        public MqttApplicationMessageBuilder WithRetainFlag(bool retain) { builder.WithRetainFlag(retain); return this; }
        public MqttApplicationMessageBuilder WithAtMostOnceQoS() => WithQoS(Mqtt5.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
        public MqttApplicationMessageBuilder WithAtLeastOnceQoS() => WithQoS(Mqtt5.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
        public MqttApplicationMessageBuilder WithExactlyOnceQoS() => WithQoS(Mqtt5.Protocol.MqttQualityOfServiceLevel.ExactlyOnce);
        MqttApplicationMessageBuilder WithQoS(Mqtt5.Protocol.MqttQualityOfServiceLevel level) { builder.WithQualityOfServiceLevel(level); return this; }
        public Mqtt5.MqttApplicationMessage Build() => builder.Build();
    }
}

namespace MQTTnet.Client
{
    public class MqttClient
    {
        readonly Mqtt5.IMqttClient client = new Mqtt5.MqttClientFactory().CreateMqttClient();

        public MqttClient()
        {
            // The handlers are read when each event fires, as Program.cs sets them after creating the client.
            client.ConnectedAsync += e => ConnectedHandler?.Handle(new MqttClientConnectedEventArgs()) ?? Task.CompletedTask;
            client.DisconnectedAsync += e => DisconnectedHandler?.Handle(new MqttClientDisconnectedEventArgs()) ?? Task.CompletedTask;
            client.ApplicationMessageReceivedAsync += e =>
            {
                ApplicationMessageReceivedHandler?.Handle(new MqttApplicationMessageReceivedEventArgs(e.ApplicationMessage));
                return Task.CompletedTask;
            };
        }

        public MqttClientConnectedHandlerDelegate ConnectedHandler { get; set; }
        public MqttClientDisconnectedHandlerDelegate DisconnectedHandler { get; set; }
        public MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }
        public bool IsConnected => client.IsConnected;
        public Task ConnectAsync(IMqttClientOptions options) => client.ConnectAsync(options.Options);
        public Task SubscribeAsync(Mqtt5.Packets.MqttTopicFilter topicFilter) => Mqtt5.MqttClientExtensions.SubscribeAsync(client, topicFilter);
        /// <summary>
        /// Returns a plain Task here, where MQTTnet 3 returns a Task of the publish result.
        /// </summary>
        public Task PublishAsync(Mqtt5.MqttApplicationMessage message) => client.PublishAsync(message);
    }
}

namespace MQTTnet.Client.Options
{
    public interface IMqttClientOptions
    {
        Mqtt5.MqttClientOptions Options { get; }
    }

    public class MqttClientOptionsBuilder
    {
        readonly Mqtt5.MqttClientOptionsBuilder builder = new Mqtt5.MqttClientOptionsBuilder();
        public MqttClientOptionsBuilder WithTcpServer(string server, int port) { builder.WithTcpServer(server, port); return this; }
        public MqttClientOptionsBuilder WithCredentials(string userName, string password) { builder.WithCredentials(userName, password); return this; }
        public MqttClientOptionsBuilder WithClientId(string clientId) { builder.WithClientId(clientId); return this; }
        public IMqttClientOptions Build() => new MqttClientOptions(builder.Build());
    }

    class MqttClientOptions(Mqtt5.MqttClientOptions options) : IMqttClientOptions
    {
        public Mqtt5.MqttClientOptions Options => options;
    }
}

namespace MQTTnet.Client.Connecting
{
    /// <summary>
    /// Carries no data in this stub, unlike MQTTnet 3, whose connected event args hold the connect
    /// result.
    /// </summary>
    public class MqttClientConnectedEventArgs { }

    public class MqttClientConnectedHandlerDelegate(Func<MqttClientConnectedEventArgs, Task> handle)
    {
        public Task Handle(MqttClientConnectedEventArgs e) => handle(e);
    }
}

namespace MQTTnet.Client.Disconnecting
{
    /// <summary>
    /// Carries no data in this stub, unlike MQTTnet 3, where it reports among other things the
    /// exception behind the disconnect.
    /// </summary>
    public class MqttClientDisconnectedEventArgs { }

    public class MqttClientDisconnectedHandlerDelegate(Func<MqttClientDisconnectedEventArgs, Task> handle)
    {
        public Task Handle(MqttClientDisconnectedEventArgs e) => handle(e);
    }
}

namespace MQTTnet.Client.Receiving
{
    public class MqttApplicationMessageReceivedEventArgs(Mqtt5.MqttApplicationMessage applicationMessage)
    {
        public Mqtt5.MqttApplicationMessage ApplicationMessage => applicationMessage;
    }

    /// <summary>
    /// Accepts only a synchronous Action here, while MQTTnet 3 also accepts a Task-returning
    /// handler.
    /// </summary>
    public class MqttApplicationMessageReceivedHandlerDelegate(Action<MqttApplicationMessageReceivedEventArgs> handle)
    {
        public void Handle(MqttApplicationMessageReceivedEventArgs e) => handle(e);
    }
}
