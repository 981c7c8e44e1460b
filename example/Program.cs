// Sends one message as the library's callers do: "TYPE TEXT" sends TEXT for the subscription type
// number TYPE to this client's MQ server; "mobile FILE" sends the push notification request in FILE.
using System;
using System.IO;
using GALLANIX.MQ.Client;

if (args.Length == 2 && args[0] == "mobile")
    MobilePushMsgCommunicator.SendMobilePushMsgToSubscribers(File.ReadAllText(args[1]));
else if (args.Length == 2 && int.TryParse(args[0], out int type))
    PushMessageCommunicator.SendPushMessageForType(type, args[1]);
else
    Console.Error.WriteLine("usage: example TYPE TEXT | example mobile FILE");
