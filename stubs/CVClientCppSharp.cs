// Stand-in for the installed native client AppMgrCppSharp.CVClientCppSharp, with only the members
// the library calls: the local client id comes from the environment variable LOCAL_CLIENT_ID, and
// a matcher initializer request is only written to standard error.
using System;

namespace AppMgrCppSharp
{
    public class CVClientCppSharp
    {
        /// <summary>
        /// Sets clientId from LOCAL_CLIENT_ID, or to 0 when it is unset or not a number.
        /// </summary>
        public static void GetLocalClientIdHelper(ref uint clientId)
        {
            uint.TryParse(Environment.GetEnvironmentVariable("LOCAL_CLIENT_ID"), out clientId);
        }

        public static void SendMQInitializerMessage(uint serverClientId, int subscriptionType)
        {
            Console.Error.WriteLine("MQ initializer request for subscription type {0} to client {1}", subscriptionType, serverClientId);
        }
    }
}
