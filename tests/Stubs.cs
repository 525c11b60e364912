// Shared by both test projects: they run inside stubs/run, which serves STUB_DATA and records
// every request it answers in STUB_RECEIVED.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace saga_services.Tests
{
    static class Stubs
    {
        public static string Data => Environment.GetEnvironmentVariable("STUB_DATA") + "/";

        /// <summary>
        /// Each recorded request is one line, so this filters requests whose method, path, query or
        /// body contain text. The log only grows, so counts include earlier tests; tests compare
        /// against a count taken before they act.
        /// </summary>
        public static List<string> ReceivedLines(string text)
        {
            string path = Environment.GetEnvironmentVariable("STUB_RECEIVED");
            Assert.True(path != null, "run the tests through stubs/run");
            return File.ReadAllLines(path).Where(line => line.Contains(text)).ToList();
        }

        public static int Received(string text)
        {
            return ReceivedLines(text).Count;
        }

        /// <summary>
        /// Polls every 500 ms. The condition is checked at least once, so a zero or negative
        /// timeout still gives one check.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(500);
            }
            return true;
        }
    }
}
