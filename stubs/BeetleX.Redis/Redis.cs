// Stand-in for the BeetleX.Redis client (not served by any registry here): only the members
// that saga-services calls. It hands on to StackExchange.Redis to connect and subscribe.
using System;
using System.Collections.Generic;
using StackExchange.Redis;

namespace BeetleX.Redis
{
    public interface IDataFormater
    {
        object Deserialize(string data, Type type);
    }

    public class JsonFormater : IDataFormater
    {
        public object Deserialize(string data, Type type)
        {
            return System.Text.Json.JsonSerializer.Deserialize(data, type);
        }
    }

    public class RedisHost
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool SSL { get; set; }
        public string Password { get; set; }
    }

    public class RedisHostGroup
    {
        internal RedisHost WriteHost;

        public RedisHost AddWriteHost(string host, int port, bool ssl)
        {
            WriteHost = new RedisHost { Host = host, Port = port, SSL = ssl };
            return WriteHost;
        }
    }

    public class DefaultRedis
    {
        public static DefaultRedis Instance { get; } = new DefaultRedis();

        public IDataFormater DataFormater { get; set; } = new JsonFormater();

        public RedisHostGroup Host { get; } = new RedisHostGroup();

        public static Subscriber Subscribe()
        {
            return new Subscriber(Instance);
        }
    }

    public class Subscriber
    {
        private readonly DefaultRedis redis;
        private static ConnectionMultiplexer connection; // kept for the life of the process
        private readonly List<KeyValuePair<string, Action<string>>> handlers = new List<KeyValuePair<string, Action<string>>>();

        internal Subscriber(DefaultRedis redis)
        {
            this.redis = redis;
        }

        public void Register<T>(string channel, Action<T> handler)
        {
            handlers.Add(new KeyValuePair<string, Action<string>>(channel, message => handler((T)redis.DataFormater.Deserialize(message, typeof(T)))));
        }

        // Connects and subscribes every registered channel; messages then arrive on the client's threads.
        public void Listen()
        {
            RedisHost host = redis.Host.WriteHost;
            var options = new ConfigurationOptions { Password = host.Password, Ssl = host.SSL };
            options.EndPoints.Add(host.Host, host.Port);
            connection = ConnectionMultiplexer.Connect(options);
            ISubscriber subscriber = connection.GetSubscriber();
            foreach (var handler in handlers)
            {
                subscriber.Subscribe(RedisChannel.Literal(handler.Key), (channel, message) => handler.Value(message));
            }
        }
    }
}
