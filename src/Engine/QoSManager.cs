/*
 * Measures round-trip latency from this relay to each region server listed by a web endpoint, then
 * keeps the fastest region. StartQoS fetches the JSON server list and sends one UDP probe to every
 * server concurrently. Each matching reply's elapsed milliseconds go into a shared concurrent
 * dictionary keyed by region and region name. The run is marked Done and the lowest latency picked
 * only when every listed server produced a result; otherwise the run is marked Error. The getters
 * expose the state, best region and raw results, and are meaningful only after StartQoS finishes.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using GeneralsOnlineRelay;

namespace Engine
{
    public class QoSManager
    {
        public enum EQoSState
        {
            NotStarted = 0,
            InProgress,
            Done,
            Error
        }

        /// <summary>
        /// Written by StartQoS and read through GetState; it starts as NotStarted, the enum's zero
        /// value.
        /// </summary>
        private EQoSState m_State;
        /// <summary>
        /// Copy of the winning region name returned by GetBestRegionName; it stays null until a run
        /// reaches Done.
        /// </summary>
        private string m_BestQOS;

        // Store the latest QoS results
        private ConcurrentDictionary<Tuple<EQoSRegions, string>, int> m_dictLatencyResults = new ConcurrentDictionary<Tuple<EQoSRegions, string>, int>();

        // Track best region/ping
        private string m_strBestRegionName = "Unknown";
        /// <summary>
        /// Region ID of the fastest result; it changes only inside the selection loop, so it keeps
        /// its last value when a run ends in Error.
        /// </summary>
        private EQoSRegions m_bestRegionID = EQoSRegions.UNKNOWN;
        /// <summary>
        /// Starts at Int32.MaxValue so the first measured latency always replaces it.
        /// </summary>
        private int m_nBestRegionLatency = Int32.MaxValue;

        public string GetBestRegionName()
        {
            return m_BestQOS;
        }

        public EQoSState GetState()
        {
            return m_State;
        }

        public EQoSRegions GetBestRegion()
        {
            return m_bestRegionID;
        }

        /// <summary>
        /// Returns the live dictionary rather than a snapshot, so callers see it cleared and
        /// refilled by the next StartQoS.
        /// </summary>
        public ConcurrentDictionary<Tuple<EQoSRegions, string>, int> GetAllResults()
        {
            return m_dictLatencyResults;
        }

        /// <summary>
        /// Shape of the JSON payload; System.Text.Json matches property names case-sensitively by
        /// default, so the payload's keys must read Servers, ServerURL, Region and RegionName
        /// exactly.
        /// </summary>
        private class QoSResult
        {
            public List<QoSEntry> Servers { get; set; }
        }

        public class QoSEntry
        {
            public string ServerURL { get; set; }
            /// <summary>
            /// Without a string enum converter in the default serializer options, the payload must
            /// carry this as a number.
            /// </summary>
            public EQoSRegions Region { get; set; }
            public string RegionName { get; set; }
        }

        // Clear old results -> fetch JSON -> parse -> start all region pings
        // -> wait for completion -> pick best.
        public async Task StartQoS()
        {
            Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Gray, "\t[QOS] Determining Relay Region:");

            // Cleared first so results from an earlier run cannot count toward this run's
            // completeness check.
            m_dictLatencyResults.Clear();
            m_State = EQoSState.InProgress;

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    
                    HttpResponseMessage response = await client.GetAsync(GeneralsOnlineRelay.ServiceHelper.GetEndpoint("QOS"));

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonString = await response.Content.ReadAsStringAsync();

                        QoSResult qosData = JsonSerializer.Deserialize<QoSResult>(jsonString);

                        // Send 7 bytes
                        byte[] sendBytes = new byte[] { 0xFF, 0xFF, 0x01, 0x02, 0x03, 0x04, 0x05 };

                        // Expect 7 bytes back exactly
                        byte[] expectedBytes = new byte[] { 0x00, 0x00, 0x01, 0x02, 0x03, 0x04, 0x05 };

                        // Number of listed servers, compared after the pings with the number of
                        // recorded results to decide between Done and Error.
                        var count = qosData.Servers.Count;

                        // All pings run concurrently and are awaited once together to lower the overall time,
                        // using Task.Run so each ping really runs in parallel
                        var tasks = new List<Task>();
                        foreach (var entry in qosData.Servers)
                            tasks.Add(Task.Run(async () =>
                            {
                                // Look up IP
                                IPHostEntry ipHostInfo = await Dns.GetHostEntryAsync(entry.ServerURL);
                                // The socket's address family follows the first resolved address,
                                // so a lookup that returns an IPv6 address first gets an IPv6
                                // socket.
                                using (var udpClient = new UdpClient(ipHostInfo.AddressList[0].AddressFamily))
                                {
                                    // Connect udp
                                    udpClient.Connect(ipHostInfo.AddressList[0], 3075);

                                    // TickCount64 counts milliseconds: with a start of 1000 and an
                                    // end of 1042 the stored latency is 42 ms, which includes send
                                    // and await scheduling time.
                                    long lngStart = Environment.TickCount64;
                                    await udpClient.SendAsync(sendBytes, sendBytes.Length);
                                    try
                                    {
                                        // A server that doesn't reply within 5 s counts as a timeout,
                                        // as in the connection check.
                                        UdpReceiveResult receivedResults = await udpClient.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));

                                        long lngEnd = Environment.TickCount64;

                                        // Only a byte-for-byte match is stored; a reply of any
                                        // other length or content is logged and leaves this region
                                        // without a result.
                                        if (receivedResults.Buffer.SequenceEqual(expectedBytes))
                                            m_dictLatencyResults[new Tuple<EQoSRegions, string>(entry.Region, entry.RegionName)] = (int)(lngEnd - lngStart);
                                        else
                                            Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Red, "\t[QOS] QOS ERROR for region {0}", entry.Region);
                                    }
                                    catch (Exception ex) when (ex is SocketException || ex is TimeoutException)
                                    {
                                        // This only handles receive errors and timeouts. DNS or send
                                        // failures fault the task and are caught by the outer
                                        // catch.
                                        Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Red, "\t[QOS] Timeout for region {0}", entry.Region);
                                    }
                                }
                            }));

                        // Wait for all to complete
                        await Task.WhenAll(tasks);

                        // A timeout, a mismatched reply, or two servers sharing the same region
                        // and name (which overwrite one key) leaves fewer results than servers and
                        // yields Error. An empty list matches at zero and reaches Done with the
                        // name Unknown and latency Int32.MaxValue.
                        if (m_dictLatencyResults.Count == count)
                        {
                            m_State = EQoSState.Done;

                            m_strBestRegionName = "Unknown";
                            m_nBestRegionLatency = Int32.MaxValue;

                            foreach (var result in m_dictLatencyResults)
                            {
                                Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Gray, "\t\t[QOS] Region {0} has latency {1}", result.Key, result.Value);

                                // Because the test uses <=, the entry enumerated later wins on
                                // equal latencies; ConcurrentDictionary does not define its
                                // enumeration order.
                                if (result.Value <= m_nBestRegionLatency)
                                {
                                    m_nBestRegionLatency = result.Value;
                                    m_bestRegionID = result.Key.Item1;
                                    m_strBestRegionName = result.Key.Item2;
                                }
                            }

                            m_BestQOS = m_strBestRegionName;

                            Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Green, "\t[QOS] Best region is {0} with latency {1}", m_strBestRegionName, m_nBestRegionLatency);
                        }
                        else
                        {
                            m_State = EQoSState.Error;
                        }
                    }
                    else
                    {
                        // A refusal from the master server fails like the errors caught below.
                        response.EnsureSuccessStatusCode();
                    }
                }
                catch
                {
                    // Any failure lands here, including a non-success HTTP status, a malformed
                    // payload or a null Servers list.
                    Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Red,
                    $"FATAL ERROR: Could not communicate with master server. Please check port TCP 80, TCP 443 and UDP 3075 are open outbound.");
                    Program.LogMessage(Program.ELogLevel.Release, ConsoleColor.Red, $"Press any key to exit...");
                    // Blocks until a key is pressed on the console before the exit flag is set.
                    Console.ReadKey();
                    // Signals the rest of the program to shut down; StartQoS itself returns
                    // normally.
                    Program.g_bExitRequested = true;
                }
            }
        }
    }
}
