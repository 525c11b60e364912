/*
 * Reads the environment and credentials from the command line, then starts the update,
 * device-presence and data-sending timers and keeps the process alive by waiting on console input.
 * Program's static fields hold the state the managers share: the server base URI, the Basic
 * credential string and the device list. GetDevicesFromServer fills that list, retrying the device
 * listing until it returns entries or the attempts run out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using saga_services.Managers;
using System.Threading.Tasks;
using System.Net.Http;

namespace saga_services
{
    public enum EnvType
    {
        dev,
        staging,
        prod
    }

    class Program
    {
        public static EnvType env;

        public static string uri_base;
        public static string uuid;
        public static string authenticationString;
        /// <summary>
        /// Set by LoadArgs only when five arguments are given; otherwise it stays null.
        /// </summary>
        public static string base64EncodedAuthenticationString;
        /// <summary>
        /// GetDevicesFromServer appends to this list without clearing it.
        /// </summary>
        public static List<Device> devices;

        static void Main(string[] args)
        {
            LoadArgs(args);
            if (env == EnvType.dev)
            {
                uri_base = "https://api-dev.example";
            }
            // Must exist before the timers start, because FinderDeviceNetworkManager reads its
            // Count on every tick.
            devices = new List<Device>();

            RemoteEventsManager.Init();
            FinderDeviceNetworkManager.Init();
            DataSenderManager.Init();

            // Holds the main thread so the timer callbacks keep running; once a character or end
            // of input is read, Main returns and the process ends.
            Console.Read();
        }

        public static async Task GetDevicesFromServer()
        {
            var handler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            using HttpClient client = new HttpClient(handler);

            client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
            client.BaseAddress = new Uri(uri_base);

            HttpResponseMessage response = await client.GetAsync("/saga/1.0.0/uuid/device/");
            var tmp = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching maps JSON fields such as Kind or IP onto the lowercase
            // properties.
            var results = System.Text.Json.JsonSerializer.Deserialize<DevicesResponse>(tmp, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // While the reply has no entries, up to eight more attempts are made, three seconds
            // apart; if none succeed, that is nine requests and 24 seconds of waiting.
            int retries = 8;
            while (retries > 0 && (results == null || results.data == null || results.data.Count == 0))
            {
                response = await client.GetAsync("/saga/1.0.0/uuid/device/");
                tmp = await response.Content.ReadAsStringAsync();
                results = System.Text.Json.JsonSerializer.Deserialize<DevicesResponse>(tmp, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                retries -= 1;
                Thread.Sleep(3000);
            }

            if (results.data != null)
            {
                foreach (var item in results.data)
                {
                    // kind and subkind are stored as the device's type and model; id is only
                    // printed.
                    devices.Add(new Device { type = item.kind, model = item.subkind, serial = item.serial, ip = item.ip });
                    Console.WriteLine("Tipo: " + item.kind);
                    Console.WriteLine("Modelo: " + item.subkind);
                    Console.WriteLine("Serial: " + item.serial);
                    Console.WriteLine("ID: " + item.id);
                }
            }
        }

        /// <summary>
        /// Only one or five arguments are recognised. The first argument picks dev or prod by
        /// exact, case-sensitive match, and any other value means staging. With five arguments, the
        /// second is the uuid; the third and fourth are joined with a colon and Base64-encoded,
        /// e.g. user and pass give "user:pass", encoded as dXNlcjpwYXNz; the fifth is ignored. Any
        /// other count leaves env at its default, dev.
        /// </summary>
        public static void LoadArgs(string[] args)
        {
            if (args.Length == 1)
            {
                Program.env = EnvType.staging;
                if (args[0].Equals(EnvType.dev.ToString()))
                {
                    Program.env = EnvType.dev;
                }
                else if (args[0].Equals(EnvType.prod.ToString()))
                {
                    Program.env = EnvType.prod;
                }
            }
            else if (args.Length == 5)
            {
                Program.env = EnvType.staging;
                if (args[0].Equals(EnvType.dev.ToString()))
                {
                    Program.env = EnvType.dev;
                }
                else if (args[0].Equals(EnvType.prod.ToString()))
                {
                    Program.env = EnvType.prod;
                }

                Program.uuid = args[1];
                Program.authenticationString = args[2] + ":" + args[3];
                Program.base64EncodedAuthenticationString = Convert.ToBase64String(Encoding.UTF8.GetBytes(Program.authenticationString));
            }
        }
    }
}
