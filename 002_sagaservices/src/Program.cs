/*
 * Entry point and shared state for the service managers. Main reads env= and uuid= arguments and
 * picks the API base address. It blocks until this uuid's device list has loaded from the API,
 * then starts the Redis event listener, the network finder, the data sender and the updater, and
 * blocks on Console.Read. The managers read the static devices list, uri_base, uuid and the Basic
 * credentials from here. The finder sets Device.ip on the same objects the sender polls.
 * GetDevicesFromServer is called again on a REGISTER_CASH event and then clears and refills the
 * list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace saga_services
{
    /// <summary>
    /// One cash device from the API. Type, model and serial come from the server, and ip stays null
    /// until the network finder sets it.
    /// </summary>
    public class Device
    {
        public String type { get; set; }
        public String model { get; set; }
        public String serial { get; set; }
        public String ip { get; set; }
    }

    public class BaseResponse
    {
        public int code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Reply of the devices endpoint; only entries whose kind is CASH become Device objects, with
    /// subkind used as the model.
    /// </summary>
    public class DevicesResponse:BaseResponse
    {
        public List<Data> data { get; set; }

        public class Data
        {
            public long id { get; set; }
            public string kind { get; set; }
            public string subkind { get; set; }
            public string serial { get; set; }
        }

    }



    public enum EnvType
    {
        dev = 0,
        staging = 1,
        prod = 2
    }

    class Program
    {
        // 0 developer - 1 staging - 2 prod
        public static EnvType env = EnvType.dev;
        /// <summary>
        /// LoadArgs fills this in only for the dev environment; for staging and prod it stays
        /// empty.
        /// </summary>
        public static string uri_base = "";
        /// <summary>
        /// "none" marks an unset value; LoadArgs ends the process when uuid is still "none" or
        /// empty.
        /// </summary>
        public static string uuid = "none";


        public static string authenticationString = "admin:<API_PASSWORD>";
        /// <summary>
        /// Computed once, when the class is initialized, from authenticationString.
        /// </summary>
        public static string base64EncodedAuthenticationString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authenticationString));
        public static List<Device> devices = new List<Device>();


        

        /// <summary>
        /// Parses key=value arguments. One with no "=" or more than one is ignored, e.g. env=prod
        /// sets env while a=b=c is skipped. An env value that Enum.Parse rejects is swallowed and
        /// leaves dev in place; numeric text such as 2 also parses.
        /// </summary>
        public static void LoadArgs(string[] args)
        {
            foreach (var arg in args)
            {
                string[] a = arg.Trim().Split("=");
                if (a.Length == 2)
                {
                    if (a[0] == "env")
                    {
                        try
                        {
                            env = (EnvType)Enum.Parse(typeof(EnvType), a[1]);
                        }
                        catch { }
                    }
                    else if (a[0] == "uuid")
                    {
                        try
                        {
                            uuid = a[1];
                        }
                        catch { }
                    }
                }
            }

            if (env == EnvType.dev)
            {
                uri_base = "https://api-dev.example";
                Console.WriteLine("Environment: Developer");
            }
            else if (env == EnvType.staging)
            {
                Console.WriteLine("Environment: Staging");
            }
            else if (env == EnvType.prod)
            {
                Console.WriteLine("Environment: Production");
            }

            if (uuid != "none" && uuid != "")
            {
                Console.WriteLine("UUID: " + uuid);
            }
            else
            {
                Console.WriteLine("(Error) UUID: the field has not been defined");
                // The uuid names both the API device path and the Redis channel, so the process
                // stops here without one.
                Environment.Exit(0);

            }
        }

        static void Main(string[] args)
        {
            Console.WriteLine("---------------------------------------------");
            Console.WriteLine("SAGA SERVICES v0.1");
            LoadArgs(args);
            Console.WriteLine("---------------------------------------------");
            // Blocks startup until the device list loads; the retry loop has no limit, so Main
            // waits for as long as the API cannot be reached.
            GetDevicesFromServer().Wait();


            // Remote Events

            saga_services.Managers.RemoteEventsManager.Init();
            saga_services.Managers.RemoteEventsManager.Test();

            // Finder device network 
            Managers.FinderDeviceNetworkManager.Init();


            //Data Sender Manager 

            Managers.DataSenderManager.Init();          
            Managers.UpdateManager.Update();

            // Keeps the main thread blocked on console input while the managers run on timer and
            // task threads.
            Console.Read();
        }


        /// <summary>
        /// Loads this instance's devices on a background task, retrying until the body's code is
        /// 200. Each attempt sleeps two seconds first, so even a first-try success takes two
        /// seconds. On success the shared list is cleared and refilled with new Device objects
        /// whose ip is null, so the finder must locate them again.
        /// </summary>
        public static Task GetDevicesFromServer()
        {
            return Task.Factory.StartNew(() =>
            {

            Console.WriteLine("<-- Starting get data devices from server...");
            bool retry = true;
            while (retry)
            {

                Thread.Sleep(2000);
                try
                {
                    Console.WriteLine(uri_base + "/service/devices/internal/devices/" + uuid + "?version=v1");
                    WebRequest request = WebRequest.Create(uri_base + "/service/devices/internal/devices/" + uuid + "?version=v1");
                    request.Method = "GET";
                    //Headers
                    request.Headers["Authorization"] = "Basic " + base64EncodedAuthenticationString;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {

                        string result = null;

                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            result = sr.ReadToEnd();
                            DevicesResponse responseJson = JsonConvert.DeserializeObject<DevicesResponse>(result);

                            // A code other than 200 in the JSON body keeps the loop going. HTTP
                            // error statuses and unparsable bodies throw instead and reach the
                            // catch, which also retries.
                            if (responseJson.code == 200)
                            {

                                devices.Clear();
                                foreach (DevicesResponse.Data d in responseJson.data.Where(p => p.kind == "CASH"))
                                {

                                    devices.Add(new Device { type = d.kind, model = d.subkind, serial = d.serial });
                                    Console.WriteLine(d.serial);
                                }

                                retry = false;


                                Console.WriteLine("--> (OK) Data devices from server received");
                            }
                            else
                            {
                                retry = true;
                            }
                        }
                        response.Close();
                    }
                }
                catch (Exception err)
                {
                    retry = true;
                    Console.WriteLine(err);
                }

                if (retry)
                {
                    Console.WriteLine("--> (Error) Connection attempt failed!");
                }
            }
            });
        }
    }
}
