/*
 * Plain holder for one device's type, model, serial number and IP address.
 */
namespace saga_services
{
    public class Device
    {
        public string type { get; set; }
        public string model { get; set; }
        public string serial { get; set; }
        public string ip { get; set; }
    }
}
