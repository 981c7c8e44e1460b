/*
 * Publishes text messages to ActiveMQ topics over connections cached per thread, and resolves the
 * local and broker-side client ids that pick the broker address. The public SendPushMessage
 * overloads build a topic name and a connection string, then pass them to the address-and-name
 * overload. That overload gets a TopicSessionInfo from SessionManager and sends through
 * SendMessageToTopicSessionInfo; on a closed connection it asks SessionManager to rebuild the
 * entry and sends once more. Client ids are looked up lazily and kept in static fields guarded by
 * clientIdLock. SessionManager keys its cache by managed thread id, so each thread builds and
 * reuses its own connection, session and producer for each address and topic.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Apache.NMS;
using Apache.NMS.ActiveMQ;
using Apache.NMS.ActiveMQ.Commands;
using CVApi.Message;
using AppMgrCppSharp;
using GALLANIX.MQ.Base;
using System.Threading;
using System.Collections.Generic;

namespace GALLANIX.MQ.Client
{
    public class PushMessageCommunicator
    {
        private static NotifierLogger logger = new NotifierLogger();
        /// <summary>
        /// Guards the lazy lookup of qClientIdLocal and qClientIdServer. Monitor locks are
        /// reentrant, so GetActiveMQAddress can call GetClientIdLocal while it already holds this
        /// lock on the same thread.
        /// </summary>
        private static object clientIdLock = new object();
        /// <summary>
        /// Default message lifetime in minutes; SendMessageToTopicSessionInfo passes it through
        /// TimeSpan.FromMinutes, so 10 means a ten-minute expiry.
        /// </summary>
        private const int DEFAULT_TIME_TO_LIVE = 10;
        static Dictionary<int, DateTime> initializedMatchers = new Dictionary<int, DateTime>();
        static object initializedMatchersObj = new object();
        /// <summary>
        /// Holds the last address found by GetActiveMQAddress, which returns this field even when
        /// no new address was looked up.
        /// </summary>
        static string mQueueAddress;
        static DateTime lastCleanupTime = DateTime.MinValue;
        private const double cleanupInterval = 5; // Minutes

        /// <summary>
        /// Cached ids where 0 means not looked up yet, which is why every lookup path tests for 0
        /// before doing any work.
        /// </summary>
        private static uint qClientIdLocal = 0;
        private static int qClientIdServer = 0;

        /// <summary>
        /// Publishes to a console-specific topic on the broker for qClientId, without the
        /// VirtualTopic prefix used by the subscription-only overloads.
        /// </summary>
        public static void SendPushMessage(int qClientId, ApiMsg.SubscriptionType type, ApiMsg.DM2ClientType consoleType, string pushMessage, double timeToLive = DEFAULT_TIME_TO_LIVE)
        {
            string mQueueAddress = MQInfo.Instance.GetQConnectionString(qClientId);
            // The topic name is console type, a dot, then the cached string for the subscription
            // type; console type C and type string S give "C.S".
            string topicName = String.Format("{0}.{1}", consoleType, QEnumCache.Instance.GetStringForType(type));
            // Sent non-persistent, and any send error is logged and swallowed because
            // fail_silently is true.
            SendPushMessage(mQueueAddress, topicName, pushMessage, false, timeToLive, true);
        }

        public static uint GetClientIdLocalWrapper()
        {
            uint qClientId = 0;
            // The native helper fills qClientId by reference; if it leaves the value untouched,
            // the method returns 0.
            CVClientCppSharp.GetLocalClientIdHelper(ref qClientId);
            return qClientId;
        }

        public static string GetActiveMQAddress()
        {
            // Resolves the broker connection string for this process's own client id and stores it
            // in the static mQueueAddress.
            try
            {
                lock (clientIdLock)
                {
                    //Find out the client id if not found already 
                    if (qClientIdLocal == 0)
                    {
                        qClientIdLocal = GetClientIdLocal();
                    }

                    logger.DebugLvl("MessageNotifier::GetActiveMQAddress", MQLogLevel.LOG_WITH_INFO,
                        "ClientId for current client is {0}", qClientIdLocal);

                    // With an id of 0 the lookup is skipped, so the method returns whatever an
                    // earlier call stored, or null if no call ever stored anything.
                    if (qClientIdLocal > 0)
                    {
                        mQueueAddress = MQInfo.Instance.GetQConnectionString((int)qClientIdLocal);

                        logger.DebugLvl("MessageNotifier::GetActiveMQAddress",
                        MQLogLevel.LOG_WITH_INFO, "ActiveMQ Address from registry: {0}", mQueueAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException("MessageNotifier::GetActiveMQAddress", ex);
                // On any failure the caller gets an empty string, not the address cached by an
                // earlier call.
                return string.Empty;
            }
            return mQueueAddress;
        }

        public static int GetMQServerClientId()
        {
            // Fast path without the lock. The 0 check is repeated inside the lock, so two threads
            // racing past this point still do one lookup.
            if (qClientIdServer > 0)
                return qClientIdServer;

            try
            {
                lock (clientIdLock)
                {
                    //Find out the client id if not found already 
                    if (qClientIdServer == 0)
                    {
                        if (qClientIdLocal == 0)
                        {
                            qClientIdLocal = GetClientIdLocal();
                        }

                        logger.DebugLvl("MessageNotifier::GetMQServerClientId", MQLogLevel.LOG_WITH_INFO,
                            "ClientId for current client is {0}", qClientIdLocal);

                        // The broker-side id is only requested for a positive local id. Otherwise
                        // qClientIdServer stays 0, and the next call tries again.
                        if (qClientIdLocal > 0)
                        {
                            qClientIdServer = MQInfo.Instance.GetQConnectionServer((int)qClientIdLocal);

                            logger.DebugLvl("MessageNotifier::GetMQServerClientId",
                            MQLogLevel.LOG_WITH_INFO, "ActiveMQ server for client: {0}", qClientIdServer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException("MessageNotifier::GetMQServerClientId", ex);
                // Returns 0 on failure and leaves the cached field unchanged, so later calls retry
                // the lookup.
                return 0;
            }
            return qClientIdServer;
        }

        public static uint GetClientIdLocal()
        {
            // Same double-checked caching as GetMQServerClientId. An exception returns 0 and
            // leaves the field at 0, so the native helper is asked again next time.
            if (qClientIdLocal > 0)
                return qClientIdLocal;

            try
            {
                lock (clientIdLock)
                {
                    //Find out the client id if not found already 
                    if (qClientIdLocal == 0)
                    {
                        qClientIdLocal = GetClientIdLocalWrapper();
                    }

                    logger.DebugLvl("MessageNotifier::GetClientIdLocal", MQLogLevel.LOG_WITH_INFO,
                        "ClientId for current client is {0}", qClientIdLocal);
                }
            }
            catch (Exception ex)
            {
                logger.LogException("MessageNotifier::GetClientIdLocal", ex);
                return 0;
            }
            return qClientIdLocal;
        }

        /// <summary>
        /// Sends one text message using an already built session set. A missing member is logged
        /// and the method returns with isConnectionClosed false, so the caller does not retry. Only
        /// ConnectionClosedException sets the flag to true; every other exception propagates to the
        /// caller.
        /// </summary>
        static void SendMessageToTopicSessionInfo(TopicSessionInfo  topicSessionInfo,
                        String text,
                        String topicName,
                        String topicAddress,
                        out bool isConnectionClosed,
                        bool isPersistent = false, 
                        double timeToLive = DEFAULT_TIME_TO_LIVE)
        {
            isConnectionClosed = false;
            // A null set is what InvalidateProducer returns when rebuilding fails, so the retry
            // path ends here with only a log entry.
            if (topicSessionInfo == null)
            {
                logger.DebugLvl("SendMessageToTopicSessionInfo", 
                    MQLogLevel.LOG_ERROR,
                    "Null topic Session Info from Session Manager. Error in sending message to topic:[{0}] at:[{1}]", 
                    topicName, topicAddress);
                isConnectionClosed = false;//Can't do anything
                return;
            }
            try
            {
                IMessageProducer producer = topicSessionInfo.producer;
                ISession session = topicSessionInfo.session;
                ITopic topic = topicSessionInfo.topic;
                ITemporaryQueue tempQueue = topicSessionInfo.tempQueue;
                IConnection connection = topicSessionInfo.connection;

                if (producer == null)
                {
                    logger.DebugLvl("SendMessageToTopicSessionInfo", 
                        MQLogLevel.LOG_ERROR, 
                        "Null Producer object from Session Manager. Error in sending message to topic:[{0}] at:[{1}]",
                        topicName, topicAddress);
                    isConnectionClosed = false;//Can't do anything
                    return;
                }
                if (session == null)
                {
                    logger.DebugLvl("SendMessageToTopicSessionInfo",
                        MQLogLevel.LOG_ERROR,
                        "Null Session object from Session Manager. Error in sending message to topic:[{0}] at:[{1}]",
                        topicName, topicAddress);
                    isConnectionClosed = false; //Can't do anything// Dont invalidate producer
                    return;
                }
                if (topic == null)
                {
                    logger.DebugLvl("SendMessageToTopicSessionInfo",
                        MQLogLevel.LOG_ERROR,
                        "Null Topic object from Session Manager. Error in sending message to topic:[{0}] at:[{1}]",
                        topicName, topicAddress);
                    isConnectionClosed = false;//Can't do anything
                    return;
                }
                if (tempQueue == null)
                {
                    logger.DebugLvl("SendMessageToTopicSessionInfo",
                        MQLogLevel.LOG_ERROR,
                        "Null tempQueue object from Session Manager. Error in sending message to topic:[{0}] at:[{1}]",
                        topicName, topicAddress);
                    isConnectionClosed = false;//Can't do anything
                    return;
                }
                if (connection == null)
                {
                    logger.DebugLvl("SendMessageToTopicSessionInfo", MQLogLevel.LOG_ERROR,
                        "Null connection object from Session Manager. Error in sending message to topic:[{0}] at:[{1}]",
                        topicName, topicAddress);
                    isConnectionClosed = false;//Can't do anything
                    return;
                }
                ActiveMQTextMessage msg = new ActiveMQTextMessage(text);
                // ReplyTo points at this session's temporary queue, so a receiver can answer on
                // it.
                msg.ReplyTo = tempQueue as ActiveMQDestination;

                logger.DebugLvl("SendMessageToTopicSessionInfo",
                    MQLogLevel.LOG_WITH_INFO,
                    "Sending message: [{0}] to topic: [{1}] at: [{2}]",
                    msg, topicName, topicAddress);

                // The producer has no default destination, so the topic is passed on each send.
                // isPersistent picks the delivery mode, and timeToLive 10 becomes a 10-minute
                // expiry.
                producer.Send(topic, msg, isPersistent?MsgDeliveryMode.Persistent:MsgDeliveryMode.NonPersistent, 
                        MsgPriority.Normal, TimeSpan.FromMinutes(timeToLive));
                 // The message id is logged only when it is set after the send.
                 if (!String.IsNullOrEmpty(msg.NMSMessageId))
                {    
                    logger.DebugLvl("SendMessageToTopicSessionInfo",
                        MQLogLevel.LOG_WITH_INFO, "NMSMessage ID : [{0}], message text = [{1}]",
                        msg.NMSMessageId, msg.Text);
                }
            }
            catch (ConnectionClosedException Ccex)
            {
                logger.LogException("SendMessageToTopicSessionInfo",Ccex);
                logger.DebugLvl("SendMessageToTopicSessionInfo",
                    MQLogLevel.LOG_ERROR, "Connection to topic:[{0}] at:[{1}] is already closed. Reattempting connection",
                        topicName, topicAddress);
                // Signals the caller to rebuild the connection and try this message once more.
                isConnectionClosed = true;
            }
        }

        /// <summary>
        /// Shared send path for the other overloads and for MobilePushMsgCommunicator. If the first
        /// send finds the connection closed, InvalidateProducer closes and rebuilds this thread's
        /// entry and the message is sent a second time; a second closed result is not retried.
        /// Exceptions, including those from building a connection, are logged and rethrown only
        /// when fail_silently is false.
        /// </summary>
        public static void SendPushMessage(String topicAddress,
                                            String topicName,
                                            String text,
                                            bool   isPersistent = false,
                                            double timeToLive = DEFAULT_TIME_TO_LIVE,
                                            bool fail_silently = true)
        {
            try
            {
                TopicSessionInfo topicSessionInfo = SessionManager.RetrieveProducer(topicAddress, topicName);

                bool isConnectionClosed = false;
                SendMessageToTopicSessionInfo(topicSessionInfo, text, topicName, topicAddress, out isConnectionClosed, isPersistent, timeToLive);

                if (isConnectionClosed)
                {
                    SendMessageToTopicSessionInfo(SessionManager.InvalidateProducer(topicAddress, topicName), text, topicName, topicAddress, out isConnectionClosed, isPersistent,timeToLive);
                }
            }
            catch (Exception e)
            {
                logger.DebugLvl("MessageNotifier::SendPushMessage", MQLogLevel.LOG_ERROR, "Error in sending message to topic:[{0}] at:[{1}]", topicName, topicAddress);
                logger.LogException("MessageNotifier::SendPushMessage", e);
                if (!fail_silently)
                {
                    throw e;
                }
            }
        }

        public static void SendPushMessage(ApiMsg.SubscriptionType topicType,
            String text)
        {
            // A failed lookup gives 0, and that 0 is passed on unchanged as the server id.
            int clientId = GetMQServerClientId();
            SendPushMessage(topicType, text, clientId);
        }

        /// <summary>
        /// Publishes a persistent message to the VirtualTopic form of the subscription type's
        /// topic. On Windows it then asks the broker-side process to initialize its matcher for
        /// that type if QMatcherCache does not yet show it done.
        /// </summary>
        public static void SendPushMessage(ApiMsg.SubscriptionType topicType,
            String text,
            int qServerId)
        {
            string functionName = "SendPushMessage";
            string mActiveMQAddress = MQInfo.Instance.GetQConnectionString(qServerId);
            // The connection string is read with the caller's id first. The id is then replaced by
            // its broker-side id, which the matcher steps below use.
            qServerId = MQInfo.Instance.GetQConnectionServer(qServerId);

            string topicName = QEnumCache.Instance.GetStringForType(topicType);
            // The prefix is added at most once: "Foo" becomes "VirtualTopic.Foo", while
            // "VirtualTopic.Foo" is left as it is.
            if (!topicName.StartsWith("VirtualTopic."))
            {
                topicName = String.Format("VirtualTopic.{0}", topicName);
            }
            SendPushMessage(mActiveMQAddress, topicName, text, true/*isPersistent*/);

            // The matcher request goes out after the message has already been published.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
                !QMatcherCache.Instance.CheckIfMatcherInitializedForSubscriptionType(qServerId, topicType))
            {
                if (qServerId > 0)
                {
                    logger.DebugLvl(functionName, 1,
                        "Sending request to initializing matcher for subscription type [{0}] to clientId [{1}]", 
                        topicType, qServerId);
                    // InitializeMatcher from all the Application.MQ processes
                    // which will be subscribing to the topics.
                    CVClientCppSharp.SendMQInitializerMessage((uint)qServerId, (int)topicType);
                }
                // The pair is marked even when qServerId is not positive and no request was sent,
                // so later calls see it as done as far as the cache reports.
                QMatcherCache.Instance.UpdateMatcherInitializedForSubscriptionType(qServerId,
                                        topicType);
            }
        }

        public static void SendPushMessageForType(int topicType, String text)
        {
            // The int is cast to the enum without a range check; C# allows any int value in an
            // enum type.
            SendPushMessage((ApiMsg.SubscriptionType)topicType, text);
        }

        public static void SendPushMessageForClient(int topicType, String text, int qclientId)
        {
            SendPushMessage((ApiMsg.SubscriptionType)topicType, text, qclientId);
        }


    }

    //Connection can have many sessions
    //Each Session can have many producer or consumers
        // Give guid as ClientID
    
    class TopicSessionInfo
    {
        /// <summary>
        /// Holds the connection, session, topic, producer and temporary queue that RetrieveProducer
        /// builds together from one connection. InvalidateProducer closes that connection to
        /// discard the whole set.
        /// </summary>
        internal   ISession session;
        internal   ITopic   topic;
        internal   IMessageProducer producer;
        internal   ITemporaryQueue  tempQueue;
        internal   IConnection   connection;
    }
    /// <summary>
    /// Caches one TopicSessionInfo per managed thread and per address-and-topic pair, creates it on
    /// first use and replaces it after a closed connection.
    /// </summary>
    static class SessionManager
    {
        //Each thread has a Session-Producer Pairing,
        //So if sending on same topic and q, still have to always use same thread 
        private static ConcurrentDictionary<int, ConcurrentDictionary<string, TopicSessionInfo>> producerMap = 
                            new ConcurrentDictionary<int,ConcurrentDictionary<string, TopicSessionInfo>>();
        private static NotifierLogger logger = new NotifierLogger();

        //If concurrently InvalidateProducer, then may invalidate multiple times
        //But no harm, just retried after invalidation the second time also
        internal static TopicSessionInfo InvalidateProducer(string topicAddress,
                    string topicName)
        {
            // Removes this thread's entry for the pair, closes its connection, then builds a fresh
            // set through RetrieveProducer. If any step throws, it returns null.
            try
            {
                int currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // The key joins address and topic with "|||"; address A and topic T give "A|||T".
                // It must match the key built in RetrieveProducer.
                string idString = string.Format("{0}|||{1}", topicAddress, topicName);
                TopicSessionInfo topicSessionInfo;
                // If there exist a mapping in the producerdictionary with the same topic and the same queue address, 
                // then use the existing combination.
                if (producerMap.ContainsKey(currentThreadId) && producerMap[currentThreadId].ContainsKey(idString))
                {
                    // TryGetValue and TryRemove are separate steps, but only this thread uses its
                    // entries, so the connection read here is the one removed.
                    producerMap[currentThreadId].TryGetValue(idString, out topicSessionInfo);
                    IConnection connection = topicSessionInfo != null ? topicSessionInfo.connection : null;
                    producerMap[currentThreadId].TryRemove(idString, out topicSessionInfo);
                    if (connection != null)
                    {  
                        connection.Close();
                    }
                }
                // Reached whether or not an entry existed. The removal above guarantees a cache
                // miss, so the result is a newly built set unless building throws.
                return RetrieveProducer(topicAddress, topicName);
            }
            catch (Exception Ex)
            {
                logger.LogException("InvalidateProducer",Ex);
            }
            return null;
        }

        /// <summary>
        /// Returns this thread's cached set for the pair, or builds, stores and returns a new one.
        /// Errors while building propagate to the caller after the new connection is closed.
        /// </summary>
        internal static TopicSessionInfo RetrieveProducer(string topicAddress, 
            string topicName)
        {
            int currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string idString = string.Format("{0}|||{1}", topicAddress, topicName);

            // If there exist a mapping in the producerdictionary with the same topic and the same queue address, 
            // then use the existing combination.
            if (producerMap.ContainsKey(currentThreadId) && producerMap[currentThreadId].ContainsKey(idString))
            {
                return producerMap[currentThreadId][idString];
            }

            logger.DebugLvl("RetrieveProducer", 
                1,"Creating producer for managed threadId [{0}], topic:[{1}] at:[{2}]", 
                currentThreadId, topicName, topicAddress);

            // This thread's inner map is created on its first miss; GetOrAdd keeps an existing map
            // if one is already there.
            if (!producerMap.ContainsKey(currentThreadId))
            {
                producerMap.GetOrAdd(currentThreadId, new ConcurrentDictionary<string, TopicSessionInfo>());
            }

            ConnectionFactory factory = new ConnectionFactory(topicAddress);
            IConnection connection = factory.CreateConnection();
            try
            {
                connection.RequestTimeout = new TimeSpan(0,0,3); //3 seconds to retry Connection
                // Each connection gets a fresh GUID as its client id, so connections built on
                // different threads or after a rebuild do not share one.
                connection.ClientId = Guid.NewGuid().ToString();
                connection.Start();
                ISession session = connection.CreateSession();
                ITopic topic = session.GetTopic(topicName);
                // Created without a default destination, which is why
                // SendMessageToTopicSessionInfo names the topic on every send.
                IMessageProducer producer = session.CreateProducer();
                ITemporaryQueue tempQueue = session.CreateTemporaryQueue();
                producer.RequestTimeout = new TimeSpan(0,0,10); //10 seconds to retry producer

                TopicSessionInfo topicSessionInfo = new TopicSessionInfo
                {
                    producer = producer,
                    session = session,
                    topic = topic,
                    tempQueue = tempQueue,
                    connection = connection
                };
                // Only this thread writes under its own id, so after the miss above the new set is
                // the one stored and returned.
                if (!producerMap[currentThreadId].ContainsKey(idString))
                {
                    producerMap[currentThreadId].GetOrAdd(idString, topicSessionInfo);
                }
                return topicSessionInfo;
            }
            catch
            {
                // Nothing else holds the new connection, so a failed start closes it here.
                connection.Close();
                throw;
            }
        }
    }
}
