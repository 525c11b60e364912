/*
 * Starts the built service as its own dotnet process with key=value arguments, and checks what it
 * prints and which requests reach the test server. Store1 and Store2 each keep one process running
 * for all tests of their class, with store ids that get different device lists. RunTests starts a
 * fresh process per test, because those runs exit or need a store id of their own. Remote events
 * are driven by publishing to the Redis channel the service listens on.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using StackExchange.Redis;
using Xunit;

namespace saga_services.Tests
{
    // Part 002 run as a user starts it: `dotnet saga-services.dll ARGS`, its output collected.
    public class Service : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Service(params string[] args)
        {
            // Input is redirected too, so the child reads from a pipe rather than the test
            // runner's console.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // The assembly's location is the service's dll, started as "dotnet <dll> args".
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is lost. Each line
            // gets its "\n" back, so assertions can match text spanning several lines.
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output) { output.Append(e.Data + "\n"); }
            };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public bool WaitFor(string text, double seconds)
        {
            return Stubs.WaitUntil(() => Output.Contains(text), seconds);
        }

        public bool Exits(int seconds)
        {
            if (!process.WaitForExit(seconds * 1000))
            {
                return false;
            }
            // The second wait has no timeout; after exit it also waits for the redirected output
            // to be fully read, so Output is complete for the assertions that follow.
            process.WaitForExit();
            return true;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree, so nothing the service started outlives the test.
                process.Kill(true);
            }
            process.Dispose();
        }
    }

    public class Store1 : Service
    {
        public Store1() : base("env=dev", "uuid=STORE-1") { }
    }

    public class Store2 : Service
    {
        public Store2() : base("env=dev", "uuid=STORE-2") { }
    }

    public class Store1Tests : IClassFixture<Store1>
    {
        private readonly Service service;

        public Store1Tests(Store1 service)
        {
            this.service = service;
        }

        [Fact]
        public void Start_PrintsEnvironmentAndUuid()
        {
            Assert.True(service.WaitFor("UUID: STORE-1\n", 20));
            Assert.Contains("Environment: Developer\n", service.Output);
        }

        [Fact]
        public void DeviceList_KeepsOnlyCashDevices()
        {
            Assert.True(service.WaitFor("--> (OK) Data devices from server received", 20));
            // The devices are printed in list order. SC0001 is in the served list but is not a
            // cash device, so it must never be printed.
            Assert.Contains("EP0001\nCU0001\n--> (OK)", service.Output);
            Assert.DoesNotContain("SC0001", service.Output);
            // The trailing space means the request had no body.
            Assert.True(Stubs.Received("GET /service/devices/internal/devices/STORE-1?version=v1 ") > 0);
        }

        [Fact]
        public void Discovery_FindsBothPrintersBySerial()
        {
            Assert.True(service.WaitFor("(OK) Device cash: EPSON - Serial: EP0001 - IP: 127.0.0.5 is online", 60));
            Assert.True(service.WaitFor("(OK) Device cash: CUSTOM - Serial: CU0001 - IP: 127.0.0.6 is online", 60));
            Assert.DoesNotContain("is offline", service.Output);
        }

        [Fact]
        public void Sales_EachNewReceiptIsPostedOnce()
        {
            string epson = "POST /service/devices/internal/cash-history/EP0001?version=v1 {\"receipt\":1";
            string custom = "POST /service/devices/internal/custom/cash-history/CU0001?version=v1&invoice=0001-000001 ";
            Assert.True(Stubs.WaitUntil(() => Stubs.Received(epson) > 0 && Stubs.Received(custom) > 0, 60));
            // Six seconds with the same receipt must bring no repeat post. A new receipt in
            // rec.json must then be posted exactly once. The file is restored in finally, since
            // the other processes read the same data.
            Thread.Sleep(6000);
            Assert.Equal(1, Stubs.Received(epson));
            Assert.Equal(1, Stubs.Received(custom));

            string rec = Stubs.Data + "epson/rec.json";
            string first = File.ReadAllText(rec);
            try
            {
                File.WriteAllText(rec, "{\"receipt\":2}");
                Assert.True(Stubs.WaitUntil(() => Stubs.Received("cash-history/EP0001?version=v1 {\"receipt\":2}") == 1, 20));
            }
            finally
            {
                File.WriteAllText(rec, first);
            }
        }
    }

    public class Store2Tests : IClassFixture<Store2>
    {
        private readonly Service service;

        public Store2Tests(Store2 service)
        {
            this.service = service;
        }

        [Fact]
        public void Discovery_ReportsAPrinterWhoseSerialDoesNotMatch()
        {
            // The served list for STORE-2 gives the serial EP9999, which the printer does not
            // report, so it counts as offline and no cash device comes online.
            Assert.True(service.WaitFor("(NO) Device cash: EPSON - Serial: EP9999 is offline", 60));
            Assert.DoesNotContain("(OK) Device cash", service.Output);
        }

        [Fact]
        public void RemoteEvents_BindStoreIsPrinted_RegisterCashFetchesTheDevices()
        {
            // Redis publish/subscribe delivers only to subscribers present at publish time, so the
            // test waits for the worker before publishing.
            Assert.True(service.WaitFor("(OK) Worker Remote Events is up", 30));
            // Counted before publishing, so the REGISTER_CASH message must cause one more fetch of
            // this store's devices.
            int fetches = Stubs.Received("GET /service/devices/internal/devices/STORE-2?");
            var options = new ConfigurationOptions { Password = "<REDIS_PASSWORD>" };
            options.EndPoints.Add("redis-cache.example", 6379);
            using var redis = ConnectionMultiplexer.Connect(options);
            ISubscriber publisher = redis.GetSubscriber();

            publisher.Publish(RedisChannel.Literal("mss_STORE-2"), "{\"type\":\"SERVICE\",\"command\":\"BIND_STORE\",\"param\":\"1\"}");
            Assert.True(service.WaitFor("--> Receive mss_STORE-2 type: SERVICE - command: BIND_STORE - parm: 1\n<-- Sending signal server...", 20));
            publisher.Publish(RedisChannel.Literal("mss_STORE-2"), "{\"type\":\"CASH\",\"command\":\"REGISTER_CASH\",\"param\":\"2\"}");
            Assert.True(Stubs.WaitUntil(() => Stubs.Received("GET /service/devices/internal/devices/STORE-2?") > fetches, 20));
        }
    }

    public class RunTests
    {
        [Fact]
        public void Start_WithoutUuid_PrintsTheErrorAndExits()
        {
            using var service = new Service("env=dev");
            Assert.True(service.Exits(20));
            Assert.Contains("(Error) UUID: the field has not been defined", service.Output);
        }

        [Fact]
        public void DeviceList_IsRetriedUntilTheApiAnswers200()
        {
            // No device file exists for STORE-3, so the test server answers with its 404 JSON. Two
            // failure messages show the request is retried. Copying STORE-2's list makes the next
            // attempt succeed and print EP9999.
            string devices = Stubs.Data + "api/service/devices/internal/devices/";
            using var service = new Service("env=dev", "uuid=STORE-3");
            try
            {
                Assert.True(Stubs.WaitUntil(() => Regex.Matches(service.Output, "--> \\(Error\\) Connection attempt failed!").Count >= 2, 30));
                Assert.DoesNotContain("(OK) Data devices", service.Output);
                File.Copy(devices + "STORE-2", devices + "STORE-3");
                Assert.True(service.WaitFor("EP9999\n--> (OK) Data devices from server received", 20));
            }
            finally
            {
                File.Delete(devices + "STORE-3");
            }
        }

        [Fact]
        public void Update_WaitsForANewerVersion_ThenStartsTheUpdateHelperAndExits()
        {
            string manifest = Stubs.Data + "api/saga_services/manifest.txt";
            string current = File.ReadAllText(manifest);
            string helper = "/home/operator/Desktop/UpdateHelper/UpdateHelper/bin/Debug/net5.0/UpdateHelper";
            UnixFileMode mode = File.GetUnixFileMode(helper);
            // Port 0 lets the system pick a free port. Once started, the listener accepts
            // connections but never answers, so a download from it hangs.
            var stalled = new TcpListener(IPAddress.Loopback, 0);
            // a culture whose decimal separator is a comma
            string lang = Environment.GetEnvironmentVariable("LANG");
            // The child takes the environment at Start, so only the service sees the comma
            // culture. LANG is restored for this process right after.
            Environment.SetEnvironmentVariable("LANG", "fr_FR.UTF-8");
            using var service = new Service("env=dev", "uuid=STORE-2");
            Environment.SetEnvironmentVariable("LANG", lang);
            try
            {
                Assert.True(service.WaitFor("Already running latest version", 90));

                // a download that outlasts the 60-second tick is not started again meanwhile
                stalled.Start();
                // Manifest lines are "version url"; version 2 is newer and points at the hanging
                // listener.
                File.WriteAllText(manifest, "2 http://127.0.0.1:" + ((IPEndPoint)stalled.LocalEndpoint).Port + "/saga-services-update.zip");
                Assert.True(service.WaitFor("Starting update...", 90));
                // Seventy seconds spans the 60-second tick. A single "Starting update" shows the
                // tick did not start a second download while the first was still hanging.
                Thread.Sleep(70000);
                Assert.Single(Regex.Matches(service.Output, "Starting update"));
                stalled.Stop();

                // a failing UpdateHelper leaves the service running
                File.SetUnixFileMode(helper, UnixFileMode.UserRead);
                // Version 1.5 with the original URL, so the next tick downloads the real archive.
                File.WriteAllText(manifest, "1.5" + current.Substring(current.IndexOf(" ")));
                Assert.True(service.WaitFor("Update failed, returning...", 90));
                Assert.False(service.Exits(1));
                // With the mode restored, a later tick starts the helper and the service exits.
                // The single recorded line shows the helper ran once, with the env, the store id
                // and the path of the unpacked binary.
                File.SetUnixFileMode(helper, mode);
                Assert.True(service.Exits(90));
                Assert.Contains("Started updater\nStopping saga-service\n", service.Output);
                Assert.Equal(1, Stubs.Received("UpdateHelper dev STORE-2 /home/operator/Desktop/update/saga-service-update/saga-services/bin/Debug/net5.0/saga-services"));
            }
            finally
            {
                // Restores the listener, the helper's mode and the manifest on every path, since
                // other runs share these files.
                stalled.Stop();
                File.SetUnixFileMode(helper, mode);
                File.WriteAllText(manifest, current);
            }
        }
    }
}
