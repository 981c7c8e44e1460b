/*
 * Turns a mobile push request given as XML into a MobileAppPushNotification and publishes it,
 * encoded as XML, on the VirtualTopic.MobileDevice topic. SendMobilePushMsgToSubscribers decodes
 * the request and checks that it names at least one target list. It then passes the fields to
 * SendMobilePushNotificationToActiveMQ, which looks up the broker address, copies the fields,
 * encodes the message and hands it to PushMessageCommunicator.SendPushMessage. Failures reaching
 * SendMobilePushMsgToSubscribers are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using CVApi.Message;
using CVApiEntity.Message;
using GALLANIX.MQ.Base;
using XmlManagedMsg;

namespace GALLANIX.MQ.Client
{
    public class MobilePushMsgCommunicator
    {
        private static NotifierLogger logger = new NotifierLogger();
        /// <summary>
        /// Lifetime in minutes, matching the default in PushMessageCommunicator.
        /// </summary>
        private const int DEFAULT_TIME_TO_LIVE = 10;
        /// <summary>
        /// Fixed id passed to MQInfo to find the broker address for mobile notifications; nothing
        /// in this class changes it.
        /// </summary>
        private static int mobilePushServerId = -1;

        public static void SendMobilePushMsgToSubscribers(string SendMessageToMobileDeviceReqXml)
        {
            string METHOD_NAME = "MessageNotifier::SendMobilePushMsgToSubscribers";
            try
            {
                logger.DebugLvl(METHOD_NAME, 2, "Recieved request for SendMobilePushMsgToSubscribers");
                if (SendMessageToMobileDeviceReqXml == null)
                {
                    logger.DebugLvl(METHOD_NAME, MQLogLevel.LOG_ERROR, "Invalid Request XML send. Aborting sending message to users..");
                    return;
                }
                ApiMsg.SendMessageToMobileAppReq @params = new ApiMsg.SendMessageToMobileAppReq();
                // ReadXml fills the request object created on the line above.
                XMLDecoder.ReadXml(SendMessageToMobileDeviceReqXml, @params);
                if (@params == null)
                {
                    logger.DebugLvl(METHOD_NAME, MQLogLevel.LOG_ERROR, "Failed to unserialize incoming request XML for mobile push notification. Aborting.");
                    return;
                }
                // At least one of users, userGroups or externalGroups must be non-null. Empty
                // lists still pass this check.
                if (@params.users == null && @params.userGroups == null && @params.externalGroups == null)
                {
                    logger.DebugLvl(METHOD_NAME, MQLogLevel.LOG_ERROR, "Failed to find any target subscriber list information in request.");
                    return;
                }

                logger.DebugLvl(METHOD_NAME, 5, "Sending request to SendMobilePushNotificationToActiveMQ() to dump notification on  ActiveMQ ");
                SendMobilePushNotificationToActiveMQ(@params.users, @params.userGroups, @params.externalGroups, @params.appType, @params.msgPriority, @params.title, @params.msgStr, @params.xmlStr, @params.notificationType);
            }
            catch (Exception e)
            {
                logger.LogException(METHOD_NAME, e);
            }
        }

        internal static void SendMobilePushNotificationToActiveMQ(List<CvEntitiesMsg.UserEntity> users, List<CvEntitiesMsg.UserGroupEntity> userGroups, List<CvEntitiesMsg.UserGroupEntity> externalGroups, ApiMsg.DM2ClientType appType, AppMsg.MobileAppPushNotificationPriority msgPriority, string title, string msgStr, string xmlStr, ApiMsg.MobilePushNotificationType notificationType)
        {
            // The lookup runs outside the try block, so an exception here reaches the caller,
            // which catches and logs it.
            string QConnAddress = MQInfo.Instance.GetQConnectionString(mobilePushServerId);
            string topicName = "VirtualTopic.MobileDevice";
            try
            {
                // A blank address stops the send before any message is built.
                if (String.IsNullOrWhiteSpace(QConnAddress))
                {
                    logger.DebugLvl("MessageNotifier::SendMobilePushNotificationToActiveMQ", 2, "Could not find ActiveMQ topic address to send mobile notifications. Aborting");
                    return;
                }

                if( users == null && userGroups == null && externalGroups == null)
                {
                    logger.DebugLvl("MessageNotifier::SendMobilePushNotificationToActiveMQ", 2, "No target entities found to create XML request for Active MQ");
                    return;
                }

                ApiMsg.MobileAppPushNotification notificationMsg = new ApiMsg.MobileAppPushNotification();

                // Lists are copied only when non-null; otherwise the message keeps whatever
                // default its own type gives the field.
                if(users != null)
                    notificationMsg.users = users;

                if(userGroups != null)
                    notificationMsg.userGroups = userGroups;

                if(externalGroups != null)
                    notificationMsg.externalGroups = externalGroups;

                notificationMsg.msgPriority = msgPriority;
                notificationMsg.appType = appType;
                notificationMsg.title = title;
                notificationMsg.msgStr = msgStr;
                notificationMsg.xmlStr = xmlStr;
                notificationMsg.notificationType = notificationType;

                string notificationMsgXml = XMLEncoder.encode(notificationMsg);
                
                // Sent non-persistent with a 10-minute lifetime. SendPushMessage's fail_silently
                // defaults to true, so send errors are logged there and do not reach this catch.
                if(notificationMsgXml != null && notificationMsgXml.Length > 0)
                    PushMessageCommunicator.SendPushMessage(QConnAddress, topicName, notificationMsgXml, false, DEFAULT_TIME_TO_LIVE);
                else
                    logger.DebugLvl("MessageNotifier::SendMobilePushNotificationToActiveMQ", MQLogLevel.LOG_ERROR, "Failed to serialize message of type [MobileAppPushNotification]. Aborting");
            }
            catch (Exception e)
            {
                logger.DebugLvl("MessageNotifier::SendMobilePushNotificationToActiveMQ", MQLogLevel.LOG_ERROR, "Error in sending message to topic:[{0}] at:[{1}]", topicName, QConnAddress);
                logger.LogException("MessageNotifier::SendMobilePushNotificationToActiveMQ", e);
            }
        }      
    }
}
