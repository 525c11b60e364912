/*
 * Listens for server commands on a Redis pub/sub channel named after this instance's uuid. Init
 * starts a background task that sets up the shared BeetleX Redis client with a JSON formatter and
 * one write host. The task then registers a DataEvent handler on channel "mss_" plus uuid and
 * starts listening. A CASH/REGISTER_CASH message reloads the device list through
 * Program.GetDevicesFromServer, while SERVICE/BIND_STORE only logs.
 */
using BeetleX.Redis;
using System;

namespace saga_services.Managers
{
    /// <summary>
    /// Payload shape the JSON formatter fills from each channel message; type and command choose
    /// the action, and param is only logged.
    /// </summary>
    public class DataEvent
    {
        public string type { get; set; }
        public string command { get; set; }

        public string param { get; set; }
    }

    public class RemoteEventsManager
    {
        public static void Init()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                Console.WriteLine("Starting Worker Remote Events...");
                try
                {
                    DefaultRedis.Instance.DataFormater = new BeetleX.Redis.JsonFormater();
                    DefaultRedis.Instance.Host.AddWriteHost("redis-cache.example", 6379, false).Password = "<REDIS_PASSWORD>";

                    Subscriber sub = DefaultRedis.Subscribe();
                    // The channel name is built from Program.uuid, so LoadArgs must run before
                    // Init, as Main does.
                    sub.Register<DataEvent>(("mss_" + Program.uuid), (e) =>
                    {
                        Console.WriteLine("--> Receive mss_" + Program.uuid + " type: " + e.type + " - command: " + e.command + " - parm: " + e.param);
                        if (e.type == "SERVICE")
                        {
                            if (e.command == "BIND_STORE")
                            {
                                Console.WriteLine("<-- Sending signal server...");
                                Console.WriteLine("--> (OK) Sent signal to server");
                            }
                        }
                        if (e.type == "CASH")
                        {
                            if (e.command == "REGISTER_CASH")
                            {
                                Console.WriteLine("<-- Sending signal server...");
                                Console.WriteLine("--> (OK) Sent signal to server");
                                // Blocks the handler until the reload succeeds; that reload
                                // retries every two seconds with no limit.
                                Program.GetDevicesFromServer().Wait();
                            }
                        }
                    });
                    sub.Listen();
                    Console.WriteLine("(OK) Worker Remote Events is up");
                }
                catch (Exception err)
                {
                    // Setup errors are logged and the task ends without retrying.
                    Console.WriteLine("(Error) Worker Remote Events: " + err.Message);
                }


            });
        }

        public static void Test()
        {
        }
    }
}
