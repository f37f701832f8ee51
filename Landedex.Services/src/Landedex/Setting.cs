/*
 * Groups configuration key names as string constants in nested classes by area. Each value is the
 * path of its nested class joined with dots. For example, Setting.Redis.Port holds "Redis.Port",
 * so a key can be read off its constant's path.
 */
namespace Landedex
{
    public class Setting
    {
        /// <summary>
        /// Because this nested class is named System, it hides the System namespace inside Setting,
        /// and code there must write global::System to reach that namespace.
        /// </summary>
        public class System
        {
            public const string DataDir = "System.DataDir";
            public const string AuthorizationToken = "System.AuthorizationToken";
            public const string JobDetailsInCloudStorage = "System.JobDetailsInCloudStorage";
            public const string MaximumJobTimeoutMinutes = "System.MaximumJobTimeoutMinutes";
            public const string MinWorkerThreads = "System.MinWorkerThreads";
            public const string MinIOCPThreads = "System.MinIOCPThreads";
            public const string HttpPort = "System.HttpPort";
            public const string HttpsPort = "System.HttpsPort";
        }

        /// <summary>
        /// A second class named Redis is nested in Messaging. This one holds connection keys, and
        /// that one holds the event key.
        /// </summary>
        public class Redis
        {
            public const string ServerName = "Redis.ServerName";
            public const string Port = "Redis.Port";
            public const string Password = "Redis.Password";
        }

        /// <summary>
        /// Holds a provider key and connection strings for Service Bus and RabbitMQ. It also holds
        /// two queue names and a concurrency setting for the queue pump.
        /// </summary>
        public class Messaging
        {
            public const string Provider = "Messaging.Provider";
            public const string ServiceBusConnectionString = "Messaging.ServiceBusConnectionString";
            public const string RabbitMQConnectionString = "Messaging.RabbitMQConnectionString";
            public const string ScheduleJobsQueueName = "Messaging.ScheduleJobsQueueName";
            public const string BuildManagerQueueName = "Messaging.BuildManagerQueueName";
            public const string QueuePumpConcurrentCalls = "Messaging.QueuePumpConcurrentCalls";

            public class Redis
            {
                public const string EventKey = "Messaging.Redis.EventKey";
            }
        }

        /// <summary>
        /// Holds a provider key, one connection string each for SQL Server, PostgreSQL and SQLite,
        /// and a logging switch.
        /// </summary>
        public class Database
        {
            public const string Provider = "Database.Provider";
            public const string SqlServerConnectionString = "Database.SqlServerConnectionString";
            public const string PostgreSqlConnectionString = "Database.PostgreSqlConnectionString";
            public const string SQLiteConnectionString = "Database.SQLiteConnectionString";
            public const string EnableLogging = "Database.EnableLogging";
        }

        public class Security
        {
            public const string MasterKey = "Security.MasterKey";
            public const string MasterKeySalt = "Security.MasterKeySalt";
        }
    }
}
