/*
 * Tests that a mobile push request given to MobilePushMsgCommunicator arrives on
 * VirtualTopic.MobileDevice as a notification, read through a consumer queue and decoded with
 * XMLDecoder. The first test checks each field against request.xml and that the send is not
 * persistent; the second checks that null, target-less and malformed requests send nothing, while
 * a request with only external groups is sent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CVApi.Message;
using GALLANIX.MQ.Client;
using XmlManagedMsg;
using Xunit;

public class MobilePushMsgCommunicatorTests
{
    // Two users, a user group, a title, a text, a priority and a notification type.
    private readonly string request = File.ReadAllText("request.xml");

    [Fact]
    public void RequestArrivesAsANotificationToItsUsersAndGroup()
    {
        using Subscriber subscriber = Subscriber.ConsumerOf("VirtualTopic.MobileDevice");

        MobilePushMsgCommunicator.SendMobilePushMsgToSubscribers(request);

        (Dictionary<string, string> headers, string body) = subscriber.Receive();
        // A non-persistent send arrives with no persistent header at all, while persistent ones
        // carry persistent:true, as the other test class also expects.
        Assert.False(headers.ContainsKey("persistent"));
        ApiMsg.MobileAppPushNotification notification = new ApiMsg.MobileAppPushNotification();
        XMLDecoder.ReadXml(body, notification);
        // Assert.Equal on sequences compares element by element, so the users must arrive in the
        // order request.xml lists them.
        Assert.Equal(new[] { "11 alice", "12 bob" }, notification.users.Select(user => user.userId + " " + user.userName));
        Assert.Equal("operators", Assert.Single(notification.userGroups).userGroupName);
        Assert.Equal(5, notification.userGroups[0].userGroupId);
        Assert.Equal("Backup finished", notification.title);
        Assert.Equal("The nightly backup of the file server finished.", notification.msgStr);
        Assert.Equal(AppMsg.MobileAppPushNotificationPriority.HIGH, notification.msgPriority);
        Assert.Equal(ApiMsg.MobilePushNotificationType.ANNOUNCEMENT, notification.notificationType);
        Assert.Equal(ApiMsg.DM2ClientType.MOBILE_APP, notification.appType);
    }

    [Fact]
    public void RequestsWithoutTargetsOrMalformedSendNothingAndExternalGroupsAreTargets()
    {
        using Subscriber subscriber = Subscriber.ConsumerOf("VirtualTopic.MobileDevice");

        MobilePushMsgCommunicator.SendMobilePushMsgToSubscribers(null);
        MobilePushMsgCommunicator.SendMobilePushMsgToSubscribers("<SendMessageToMobileAppReq><title>no one</title></SendMessageToMobileAppReq>");
        MobilePushMsgCommunicator.SendMobilePushMsgToSubscribers("<SendMessageToMobileAppReq><users>");
        MobilePushMsgCommunicator.SendMobilePushMsgToSubscribers("<SendMessageToMobileAppReq><externalGroups><UserGroupEntity><userGroupName>partners</userGroupName></UserGroupEntity></externalGroups></SendMessageToMobileAppReq>");

        // The first notification to arrive is the one with targets, here only an external group.
        ApiMsg.MobileAppPushNotification notification = new ApiMsg.MobileAppPushNotification();
        // Receive takes only the next message, so if any of the three earlier calls had sent
        // something, its body would be decoded here and the externalGroups check would fail.
        XMLDecoder.ReadXml(subscriber.Receive().body, notification);
        Assert.Equal("partners", Assert.Single(notification.externalGroups).userGroupName);
    }
}
