/*
 * Polls every cash device that already has an IP address and forwards new receipt data to the
 * backend. A timer fires two seconds after it is started, and the tick handler restarts it when
 * done. Each tick walks Program.devices and reads the latest record through a helper: a JSON file
 * for the EPSON model, or a reply to an XML command for the CUSTOM model. A record is posted only
 * when it differs from the last one seen for that serial. LastRec holds that last value per serial
 * across ticks. FinderDeviceNetworkManager writes Device.ip into the same objects, so a device is
 * skipped here until the finder has located it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using System.Xml;

namespace saga_services.Managers
{
    public class DataSenderManager
    {

        /// <summary>
        /// Last record text per device serial, compared with each fresh read so an unchanged record
        /// is posted once. Empty reads are never stored, because both branches require a non-empty
        /// record before writing here.
        /// </summary>
        static Dictionary<string, string> LastRec = new Dictionary<string, string>();
        /// <summary>
        /// Creates and starts the polling timer, then returns at once; all polling runs on timer
        /// threads.
        /// </summary>
        public static void Init()
        {
            Console.WriteLine("Starting Data Sender Manager...");
            var tmrSearchDevice = new System.Timers.Timer(2000);
            tmrSearchDevice.Elapsed += (a, b) =>
            {
                // The timer stays stopped for the whole tick, so slow HTTP calls to several
                // devices cannot lead to overlapping ticks. It is restarted after the loop.
                tmrSearchDevice.Stop();
                // Devices arrive from GetDevicesFromServer with a null ip. Only those whose ip the
                // network finder has set are polled.
                var availableDevices = Program.devices.Where(p => p.ip != "" && p.ip != null);

                foreach (var device in availableDevices)
                {
                    Console.WriteLine("Data searching...");
                    if (device.type == "CASH" && device.model == "EPSON")
                    {
                        String uri = "http://" + device.ip + "/www/json_files";
                        // GetRecJson turns any failure into an empty string, so this read cannot
                        // throw and an unreachable device counts as nothing to send.
                        string rec = GetRecJson(uri + "/rec.json");
                        try
                        {
                            // A device seen for the first time has no entry, so GetValueOrDefault
                            // yields null and any non-empty record is sent. Example: three ticks
                            // read A, A, then B; the first and third post, the second logs "Not
                            // found rec".
                            if (LastRec.GetValueOrDefault(device.serial) != rec && rec != "")
                            {
                                // Stored before the POST, so a record whose POST throws is not
                                // sent again until the device reports different content.
                                LastRec[device.serial] = rec;
                                Console.WriteLine("<-- Data rec send...");
                                // The raw JSON text is posted as the body to the cash-history
                                // endpoint for this serial, using the shared Basic credentials
                                // from Program.
                                WebRequest request = WebRequest.Create(Program.uri_base + "/service/devices/internal/cash-history/" + device.serial + "?version=v1");
                                request.Method = "POST";
                                //Headers
                                request.Headers["Authorization"] = "Basic " + Program.base64EncodedAuthenticationString;
                                byte[] byteArray = Encoding.UTF8.GetBytes(rec);
                                request.ContentType = "application/json";
                                request.ContentLength = byteArray.Length;
                                Stream dataStream = request.GetRequestStream();
                                dataStream.Write(byteArray, 0, byteArray.Length);
                                dataStream.Close();
                                // GetResponse throws for error status codes, so those reach the
                                // catch below. A success code other than 200 just skips the OK
                                // log.
                                WebResponse response = request.GetResponse();
                                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                                {
                                    Console.WriteLine("--> (OK) Data rec sent!");
                                }
                                response.Close();
                                Console.WriteLine(rec);
                            }
                            else
                            {
                                Console.WriteLine("Not found rec");
                            }
                        }
                        catch (Exception err)
                        {
                            Console.WriteLine(err.Message);
                        }
                    } else if (device.type == "CASH" && device.model == "CUSTOM")
                    {
                        String uri = "http://" + device.ip + "/xml/printer.htm";
                        // For CUSTOM devices the record is the text the printer returns for a
                        // command, not a file; it is logged before the comparison.
                        string rec = GetCustomXml(uri, device.serial);
                        Console.WriteLine(rec);

                        try
                        {
                            if (LastRec.GetValueOrDefault(device.serial) != rec && rec != "")
                            {
                                LastRec[device.serial] = rec;
                                Console.WriteLine("<-- Data rec send...");
                                // Here the record is concatenated directly into the invoice query
                                // parameter, and no body is written.
                                WebRequest request = WebRequest.Create(Program.uri_base + "/service/devices/internal/custom/cash-history/" + device.serial + "?version=v1&invoice=" + rec);
                                request.Method = "POST";
                                //Headers
                                request.Headers["Authorization"] = "Basic " + Program.base64EncodedAuthenticationString;
                       
                                // GetResponse sends this body-less POST and, as in the EPSON
                                // branch, throws on error statuses.
                                WebResponse response = request.GetResponse();
                                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                                {
                                    Console.WriteLine("--> (OK) Data rec sent!");
                                }
                                response.Close();

                            }
                            else
                            {
                                Console.WriteLine("Not found rec");
                            }
                        }
                        catch (Exception err)
                        {
                            Console.WriteLine(err.Message);
                        }
                    }
                }

                // The next tick comes two seconds after every device has been handled, not two
                // seconds after this tick began.
                tmrSearchDevice.Start();
            };
            tmrSearchDevice.Start();
        }

        /// <summary>
        /// Reads the whole response at the URI as text and accepts gzip or deflate encoding. Any
        /// exception, including the one GetResponse throws for an error status, becomes an empty
        /// string, which the caller treats as no record.
        /// </summary>
        private static string GetRecJson(String uri)
        {
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            } catch { return ""; }

        }


        /// <summary>
        /// POSTs a fixed directIO XML command to a CUSTOM printer, authenticating with the serial
        /// as both user name and password. Parses the reply as XML and returns the inner XML of the
        /// responseBuf element. With no such element the result stays empty. Any error is logged
        /// and also returns an empty string, and the caller skips both cases.
        /// </summary>
        private static string GetCustomXml(String uri, String serial)
        {
            try
            {
                String invoice="";

                WebRequest request = WebRequest.Create(uri);
                request.Method = "POST";

                string authenticationString = serial + ":" + serial;
                string base64EncodedAuthenticationString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authenticationString));
                request.Headers["Authorization"] = "Basic " + base64EncodedAuthenticationString;

                // Create POST data and convert it to a byte array.
                String requestBody = "<?xml version='1.0' encoding='utf-8'?><printerCommand><directIO command='1017'></directIO></printerCommand>";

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
                    XmlNodeList responseNodes = doc.GetElementsByTagName("responseBuf");
                    // When several responseBuf elements appear, each one overwrites the previous,
                    // so only the last one is returned; each is logged as it is read.
                    for (int i = 0; i < responseNodes.Count; i++)
                    {
                        invoice = responseNodes[i].InnerXml;
                        Console.WriteLine(invoice);

                    }

                }

                // Close the response.
                response.Close();

           


                return invoice;
            } catch (Exception err)
            {
                Console.WriteLine(err);
                return "";
            }

        }



    }
}
