/*
 * Plain models that describe messaging entities: queues, topics, topic subscriptions and shared
 * access policies. Queues and topics carry a name, a creation time and a list of policies. Queues
 * and subscriptions also hold a message count. Each policy has a name, a primary key and a list of
 * permissions.
 */
using System;

namespace Landedex.Services
{
    public class Queue
    {
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public long MessageCount { get; set; }
        public System.Collections.Generic.IList<SharedAccessPolicy> SharedAccessPolicies { get; set; }
    }

    public class Topic
    {
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public System.Collections.Generic.IList<SharedAccessPolicy> SharedAccessPolicies { get; set; }
    }

    public class TopicSubscription
    {
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public long MessageCount { get; set; }
    }

    public class SharedAccessPolicy
    {
        public string Name { get; set; }
        public string PrimaryKey { get; set; }
        public System.Collections.Generic.IList<MessagingEntityPermission> Permissions { get; set; }
    }
}
