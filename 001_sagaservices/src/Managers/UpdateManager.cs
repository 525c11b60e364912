/*
 * Runs a ten-minute cycle that first uploads queued log lines and then checks the server for a
 * newer service version. The log upload reads an index file of log names and posts each nonempty
 * line of each named log to the logs endpoint. It hands accepted lines and empty logs to
 * DataManager. The version check compares the number in version.json with currentVersion; if the
 * number is higher, it downloads every file named in update.json into DataManager.dataPath,
 * skipping names that resolve outside that directory. RunCommand runs a bash command and reports
 * whether it exited with code 0.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.IO.Compression;
using System.Timers;
using System.Diagnostics;
using System.Globalization;

namespace saga_services.Managers
{
    class UpdateManager
    {
        /// <summary>
        /// Starts at 1.0, becomes 1.2 when Update is called, and is raised to the fetched version
        /// after a download pass, so the same version isn't downloaded again.
        /// </summary>
        public static double currentVersion = 1.0;

        /// <summary>
        /// Streams the body of a GET into path and replaces any existing file; a non-success status
        /// throws before the file is opened.
        /// </summary>
        public static async Task DownloadFile(Uri url, string path)
        {
            var handler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };
            HttpClient httpClient = new HttpClient(handler);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            await contentStream.CopyToAsync(fileStream);
        }

        public static void Update()
        {
            currentVersion = 1.2;

            // The first pass runs ten minutes after Update is called, not at once; AutoReset then
            // repeats it every 600000 ms.
            System.Timers.Timer timer = new System.Timers.Timer(600000);
            timer.Elapsed += async (sender, e) =>
            {
                try
                {
                    var handler = new HttpClientHandler()
                    {
                        ClientCertificateOptions = ClientCertificateOption.Manual
                    };

                    using HttpClient client = new HttpClient(handler);
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                    client.BaseAddress = new Uri(Program.uri_base);

                    // The outer loop runs again only if the last pass made progress (a line
                    // accepted or an empty log removed) and CountFilesInDir still reports files,
                    // so a pass that sends nothing ends the loop.
                    bool sent = true;
                    while (sent && await DataManager.CountFilesInDir(DataManager.logFilePath) > 0)
                    {
                        sent = false;
                        try
                        {
                            string path_logf = DataManager.logFilePath + "files.txt";
                            var jsonLog = File.ReadAllText(path_logf);
                            // CR and LF both become '*' and doubled stars collapse, so CRLF
                            // endings split cleanly: "a\r\nb\n" becomes "a*b*", which splits into
                            // "a", "b" and "". Three or more breaks in a row can still leave empty
                            // pieces, and the empty checks below skip them.
                            jsonLog = jsonLog.Replace("\r", "*");
                            jsonLog = jsonLog.Replace("\n", "*");
                            jsonLog = jsonLog.Replace("**", "*");
                            string[] fileNames = jsonLog.Split("*");
                            foreach (string fileName in fileNames)
                            {
                                if (!fileName.Equals(""))
                                {
                                    string path_log = DataManager.logFilePath + fileName + ".log";
                                    string json = File.ReadAllText(path_log);
                                    json = json.Replace("\r", "*");
                                    json = json.Replace("\n", "*");
                                    json = json.Replace("**", "*");
                                    string[] lines = json.Split("*");

                                    foreach (string node in lines)
                                    {
                                        if (!node.Equals(""))
                                        {
                                            // The 2.5-second wait before each line paces the posts
                                            // and holds the thread-pool thread running this
                                            // handler.
                                            Thread.Sleep(2500);
                                            try
                                            {
                                                // The header is set again before every post, so each
                                                // post uses the current value of
                                                // Program.base64EncodedAuthenticationString.
                                                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Program.base64EncodedAuthenticationString);
                                                HttpResponseMessage response = await client.PostAsync("/data-gateway/1.0.0/sagaModules/logs", new StringContent(node, Encoding.UTF8, "application/json"));
                                                if (response.StatusCode == HttpStatusCode.OK)
                                                {
                                                    // Only a 200 reply passes the log path and the line
                                                    // to DataManager.deleteFileInContent; other statuses
                                                    // and exceptions leave the line for a later pass.
                                                    DataManager.deleteFileInContent(path_log, node);
                                                    sent = true;
                                                }
                                            }
                                            catch (Exception err)
                                            {

                                            }
                                        }
                                    }

                                    // This tests the lines read at the start of the pass, so a log
                                    // goes to deleteFileInLog and is deleted only if it was
                                    // already empty when read; a log emptied by this pass is
                                    // handled on the next pass.
                                    if (lines.Length == 0 || (lines.Length == 1 && lines[0].Equals("")))
                                    {
                                        DataManager.deleteFileInLog(fileName);
                                        File.Delete(path_log);
                                        sent = true;
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {

                        }
                    }
                }
                catch (Exception err)
                {

                }

                // The version check runs on every tick after the log upload, even when the upload
                // threw.
                try
                {
                    var handler = new HttpClientHandler()
                    {
                        ClientCertificateOptions = ClientCertificateOption.Manual
                    };
                    using HttpClient httpClient = new HttpClient(handler);

                    using var checkVersionRequest = new HttpRequestMessage(HttpMethod.Get, Program.uri_base + "/public/sagaService/version.json");
                    // Send is the synchronous HttpClient call, so this request blocks the handler
                    // thread until the response headers arrive.
                    using var checkVersionResponse = httpClient.Send(checkVersionRequest);
                    string newVersion = await checkVersionResponse.Content.ReadAsStringAsync();

                    try
                    {
                        // Parsed with the invariant culture, so the body must be a plain number
                        // such as 1.3; anything else throws and skips the update for this tick.
                        double version = Convert.ToDouble(newVersion, CultureInfo.InvariantCulture);
                        if (version > currentVersion)
                        {
                            using var request = new HttpRequestMessage(HttpMethod.Get, Program.uri_base + "/public/sagaService/update.json");
                            using var response = httpClient.Send(request);
                            string json = await response.Content.ReadAsStringAsync();
                            json = json.Replace("\r", "*");
                            json = json.Replace("\n", "*");
                            json = json.Replace("**", "*");
                            // Each nonempty line names a file relative to both the public
                            // sagaService URL and DataManager.dataPath.
                            string[] lines = json.Split("*");

                            foreach (string node in lines)
                            {
                                if (!node.Equals(""))
                                {
                                    try
                                    {
                                        string path = DataManager.dataPath + node;
                                        // Names such as ../x that resolve outside the data
                                        // directory are skipped before any request is made.
                                        if (!IsInsideDataPath(path))
                                            continue;
                                        using var fileRequest = new HttpRequestMessage(HttpMethod.Get, Program.uri_base + "/public/sagaService/" + node);
                                        using var fileResponse = httpClient.Send(fileRequest);
                                        using var stream = 
                                            await fileResponse.Content.ReadAsStreamAsync();
                                        using var fileStream =
                                            new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                                        // Each file is written with FileMode.Create; a failure on
                                        // one file is swallowed and the remaining files still
                                        // download.
                                        await stream.CopyToAsync(fileStream);
                                    }
                                    catch (Exception error)
                                    {

                                    }
                                }
                            }
                            // Set even when some files failed, so those files are fetched again
                            // only when the server reports a higher version.
                            currentVersion = version;
                        }
                    }
                    catch (Exception err)
                    {

                    }
                }
                catch (Exception err)
                {

                }
                    
            };
            timer.AutoReset = true;
            timer.Enabled = true;

        }

        /// <summary>
        /// Appending "_" and then taking the directory name yields the directory part of dataPath:
        /// with /data/ it gives /data. A separator is then added so that /data2/x doesn't match
        /// /data. The candidate goes through GetFullPath, so ".." segments collapse before the
        /// ordinal, case-sensitive prefix test.
        /// </summary>
        private static bool IsInsideDataPath(string path)
        {
            string baseDir = Path.GetDirectoryName(Path.GetFullPath(DataManager.dataPath + "_"));
            baseDir = Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// The command is passed to bash -c as a single ArgumentList entry, so no extra quoting is
        /// added. Returns true only when bash exits with code 0; an exception while starting the
        /// process is caught and gives false.
        /// </summary>
        public static bool RunCommand(string command)
        {
            bool result = false;
            try
            {
                var shellProc = new ProcessStartInfo();
                shellProc.UseShellExecute = false;
                shellProc.RedirectStandardOutput = true;
                shellProc.RedirectStandardError = true;
                shellProc.CreateNoWindow = false;

                shellProc.FileName = "/bin/bash";
                shellProc.ArgumentList.Add("-c");
                shellProc.ArgumentList.Add(command);
                Process shell = Process.Start(shellProc);
                shell.WaitForExit();
                result = shell.ExitCode == 0;
            }
            catch (Exception err)
            {

            }

            return result;
        }
    }
}
