/*
 * Tests of PushMessageCommunicator against the broker that MQInfo lists for client 2: raw topic
 * sends and their headers, recovery after the cached connection is closed, failure to an
 * unreachable port with and without silence, console-topic and VirtualTopic sends, the cached id
 * lookups, and QMatcherCache. Each test subscribes before it sends, since a topic delivers only to
 * subscribers present at send time and a virtual topic only to consumer queues that exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CVApi.Message;
using GALLANIX.MQ.Base;
using GALLANIX.MQ.Client;
using Xunit;

// The client ids that PushMessageCommunicator looks up, and LOCAL_CLIENT_ID, are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PushMessageCommunicatorTests
{
    /// <summary>
    /// Null when MQInfo.xml lists no client 2, and then every test here that sends fails.
    /// </summary>
    private readonly string broker = MQInfo.Instance.GetQConnectionString(2);

    public PushMessageCommunicatorTests()
    {
        // Each test starts with no client id looked up yet, and this client being client 2.
        typeof(PushMessageCommunicator).GetField("qClientIdLocal", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0u);
        // These field names tie the tests to PushMessageCommunicator's private statics, and the
        // boxed 0u and 0 must match their uint and int types, or SetValue throws and every test
        // fails at construction.
        typeof(PushMessageCommunicator).GetField("qClientIdServer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        Environment.SetEnvironmentVariable("LOCAL_CLIENT_ID", "2");
    }

    [Fact]
    public void RawSendArrivesAsAsked()
    {
        string topic = "raw." + Guid.NewGuid();
        using Subscriber subscriber = new Subscriber("/topic/" + topic);
        // Taken before the send, so the two-minute time to live that the test expects gives an
        // expires header at or after this and at most 5 seconds later.
        long expires = DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeMilliseconds();

        PushMessageCommunicator.SendPushMessage(broker, topic, "raw text", true, 2, false);

        (Dictionary<string, string> headers, string body) = subscriber.Receive();
        Assert.Equal("raw text", body);
        Assert.Equal("true", headers["persistent"]);
        Assert.InRange(long.Parse(headers["expires"]), expires, expires + 5000);
        // SendPushMessage sets a reply-to, and the stub names temporary queues /temp-queue/...,
        // which this check relies on.
        Assert.Contains("temp-queue", headers["reply-to"]);
    }

    [Fact]
    public void RawSendOnAClosedConnectionIsRetriedOnce()
    {
        string topic = "retry." + Guid.NewGuid();
        using Subscriber subscriber = new Subscriber("/topic/" + topic);
        // Closing the cached producer's connection makes its next Request throw
        // ConnectionClosedException; both sends below are still expected to arrive, in order.
        SessionManager.RetrieveProducer(broker, topic).connection.Close();

        PushMessageCommunicator.SendPushMessage(broker, topic, "after close", false, 1, false);
        PushMessageCommunicator.SendPushMessage(broker, topic, "next", false, 1, false);

        Assert.Equal("after close", subscriber.Receive().body);
        Assert.Equal("next", subscriber.Receive().body);
    }

    [Fact]
    public void RawSendToNoBrokerThrowsOnlyWhenNotSilent()
    {
        // Nothing is expected to listen on port 1 of the loopback address, so the TCP connect
        // fails.
        string nowhere = "tcp://127.0.0.1:1";
        Assert.ThrowsAny<Exception>(() => PushMessageCommunicator.SendPushMessage(nowhere, "t", "lost", false, 1, false));
        // The same failure with the last argument true must not throw.
        PushMessageCommunicator.SendPushMessage(nowhere, "t", "lost", false, 1, true);
    }

    [Fact]
    public void ConsoleTopicSendArrivesNotPersistent()
    {
        using Subscriber subscriber = new Subscriber("/topic/WEB_CONSOLE.EVENT");

        // A console send is expected on the topic named by client type and subscription type, here
        // WEB_CONSOLE.EVENT.
        PushMessageCommunicator.SendPushMessage(2, ApiMsg.SubscriptionType.EVENT, ApiMsg.DM2ClientType.WEB_CONSOLE, "console text");

        (Dictionary<string, string> headers, string body) = subscriber.Receive();
        Assert.Equal("console text", body);
        Assert.False(headers.ContainsKey("persistent"));
    }

    [Fact]
    public void SendForClientArrivesPersistentOnItsVirtualTopic()
    {
        using Subscriber subscriber = Subscriber.ConsumerOf("VirtualTopic.JOB_STATUS");

        PushMessageCommunicator.SendPushMessageForClient((int)ApiMsg.SubscriptionType.JOB_STATUS, "client text", 2);

        (Dictionary<string, string> headers, string body) = subscriber.Receive();
        Assert.Equal("client text", body);
        Assert.Equal("true", headers["persistent"]);
    }

    [Fact]
    public void SendForTypeArrivesAtThisClientsServer()
    {
        using Subscriber subscriber = Subscriber.ConsumerOf("VirtualTopic.ALERT");

        // This client is client 2 through LOCAL_CLIENT_ID, set in the constructor, so the message
        // goes to client 2's server.
        PushMessageCommunicator.SendPushMessageForType((int)ApiMsg.SubscriptionType.ALERT, "local text");

        Assert.Equal("local text", subscriber.Receive().body);
    }

    [Fact]
    public void LookupsGiveThisClientsIdBrokerAndServer()
    {
        // With the variable unset, the stub's GetLocalClientIdHelper gives 0.
        Environment.SetEnvironmentVariable("LOCAL_CLIENT_ID", null);
        Assert.Equal(0u, PushMessageCommunicator.GetClientIdLocal());
        // With a local id of 0 the server id is expected to be 0 as well, which is what MQInfo
        // gives for a client it does not list.
        Assert.Equal(0, PushMessageCommunicator.GetMQServerClientId());

        // A zero id is looked up again on the next call.
        Environment.SetEnvironmentVariable("LOCAL_CLIENT_ID", "2");
        Assert.Equal(2u, PushMessageCommunicator.GetClientIdLocal());
        Assert.Equal(broker, PushMessageCommunicator.GetActiveMQAddress());
        Assert.Equal(2, PushMessageCommunicator.GetMQServerClientId());
    }

    [Fact]
    public void MatcherCacheRecordsEachServerAndTypePair()
    {
        // QMatcherCache.Instance is shared by the whole test process and has no removal, so (7,
        // EVENT) stays recorded after this test; the two false checks show that a pair matches
        // only when both the server id and the type match.
        QMatcherCache.Instance.UpdateMatcherInitializedForSubscriptionType(7, ApiMsg.SubscriptionType.EVENT);

        Assert.True(QMatcherCache.Instance.CheckIfMatcherInitializedForSubscriptionType(7, ApiMsg.SubscriptionType.EVENT));
        Assert.False(QMatcherCache.Instance.CheckIfMatcherInitializedForSubscriptionType(7, ApiMsg.SubscriptionType.ALERT));
        Assert.False(QMatcherCache.Instance.CheckIfMatcherInitializedForSubscriptionType(8, ApiMsg.SubscriptionType.EVENT));
    }
}
