/*
 * An xUnit fixture gives each test a fresh in-process broker on loopback port 2023 and a
 * controller client that parses every JSON message on CR/1 into a queue. It sends the program's
 * console output to a string writer, points the program's private ServerUrl at the loopback
 * address, starts the program's client and waits for its first command. Tests publish raw payloads
 * on ISCS/CR/1 and then check the queued replies or the captured text. Each check polls for up to
 * five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using MqttDemo;
using Newtonsoft.Json.Linq;
using Xunit;

// Each test starts its own broker on 127.0.0.1:2023, a controller subscribed to CR/1 and the program's client.
public class ProgramTests : IAsyncLifetime
{
    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Concurrent because the controller's receive handler adds messages on the client's thread
    /// while the test thread reads them.
    /// </summary>
    readonly ConcurrentQueue<JObject> received = new ConcurrentQueue<JObject>();
    MqttServer broker;
    IMqttClient controller;

    public async Task InitializeAsync()
    {
        var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(2023)
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback).Build();
        broker = new MqttServerFactory().CreateMqttServer(options);
        await broker.StartAsync();
        controller = new MqttClientFactory().CreateMqttClient();
        controller.ApplicationMessageReceivedAsync += e =>
        {
            received.Enqueue(JObject.Parse(e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await controller.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 2023).Build());
        // The subscription is made before the program starts, so its first command on CR/1 is not
        // missed.
        await controller.SubscribeAsync("CR/1");
        // Redirected before Program.MqttClient runs, so the connect message is captured.
        Console.SetOut(output);
        // ServerUrl is a private static field, so it can only be set by reflection, and it is set
        // before the program's client is created.
        typeof(Program).GetField("ServerUrl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "127.0.0.1");
        Program.MqttClient();
        // A null name matches a message with no Operator, because the missing token casts to a
        // null string. The query command is such a message.
        Reply(null); // the query command: the program is connected
    }

    public async Task DisposeAsync() => await broker.StopAsync(new MqttServerStopOptions());

    // Console.Out is a synchronized writer that locks on itself while the program writes.
    string Output() { lock (Console.Out) return output.ToString(); }

    /// <summary>
    /// SpinUntil gives false after 5000 ms, so a missing result fails the test instead of hanging
    /// it.
    /// </summary>
    void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

    /// <summary>
    /// Messages are only read, not removed, so earlier ones such as the query command stay in the
    /// queue.
    /// </summary>
    JObject Reply(string operatorName)
    {
        JObject reply = null;
        WaitFor(() => (reply = received.FirstOrDefault(m => (string)m["Operator"] == operatorName)) != null);
        return reply;
    }

    Task Send(string payload) => controller.PublishStringAsync("ISCS/CR/1", payload);

    [Fact]
    public void OnConnectPrintsSuccessAndSendsTheQueryCommand()
    {
        Assert.Contains("连接MQTT服务成功", Output());
        var query = Reply(null);
        Assert.Equal("1", (string)query["CmdCode"]);
        Assert.Empty((JObject)query["CmdParams"]);
    }

    [Fact]
    public async Task IsConnectIsAnsweredWithTheTime()
    {
        await Send("{\"Operator\":\"IsConnect\"}");
        Assert.Matches(@"^\d{17}$", (string)Reply("IsConnect-ACK")["DateTime"]);
    }

    [Fact]
    public async Task CheckCodeIsAnsweredWithItsMessageId()
    {
        await Send("{\"Operator\":\"CheckCode\",\"MessageId\":\"42\"}");
        var reply = Reply("CheckCode-ACK");
        Assert.Equal("42", (string)reply["MessageId"]);
        Assert.Equal("1", (string)reply["Status"]);
    }

    [Fact]
    public async Task QueryCmdAckIsReported()
    {
        await Send("{\"Operator\":\"QueryCmd-ACK\",\"CmdCode\":\"1\"}");
        WaitFor(() => Output().Contains("查询命令应答：1"));
    }

    [Fact]
    public async Task MessagesThatCannotBeReadArePrintedAndNotAnswered()
    {
        await Send("not json");
        await Send("{\"MessageId\":\"42\"}");
        // Both payloads show up as printed lines, which proves each one was received before the
        // test goes on.
        WaitFor(() => Regex.Matches(Output(), "接收消息：").Count == 2);
        // Only the IsConnect sent after them is answered.
        await Send("{\"Operator\":\"IsConnect\"}");
        Reply("IsConnect-ACK");
        // The two messages are the query command from setup and this IsConnect-ACK, so any reply
        // to the unreadable payloads would raise the count.
        Assert.Equal(2, received.Count);
    }

    [Fact]
    public async Task BrokerStopIsPrintedAndPublishReconnects()
    {
        await broker.StopAsync(new MqttServerStopOptions());
        WaitFor(() => Output().Contains("与服务器断开连接"));
        await broker.StartAsync();
        // The restarted broker keeps no sessions, so the controller reconnects with its stored
        // options and subscribes again.
        await controller.ConnectAsync(controller.Options);
        await controller.SubscribeAsync("CR/1");
        // No reconnect step comes before this call, so the reply can only arrive if Publish
        // reconnects the program's client itself.
        Program.Publish(1, "{\"Operator\":\"Sent\"}");
        Reply("Sent");
    }
}
