/*
 * Every 15 seconds, checks whether any known device answers a single ping and records "true" or
 * "false" under the label isNetworkDeviceInternal through DataManager.InsertDataSender. If
 * Program.devices is empty, it first calls Program.GetDevicesFromServer to fill it. Devices are
 * probed one at a time through bash. The loop stops at the first device that reports a nonzero
 * round-trip time.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;

namespace saga_services.Managers
{
    public class FinderDeviceNetworkManager
    {
        private static System.Timers.Timer timer;

        public static void Init()
        {
            timer = new System.Timers.Timer();
            timer.Interval = 15000;
            timer.Elapsed += OnTimedEventVerificateDevice;
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        private static void OnTimedEventVerificateDevice(object source, System.Timers.ElapsedEventArgs e)
        {
            // The returned task is not awaited, so the handler returns at once and a slow probe
            // run can still be going when the next tick fires.
            EnviarPresencaDetector();
        }

        private static async Task EnviarPresencaDetector()
        {
            bool result = false;
            if (Program.devices.Count == 0)
            {
                await Program.GetDevicesFromServer();
            }

            if (Program.devices.Count > 0)
            {
                var shellProc = new ProcessStartInfo();
                shellProc.UseShellExecute = false;
                shellProc.RedirectStandardOutput = true;
                shellProc.RedirectStandardError = true;
                shellProc.RedirectStandardInput = true;
                shellProc.CreateNoWindow = false;

                shellProc.FileName = "/bin/bash";
                foreach (Device device in Program.devices)
                {
                    // Entries whose ip doesn't parse as an IP address are skipped, so only parsed
                    // addresses are placed into the bash command line.
                    if (!IPAddress.TryParse(device.ip, out _))
                        continue;
                    // ping sends one packet and waits up to one second; grep keeps only the number
                    // between time= and ms, e.g. 0.412 from "time=0.412 ms", and prints nothing
                    // when no reply arrives.
                    string script = "ping -c1 -W1 " + device.ip + " | grep -oP '(?<=time=)[0-9.]+(?= ms)'";
                    shellProc.Arguments = "-c \"" + script + "\"";
                    using Process shell = Process.Start(shellProc);
                    shell.WaitForExit();
                    string ping;
                    ping = shell.StandardOutput.ReadToEnd();
                    if (ping != null)
                    {
                        double pingDev;
                        try
                        {
                            // The point is swapped for a comma before converting, so the result
                            // depends on the current culture; empty or unparsable output throws
                            // and the device counts as not answering.
                            pingDev = Convert.ToDouble(ping.Replace(".", ","));
                            if (pingDev != 0)
                            {
                                result = true;
                                break;
                            }
                        }
                        catch (Exception error)
                        {

                        }

                    }
                }
            }

            string label = "isNetworkDeviceInternal";
            string str_result = result ? "true" : "false";
            // Recorded on every tick, including when no devices are known, in which case the value
            // is false.
            await DataManager.InsertDataSender(label, str_result);
        }
    }
}
