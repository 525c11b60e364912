/*
 * Checks once a minute for a newer build of the service and installs it. Each tick clears the
 * update folder and fetches a manifest whose text is a version number, a space and a download
 * link. When that version is greater than currentVersion, the tick downloads and extracts a zip
 * and marks the new binary executable. It then runs an external helper with the uuid and the new
 * binary's path and exits the process if the helper succeeds. Any failed step restarts the timer
 * instead. Shell steps go through RunCommand, which runs bash and reports success by exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Timers;

namespace saga_services.Managers
{
    class UpdateManager
    {
        /// <summary>
        /// Runs WebClient.DownloadFile on the thread pool so the update tick can await it; errors
        /// are logged and rethrown to the awaiting caller.
        /// </summary>
        public static Task DownloadFile(Uri url, String path)
        {
            return Task.Run(() =>
            {
                using (var web = new WebClient())
                {
                    try
                    {
                        web.Headers.Add("Accept: text/html, application/xhtml+xml, */*");
                        web.Headers.Add("User-Agent: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");
                        web.DownloadFile(url, path);
                    }
                    catch (Exception err) { Console.WriteLine(err); throw; }
                }
            });
        }

        /// <summary>
        /// Version of this build as compared with the manifest. The update runs only when the
        /// manifest value is strictly greater, e.g. 1.1 triggers it and 1 does not.
        /// </summary>
        public static double currentVersion = 1;

        /// <summary>
        /// Only creates and enables the timer; the first check happens a minute later. Each tick
        /// stops the timer first, so checks never overlap.
        /// </summary>
        public static void Update()
        {
            Timer timer = new Timer(60000);
            timer.Enabled = true;
            timer.Elapsed += async (object source, ElapsedEventArgs e) =>
            {
                timer.Stop();
                // Removing the previous update folder first means an old zip or extracted tree is
                // not reused. ExtractToDirectory below would fail on files that already exist.
                RunCommand("rm -r /home/operator/Desktop/update");

                string readText;
                String version;
                String downloadLink;

                try
                {
                    WebRequest request = WebRequest.Create("https://update.example/saga_services/manifest.txt");
                    request.Method = "GET";
                    using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    System.IO.Stream receiveStream = response.GetResponseStream();
                    using System.IO.StreamReader readStream = new System.IO.StreamReader(receiveStream, System.Text.Encoding.UTF8);
                    Console.WriteLine("Response stream received.");
                    readText = readStream.ReadToEnd();
                    response.Close();
                    readStream.Close();

                    Console.WriteLine(readText);
                    // Splits the manifest at its first space, e.g. "1.2 X" gives version "1.2" and
                    // link "X". With no space, IndexOf returns -1, Substring throws, and the catch
                    // restarts the timer.
                    int firstSpaceIndex = readText.IndexOf(" ");
                    version = readText.Substring(0, firstSpaceIndex);
                    downloadLink = readText.Substring(firstSpaceIndex + 1);
                }
                catch (Exception error)
                {
                    Console.WriteLine(error);
                    Console.WriteLine("Update failed, returning...");
                    timer.Start();
                    return;
                }

                Console.WriteLine(version);
                Console.WriteLine(downloadLink);
                // Parsed with the invariant culture, so the decimal separator is always a dot
                // whatever the machine's locale.
                double versionConverted = double.Parse(version, CultureInfo.InvariantCulture);
                if (versionConverted > currentVersion)
                {
                    Console.WriteLine("Starting update...");
                    try
                    {
                        System.IO.Directory.CreateDirectory("/home/operator/Desktop/update");
                        // A failed download is only logged. Extraction below then fails on the
                        // missing zip and restarts the timer.
                        await DownloadFile(new Uri(downloadLink), "/home/operator/Desktop/update/saga-service-update.zip");
                        Console.WriteLine("Downloaded update...");
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine(err);
                    }
                    try
                    {
                        ZipFile.ExtractToDirectory("/home/operator/Desktop/update/saga-service-update.zip", "/home/operator/Desktop/update/saga-service-update");
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine(err);
                        timer.Start();
                        return;
                    }
                    Console.WriteLine("Extracted update...");

                    // Marks the extracted binary executable before the helper starts it.
                    RunCommand("chmod +x /home/operator/Desktop/update/saga-service-update/saga-services/bin/Debug/net5.0/saga-services");
                    // Passes the "dev" argument, the shell-quoted uuid and the new binary path to
                    // the helper. RunCommand waits for the helper to exit, and only exit code 0
                    // counts as success.
                    bool ok = RunCommand("/home/operator/Desktop/UpdateHelper/UpdateHelper/bin/Debug/net5.0/UpdateHelper dev " + ShellQuote(Program.uuid) + " /home/operator/Desktop/update/saga-service-update/saga-services/bin/Debug/net5.0/saga-services");

                    if (!ok)
                    {
                        Console.WriteLine("Update failed, returning...");
                        timer.Start();
                        return;
                    }

                    Console.WriteLine("Started updater");

                    Console.WriteLine("Stopping saga-service");
                    // Reached only after the helper returned success; ends this process with code
                    // 0.
                    Environment.Exit(0);
                }
                else
                {
                    Console.WriteLine("Already running latest version");
                    timer.Start();
                    return;
                }
            };
        }

        /// <summary>
        /// Wraps the value in single quotes for bash and turns each single quote into '\'' to
        /// close, escape and reopen the quoting, e.g. ab'c becomes 'ab'\''c'. Backslashes and
        /// double quotes are removed, because RunCommand wraps the whole command in double quotes.
        /// Null becomes an empty quoted string.
        /// </summary>
        private static string ShellQuote(String value)
        {
            if (value == null)
            {
                return "''";
            }
            return "'" + value.Replace("\\", "").Replace("\"", "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Runs the command through bash -c, wrapped in double quotes, then logs stdout followed by
        /// stderr. Returns true only for exit code 0; a failure to start is logged and returns
        /// false.
        /// </summary>
        public static bool RunCommand(String command)
        {
            string results = "";
            using (Process process = new Process())
            {
                try
                {
                    process.StartInfo.FileName = "/bin/bash";
                    process.StartInfo.Arguments = "-c \" " + command + " \"";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    process.Start();

                    // Both streams are read to their ends before WaitForExit, so the call returns
                    // only after the command has closed its output.
                    results += process.StandardOutput.ReadToEnd();
                    results += process.StandardError.ReadToEnd();

                    Console.WriteLine(results);
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
                catch (Exception e)
                {

                    Console.WriteLine(e);
                    return false;
                }
            }
        }
    }
}
