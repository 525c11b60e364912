/*
 * Init starts UpdateManager's periodic update cycle; DataEvent is a plain holder for a type,
 * command and parameter.
 */
using System.Timers;

namespace saga_services.Managers
{
    public class DataEvent
    {
        public string type { get; set; }
        public string command { get; set; }
        public string param { get; set; }
    }

    public class RemoteEventsManager
    {
        public static void Init()
        {
            UpdateManager.Update();
        }

        public static void Test()
        {

        }
    }
}
