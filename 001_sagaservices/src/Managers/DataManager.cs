/*
 * Keeps a file-backed queue of label/value records and a list of log files still to be sent, and
 * posts JSON to the API with retries. InsertDataSender writes one file per record. getFilesInDir
 * reads every record, oldest first. deleteDataFromQueue removes records by the "date,id" taken
 * from their last two fields. dataPath and logFilePath are public mutable statics read on each
 * call, so reassigning them redirects all later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace saga_services.Managers
{
    public class DataManager
    {
        public static string dataPath = AppContext.BaseDirectory + "data/";
        public static string logFilePath = AppContext.BaseDirectory + "logs/";

        /// <summary>
        /// Runs before the first use of either field, so the default folders are created even when
        /// callers reassign the paths right after.
        /// </summary>
        static DataManager()
        {
            Directory.CreateDirectory(dataPath);
            Directory.CreateDirectory(logFilePath);
        }

        // The queue: one file "date_id.queue" per record, holding "label,value,date,id"
        public static List<string> getFilesInDir(string path)
        {
            List<string> files = new List<string>();
            // Names begin with a 17-digit local timestamp, so ordinal order puts the oldest
            // records first; records from the same millisecond are ordered by their random id.
            // Only *.queue matches, so a record still being written as .tmp is never read.
            foreach (string file in Directory.GetFiles(path, "*.queue").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    // A file deleted between the listing and this read is skipped instead of
                    // failing the whole read.
                    files.Add(File.ReadAllText(file));
                }
                catch (FileNotFoundException)
                {

                }
            }
            return files;
        }

        public static async Task InsertDataSender(string label, string value)
        {
            string date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string id = Guid.NewGuid().ToString("N");
            string path = dataPath + date + "_" + id;
            // Writing under .tmp and renaming afterwards means a reader sees either no record or
            // the complete one. The trailing date and id let deleteDataFromQueue rebuild the file
            // name.
            await File.WriteAllTextAsync(path + ".tmp", label + "," + value + "," + date + "," + id);
            File.Move(path + ".tmp", path + ".queue");
        }

        // keys: one "date,id" per line
        public static void deleteDataFromQueue(string keys)
        {
            // Example: keys "A,B\n" deletes dataPath + "A_B.queue". The empty part after the last
            // newline has no comma and is skipped, as is any key that does not split into exactly
            // two parts.
            foreach (string key in keys.Split("\n"))
            {
                string[] data = key.Split(",");
                if (data.Length == 2)
                {
                    File.Delete(dataPath + data[0] + "_" + data[1] + ".queue");
                }
            }
        }

        public static async Task<int> MakePostRequest(int retries, string path, string json, string auth)
        {
            // Stays 0 when the request throws, so a network error counts as a failed attempt.
            int code = 0;
            try
            {
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
                HttpResponseMessage response = await client.PostAsync(Program.uri_base + path, new StringContent(json, Encoding.UTF8, "application/json"));
                code = (int)response.StatusCode;
            }
            catch (Exception err)
            {
                Console.WriteLine("(Error) POST " + path + ": " + err.Message);
            }

            // Any code other than 200 is retried at once, with no delay, for retries + 1 attempts
            // in all. With retries = 2 and a server that answers 401, the method posts three times
            // and returns 401.
            if (code != 200 && retries > 0)
            {
                return await MakePostRequest(retries - 1, path, json, auth);
            }
            return code;
        }

        // Logs named in files.txt ("<name>.log") that are still waiting to be sent
        public static Task<int> CountFilesInDir(string path)
        {
            if (!File.Exists(path + "files.txt"))
            {
                return Task.FromResult(0);
            }
            // Empty lines and names whose .log file is gone are not counted. With "pos\nstuck\n"
            // and only stuck.log present, the count is 1.
            int count = File.ReadAllLines(path + "files.txt").Count(name => name != "" && File.Exists(path + name + ".log"));
            return Task.FromResult(count);
        }

        public static void deleteFileInContent(string path, string line)
        {
            List<string> lines = File.ReadAllLines(path).ToList();
            // Only the first equal line is removed; a duplicate stays. When nothing matches, the
            // file is written back unchanged.
            lines.Remove(line);
            File.WriteAllLines(path, lines);
        }

        public static void deleteFileInLog(string fileName)
        {
            // fileName is compared with whole lines of files.txt, so it must be the name as listed
            // there, such as "pos" for pos.log.
            deleteFileInContent(logFilePath + "files.txt", fileName);
        }
    }
}
