/*
 * Runs the service inside the test process and checks its work from outside. The fixture points
 * DataManager at a fresh temporary folder, seeds files.txt with one sendable and one unsendable
 * log, captures console output, and invokes the entry point with five positional arguments. All
 * tests share that one running service. They read its statics and the request log, and compare
 * request counts instead of expecting a clean log. Tests that swap a shared static restore it in
 * finally, because the service keeps reading it on its own threads.
 */
using System.Globalization;
using System.Text;
using saga_services.Managers;
using Xunit;

namespace saga_services.Tests
{
    // Part 001 started once in this process through its entry point, with its queue and logs in a
    // temporary folder and a culture whose decimal separator is a dot.
    public class ServiceFixture
    {
        /// <summary>
        /// Ends with "/" because DataManager builds its paths by plain concatenation.
        /// </summary>
        public readonly string root = Directory.CreateTempSubdirectory("saga-001-").FullName + "/";
        public readonly DateTime started;
        private readonly TextWriter writer;
        private readonly StringBuilder output = new StringBuilder();

        public ServiceFixture()
        {
            // Accessing DataManager here first runs its static constructor, which creates the
            // default folders. The paths are then reassigned before the service starts, so its
            // queue and logs land under root.
            DataManager.dataPath = root + "data/";
            DataManager.logFilePath = root + "logs/";
            Directory.CreateDirectory(DataManager.dataPath);
            Directory.CreateDirectory(DataManager.logFilePath);
            // pos.log holds two valid JSON lines. stuck.log holds an unterminated string, which
            // the test server answers with 400, so that log and its files.txt entry are expected
            // to stay.
            File.WriteAllText(DataManager.logFilePath + "files.txt", "pos\nstuck\n");
            File.WriteAllText(DataManager.logFilePath + "pos.log", "{\"line\":\"one\"}\n{\"line\":\"two\"}\n");
            File.WriteAllText(DataManager.logFilePath + "stuck.log", "{\"line\":\"cut\n");

            // A dot as decimal separator, so version numbers such as 1.3 are read as the
            // data-update test expects.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            // The service writes from several threads while Output reads, so all writes go through
            // one synchronized writer into output.
            writer = TextWriter.Synchronized(new StringWriter(output));
            Console.SetOut(writer);
            // Empty input, so any console read in the service gets end of input at once and does
            // not block.
            Console.SetIn(new StringReader(""));
            // The Start test checks how these are read: "dev" as the environment and
            // "admin:secret" as the Basic credential. started is taken when Invoke returns.
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "dev", "STORE-1", "admin", "secret", "x" } });
            started = DateTime.Now;
        }

        public string Output
        {
            get { lock (writer) { return output.ToString(); } }
        }

        // the log upload and the data update run on the 10-minute tick
        public double SecondsToUpdateTick => (started.AddMinutes(13) - DateTime.Now).TotalSeconds;
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// The trailing space limits matches to this path with no query string; the body follows on
        /// the same line.
        /// </summary>
        private const string stats = "POST /data-gateway/1.0.0/sagaModules/stats ";
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static bool Queued(string label)
        {
            // A record's text begins with its label and a comma, so "bulk" does not match a label
            // such as "bulky".
            return DataManager.getFilesInDir(DataManager.dataPath).Any(record => record.StartsWith(label + ","));
        }

        [Fact]
        public void Start_ReadsTheArgs_AndStartsTheSender()
        {
            Assert.Equal(EnvType.dev, Program.env);
            Assert.Equal("https://api-dev.example", Program.uri_base);
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")), Program.base64EncodedAuthenticationString);
            // Any stats post shows that the sender's loop is running.
            Assert.True(Stubs.WaitUntil(() => Stubs.Received(stats) > 0, 60));
        }

        [Fact]
        public void DeviceList_IsPrinted_AndKeepsTheIp()
        {
            Assert.True(Stubs.WaitUntil(() => service.Output.Contains("ID: 1"), 60));
            Assert.Contains("Tipo: CASH\nModelo: EPSON\nSerial: EP0001\nID: 1\n", service.Output);
            Device device = Assert.Single(Program.devices);
            Assert.Equal("127.0.0.5", device.ip);
        }

        [Fact]
        public void Presence_IsTrueForAnAnsweringDevice_AndFalseWhenNoIpParses()
        {
            Assert.True(Stubs.WaitUntil(() => Stubs.Received("isNetworkDeviceInternal,true,") > 0, 60));
            List<Device> devices = Program.devices;
            int before = Stubs.Received("isNetworkDeviceInternal,false,");
            try
            {
                // An IP that cannot be parsed should be reported as not present. The list is put
                // back in finally so that later tests see the device from the API.
                Program.devices = new List<Device> { new Device { type = "CASH", model = "EPSON", serial = "EP0001", ip = "not-an-ip" } };
                Assert.True(Stubs.WaitUntil(() => Stubs.Received("isNetworkDeviceInternal,false,") > before, 60));
            }
            finally
            {
                Program.devices = devices;
            }
        }

        [Fact]
        public async Task Queue_IsSentInBatchesOfAtMost450000Chars()
        {
            // Each record is just over 200,000 characters. Two fit in a 450,000-character batch,
            // but three (over 600,000) do not. Counting copies of the record on each stats line
            // should give one post with one record and one post with two.
            string value = new string('x', 200000);
            for (int i = 0; i < 3; i++)
            {
                await DataManager.InsertDataSender("bulk", value);
            }

            Assert.True(Stubs.WaitUntil(() => !Queued("bulk"), 60));
            var batches = Stubs.ReceivedLines(stats).Select(line => line.Split("bulk," + value).Length - 1).Where(count => count > 0).Order();
            Assert.Equal(new[] { 1, 2 }, batches);
        }

        [Fact]
        public async Task Queue_KeepsWhatTheApiRefuses()
        {
            string auth = Program.base64EncodedAuthenticationString;
            try
            {
                // The test server answers 401 to a post without a Basic credential. The record is
                // posted but must stay queued until the credential is restored; the 2-second sleep
                // gives a wrong delete time to happen.
                Program.base64EncodedAuthenticationString = null;
                await DataManager.InsertDataSender("refused", "1");
                Assert.True(Stubs.WaitUntil(() => Stubs.Received("refused,1,") > 0, 30));
                Thread.Sleep(2000);
                Assert.True(Queued("refused"));
            }
            finally
            {
                Program.base64EncodedAuthenticationString = auth;
            }
            Assert.True(Stubs.WaitUntil(() => !Queued("refused"), 30));
        }

        [Fact]
        public void Logs_AreSentLineByLine_SentLogsGo_RefusedLinesStay()
        {
            // pos.log disappears only after both of its lines were accepted. Each line must be
            // posted exactly once, while the refused stuck.log stays, and its files.txt entry with
            // it.
            Assert.True(Stubs.WaitUntil(() => !File.Exists(DataManager.logFilePath + "pos.log"), service.SecondsToUpdateTick));
            Assert.Equal(1, Stubs.Received("POST /data-gateway/1.0.0/sagaModules/logs {\"line\":\"one\"}"));
            Assert.Equal(1, Stubs.Received("POST /data-gateway/1.0.0/sagaModules/logs {\"line\":\"two\"}"));
            Assert.Equal(new[] { "stuck" }, File.ReadAllLines(DataManager.logFilePath + "files.txt"));
            Assert.Equal(new[] { "{\"line\":\"cut" }, File.ReadAllLines(DataManager.logFilePath + "stuck.log"));
        }

        [Fact]
        public void DataUpdate_RunsAfterRefusedLogs_DownloadsTheListedFiles_InsideDataPathOnly()
        {
            string served = File.ReadAllText(Stubs.Data + "api/public/sagaService/settings.json");
            string settings = DataManager.dataPath + "settings.json";
            Assert.True(Stubs.WaitUntil(() => File.Exists(settings) && File.ReadAllText(settings) == served, service.SecondsToUpdateTick));
            // The served list names a file whose path leads out of dataPath. It must neither be
            // written above dataPath nor requested at all.
            Assert.False(File.Exists(service.root + "escape.txt"));
            Assert.Equal(0, Stubs.Received("escape.txt"));
            // the version is read with a dot and kept, so the next tick downloads nothing again
            Assert.True(Stubs.WaitUntil(() => UpdateManager.currentVersion == 1.3, 10));
        }
    }
}
