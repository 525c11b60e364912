/*
 * Finds the cash devices listed in Program.devices on the local IPv4 network and writes each found
 * address into Device.ip, which DataSenderManager then polls. A timer first fires two seconds
 * after start. Each tick takes this host's address, keeps its first three octets as the subnet,
 * and probes hosts 2 to 254. For every device of a known model, a probe checks that the model's
 * HTTP endpoint answers within 200 ms, then asks the host for its serial. The host counts as that
 * device when the reported text contains the device's serial. A completed sweep schedules the next
 * one ten minutes later, or two seconds later if any device still has no IP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml;

namespace saga_services.Managers
{
    public class FinderDeviceNetworkManager
    {
        /// <summary>
        /// Creates and starts the sweep timer and returns at once; sweeps run on timer threads.
        /// </summary>
        public static void Init()
        {
            Console.WriteLine("Starting Finder Device Network Manager...");

            var tmrSearchDevice = new System.Timers.Timer(2000);
            tmrSearchDevice.Elapsed += (a, b) =>
            {
                // The ten-minute interval (600000 ms) is set first, so both a completed sweep and
                // a failed subnet lookup wait that long. The offline branch below shortens it back
                // to 2000 ms.
                tmrSearchDevice.Interval = 600000;
                tmrSearchDevice.Stop();
                Console.WriteLine("Devices searching...");



                String subnet = "";

                try
                {
                    // Drops the last octet of this host's address, e.g. a.b.c.d becomes a.b.c. If
                    // GetLocalIPAddress throws, subnet stays empty and no probing happens this
                    // tick.
                    subnet = GetLocalIPAddress().Remove(GetLocalIPAddress().LastIndexOf("."));
                }
                catch {
                    Console.WriteLine("(Error) Subnet has not been defined");
                }


                if (subnet != "")
                {


                    // Host numbers 2 through 254 are tried, so .0, .1 and .255 never are. Every
                    // host is probed once per device of a matching model, so a sweep's length
                    // grows with hosts times devices.
                    for (int z = 2; z < 255; z++)
                    {

                        // ToList enumerates a copy of the list. The Device objects in it are the
                        // same ones DataSenderManager polls, so setting device.ip here is visible
                        // to the sender.
                        foreach (Device device in Program.devices.ToList())
                        {
                            if (device.type == "CASH" && device.model == "EPSON")
                            {
                                string ip = string.Format("{0}.{1}", subnet, z);
                                String uri = "http://" + ip + "/www/json_files";

                                // EPSON probes send no credentials, signalled by the empty serial.
                                // The endpoint only has to answer 200 within the 200 ms timeout.
                                bool exist = CheckExistService(uri, "");
                                if (exist)
                                {
                                    // Matching is by containment after trimming and upper-casing
                                    // both sides, so a reply that embeds the serial among other
                                    // text still matches. A later matching host overwrites an
                                    // earlier one, and nothing here clears ip, so a device keeps
                                    // its last found address across sweeps.
                                    String serial = GetSerialCashEpson("http://" + ip);
                                    if (serial.ToUpper().Trim().Contains(device.serial.ToUpper().Trim()))
                                    {
                                        device.ip = ip;
                                        Console.WriteLine("(OK) Device cash: " + device.model + " - Serial: " + device.serial + " - IP: " + device.ip + " is online");
                                    }
                                }
                            }
                            else if (device.type == "CASH" && device.model == "CUSTOM")
                            {
                                string ip = string.Format("{0}.{1}", subnet, z);
                                String uri = "http://" + ip + "/xml/printer.htm";
                                Console.WriteLine(uri);
                                // CUSTOM probes authenticate with the serial as both user name and
                                // password, the same scheme DataSenderManager uses when reading
                                // records.
                                bool exist = CheckExistService(uri, device.serial);
                                if (exist)
                                {
                                    // The serial query posts to the same printer.htm path that the
                                    // probe checked.
                                    String serial = GetSerialCashCustom("http://" + ip + "/xml/printer.htm", device.serial);
                                    if (serial.ToUpper().Trim().Contains(device.serial.ToUpper().Trim()))
                                    {
                                        device.ip = ip;
                                        Console.WriteLine("(OK) Device cash: " + device.model + " - Serial: " + device.serial + " - IP: " + device.ip + " is online");
                                    }
                                }
                            }
                        }


                    }

                    // Each device still without an IP is logged as offline, and the next sweep is
                    // brought forward to two seconds. Once every device has an address, sweeps
                    // return to the ten-minute interval.
                    if (Program.devices.Any(p => p.ip == "" || p.ip == null))
                    {
                        foreach (Device device in Program.devices.Where(p => p.ip == "" || p.ip == null))
                        {
                            Console.WriteLine("(NO) Device cash: " + device.model + " - Serial: " + device.serial + " is offline");
                        }
                        tmrSearchDevice.Interval = 2000;
                    }


                    tmrSearchDevice.Start();
                }
                else
                {
                    // With no subnet, the timer restarts with the ten-minute interval set at the
                    // top of the tick.
                    tmrSearchDevice.Start();
                }



            };
            tmrSearchDevice.Start();
        }


        private static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (!ip.ToString().Contains("127.0.1.1"))
                    {

                        return ip.ToString();
                    }
                }
            }
            // The sweep catches this and leaves the subnet empty.
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Returns true only when a GET to the URI answers 200 within 200 ms. Timeouts, refused
        /// connections and error statuses all throw and become false. An empty serial means no
        /// Authorization header is sent.
        /// </summary>
        private static bool CheckExistService(String uri,string serial)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 200;
                if (serial != "")
                {
                    string authenticationString = serial + ":" + serial;
                    string base64EncodedAuthenticationString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authenticationString));
                    request.Headers["Authorization"] = "Basic " + base64EncodedAuthenticationString;
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    return false;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Sends a fixed getInfo XML command to a CUSTOM printer with the serial as both user name
        /// and password, and returns the inner XML of the last infoResp element. Returns "none"
        /// when no such element exists and "invalid" after logging any error. No Timeout is set, so
        /// this call does not use the 200 ms probe limit.
        /// </summary>
        private static string GetSerialCashCustom(String uri,String serial)
        {
            try
            {
                String serialReader = "none";

                WebRequest request = WebRequest.Create(uri);
  
                request.Method = "POST";               
                String requestBody = "<?xml version='1.0' encoding='utf-8'?><printerCommand><getInfo></getInfo></printerCommand>";

                byte[] requestBodyBytes = Encoding.UTF8.GetBytes(requestBody);

                string authenticationString = serial+":"+serial;
                string base64EncodedAuthenticationString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authenticationString));

                request.ContentType = "application/xml";
                request.Headers["Authorization"] = "Basic " + base64EncodedAuthenticationString;
                request.ContentLength = requestBodyBytes.Length;

                // Write the request body.
                var dataStream = request.GetRequestStream();
                dataStream.Write(requestBodyBytes, 0, requestBodyBytes.Length);
                dataStream.Close();

                WebResponse response = request.GetResponse();

                using (dataStream = response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(dataStream);
                    string responseFromServer = reader.ReadToEnd();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(responseFromServer);
                    XmlNodeList responseNodes = doc.GetElementsByTagName("infoResp");
                    for (int i = 0; i < responseNodes.Count; i++)
                    {
                        serialReader = responseNodes[i].InnerXml;

                    }

                }

                // Close the response.
                response.Close();

                return serialReader;
            } catch (Exception err)
            {
                Console.WriteLine("GetSerialCashCustom: uri "+uri+ " - err:"+err.Message);
                return "invalid";
            }
        }

        /// <summary>
        /// POSTs a SOAP-wrapped directIO command, without credentials, to the fpmate.cgi path under
        /// the given base URI. Returns the inner XML of the last responseData element. As in the
        /// CUSTOM variant, "none" marks a missing element and "invalid" a logged failure.
        /// </summary>
        private static string GetSerialCashEpson(String uri)
        {
            try
            {
                String serialReader = "none";

                WebRequest request = WebRequest.Create(uri+"/cgi-bin/fpmate.cgi");

                request.Method = "POST";
                String requestBody = "<?xml version='1.0' encoding='utf-8'?><s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'><s:Body><printerCommand><directIO  command='3217' data='01' /></printerCommand></s:Body></s:Envelope>";

                byte[] requestBodyBytes = Encoding.UTF8.GetBytes(requestBody);

                
                request.ContentType = "application/xml";
                request.ContentLength = requestBodyBytes.Length;

                // Write the request body.
                var dataStream = request.GetRequestStream();
                dataStream.Write(requestBodyBytes, 0, requestBodyBytes.Length);
                dataStream.Close();

                WebResponse response = request.GetResponse();

                using (dataStream = response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(dataStream);
                    string responseFromServer = reader.ReadToEnd();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(responseFromServer);
                    XmlNodeList responseNodes = doc.GetElementsByTagName("responseData");
                    for (int i = 0; i < responseNodes.Count; i++)
                    {
                        serialReader = responseNodes[i].InnerXml;

                    }

                }

                // Close the response.
                response.Close();

                return serialReader;
            }
            catch (Exception err)
            {
                Console.WriteLine("GetSerialCashEpson: uri " + uri + " - err:" + err.Message);
                return "invalid";
            }
        }
    }
}
