/*
 * Message shapes passed between the library and its callers: enums for subscription types, console
 * kinds and notification kinds, the mobile push request and the notification that arrives for it,
 * and the user and group entities they target. XMLEncoder and XMLDecoder work on their public
 * fields, so each field's name is also its XML element name.
 */
using System.Collections.Generic;
using CVApiEntity.Message;

namespace CVApi.Message
{
    public class ApiMsg
    {
        /// <summary>
        /// Explicit numbers, since callers pass the type as an int.
        /// </summary>
        public enum SubscriptionType
        {
            ALERT = 1,
            JOB_STATUS = 2,
            EVENT = 3
        }

        public enum DM2ClientType
        {
            DESKTOP_CONSOLE,
            WEB_CONSOLE,
            MOBILE_APP
        }

        public enum MobilePushNotificationType
        {
            ALERT,
            ANNOUNCEMENT
        }

        /// <summary>
        /// Mirrors MobileAppPushNotification field for field, but with appType and msgPriority in
        /// swapped order; XmlSerializer writes public fields in declaration order, so those two
        /// elements sit in different places in the two serialized forms.
        /// </summary>
        public class SendMessageToMobileAppReq
        {
            /// <summary>
            /// XMLDecoder.ReadXml leaves a field whose element is absent at its current value,
            /// which is null for a new object, so code reading users, userGroups or externalGroups
            /// has to allow null.
            /// </summary>
            public List<CvEntitiesMsg.UserEntity> users;
            public List<CvEntitiesMsg.UserGroupEntity> userGroups;
            public List<CvEntitiesMsg.UserGroupEntity> externalGroups;
            public DM2ClientType appType;
            public AppMsg.MobileAppPushNotificationPriority msgPriority;
            public string title;
            public string msgStr;
            public string xmlStr;
            public MobilePushNotificationType notificationType;
        }

        public class MobileAppPushNotification
        {
            public List<CvEntitiesMsg.UserEntity> users;
            public List<CvEntitiesMsg.UserGroupEntity> userGroups;
            public List<CvEntitiesMsg.UserGroupEntity> externalGroups;
            public AppMsg.MobileAppPushNotificationPriority msgPriority;
            public DM2ClientType appType;
            public string title;
            public string msgStr;
            public string xmlStr;
            public MobilePushNotificationType notificationType;
        }
    }

    public class AppMsg
    {
        public enum MobileAppPushNotificationPriority
        {
            NORMAL,
            LOW,
            HIGH
        }
    }
}

namespace CVApiEntity.Message
{
    public class CvEntitiesMsg
    {
        public class UserEntity
        {
            public int userId;
            public string userName;
        }

        public class UserGroupEntity
        {
            public int userGroupId;
            public string userGroupName;
        }
    }
}
