/*
 * Every 10 seconds, gathers the entries that DataManager lists under dataPath into one
 * newline-joined body and posts it to the stats endpoint. On a 200 reply, it passes the keys of
 * the sent entries to DataManager.deleteDataFromQueue. The timer is stopped while a batch runs and
 * started again afterwards, so two batches don't overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Security.Cryptography.X509Certificates;

namespace saga_services.Managers
{
    public class DataSenderManager
    {
        static System.Timers.Timer timer;

        public static void Init()
        {
            timer = new System.Timers.Timer();
            timer.Interval = 10000;
            timer.Elapsed += OnTimedEventQueue;
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        private static async void OnTimedEventQueue(object source, System.Timers.ElapsedEventArgs e)
        {
            timer.Stop();
            List<string> files = DataManager.getFilesInDir(DataManager.dataPath);
            if (files.Count > 0)
            {
                string json = "";
                string dataPath = "";
                foreach (var file in files)
                {
                    // Caps a batch near 450000 characters, but the first entry is always taken
                    // even when it is longer, so one large entry can still go out alone.
                    if (json != "" && (json.Length + file.Length) > 450000)
                        break;

                    json += "\n" + file;
                    var data = file.Split(",");
                    // The third and fourth comma-separated fields of each entry form its key, so
                    // every entry needs at least four fields.
                    dataPath += "\n" + data[2] + "," + data[3];
                }
                int code = await DataManager.MakePostRequest(0, "/data-gateway/1.0.0/sagaModules/stats", json, Program.base64EncodedAuthenticationString);
                if (code == 200)
                {
                    DataManager.deleteDataFromQueue(dataPath);
                }
            }
            timer.Start();
        }
    }
}
