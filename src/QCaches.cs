/*
 * Two process-wide caches keyed by subscription type, each a singleton over a ConcurrentDictionary
 * shared by all callers. One memoizes the enum name of a type; the other records which (MQ server
 * id, type) pairs were marked as having an initialized matcher. Entries are only ever added, never
 * removed.
 */
using System.Collections.Concurrent;
using CVApi.Message;

namespace GALLANIX.MQ.Base
{
    /// <summary>
    /// Each subscription type's name, cached per type.
    /// </summary>
    public class QEnumCache
    {
        public static QEnumCache Instance { get; } = new QEnumCache();

        private readonly ConcurrentDictionary<ApiMsg.SubscriptionType, string> names =
            new ConcurrentDictionary<ApiMsg.SubscriptionType, string>();

        public string GetStringForType(ApiMsg.SubscriptionType type)
        {
            // GetOrAdd may run the factory more than once under contention, which does no harm
            // since ToString gives the same name each time; an undefined value such as 9 is cached
            // as "9".
            return names.GetOrAdd(type, t => t.ToString());
        }
    }

    /// <summary>
    /// The (MQ server id, subscription type) pairs whose matcher was initialized.
    /// </summary>
    public class QMatcherCache
    {
        public static QMatcherCache Instance { get; } = new QMatcherCache();

        private readonly ConcurrentDictionary<(int, ApiMsg.SubscriptionType), bool> initialized =
            new ConcurrentDictionary<(int, ApiMsg.SubscriptionType), bool>();

        public bool CheckIfMatcherInitializedForSubscriptionType(int serverId, ApiMsg.SubscriptionType type)
        {
            return initialized.ContainsKey((serverId, type));
        }

        public void UpdateMatcherInitializedForSubscriptionType(int serverId, ApiMsg.SubscriptionType type)
        {
            initialized[(serverId, type)] = true;
        }
    }
}
