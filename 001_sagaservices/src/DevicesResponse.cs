/*
 * Gives the shape of the device listing reply: a numeric code and message, plus a list of device
 * records, each with an id, kind, subkind, serial and IP.
 */
using System.Collections.Generic;

namespace saga_services
{
    public class BaseResponse
    {
        public int code { get; set; }
        public string message { get; set; }
    }

    public class DevicesResponse : BaseResponse
    {
        public class Data
        {
            public long id { get; set; }
            public string kind { get; set; }
            public string subkind { get; set; }
            public string serial { get; set; }
            public string ip { get; set; }
        }

        public List<Data> data { get; set; }
    }
}
