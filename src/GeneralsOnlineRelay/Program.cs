/*
 * Runs a game relay through several phases in order: it loads or interactively builds a JSON
 * config, asks a master server to probe its UDP port, runs QoS, registers with the master server,
 * and then forwards ENet packets between users. The async void helpers report back through static
 * flags (g_bPortCheckComplete, g_bQOSComplete, g_bRegistered) that Main polls every millisecond,
 * and g_bExitRequested is the shared stop flag checked by every phase. After a first-time setup
 * the program exits once QoS finishes, so the relay only serves when it starts with a saved
 * config. While serving, it refreshes its registration every ten seconds and whenever the user
 * count changes. Channel-3 packets carry a trailing source ID, target ID and final byte, and the
 * relay maps source IDs to peers and sends each packet to its target's peer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using enet;
using System.Threading;



namespace GeneralsOnlineRelay
{
    class Program
    {
        // // connection test fields
        static bool g_bQOSComplete = false;
        /// <summary>
        /// Set only when a master-server registration returns 200 OK; Main polls it before starting
        /// the relay.
        /// </summary>
        static bool g_bRegistered = false;
        /// <summary>
        /// Shared stop flag: fatal errors and the end of first-time setup set it, and each of
        /// Main's wait loops, RegisterRelay and the relay loop check it.
        /// </summary>
        public static bool g_bExitRequested = false;
        /// <summary>
        /// Each return path of DoConnectionTest sets Complete, and Success only when the probe
        /// datagram arrives; Main reads Success only after Complete is true.
        /// </summary>
        static bool g_bPortCheckComplete = false;
        static bool g_bPortCheckSuccess = false;
        /// <summary>
        /// Set when LoadOrCreateSettings had to build a new config, which makes Main stop after QoS
        /// instead of registering and serving.
        /// </summary>
        static bool g_bWasFirstTimeSetup = false;

        /* Log levels */
        public enum ELogLevel
        {
            Debug = 0,
            Release = 1
        };

        /// <summary>
        /// Writes a Release message in the given color and then resets the console color to gray.
        /// </summary>
        public static void LogMessage(ELogLevel logLevel, ConsoleColor col, string format, params object[] strParams)
        {
            // Debug messages are dropped here, so all the per-packet and per-connection logging in
            // the relay loop prints nothing.
            if (logLevel == ELogLevel.Debug)
                return;

            Console.ForegroundColor = col;
            Console.WriteLine(format, strParams);
            Console.ForegroundColor = ConsoleColor.Gray;
        }


        /// <summary>
        /// One shared instance: StartQoS awaits its StartQoS before registration, and RegisterRelay
        /// sends its GetBestRegion result as the region field.
        /// </summary>
        static Engine.QoSManager qm = new Engine.QoSManager();
        /// <summary>
        /// Called with 0 at startup and again after each user is added or removed in the relay
        /// loop.
        /// </summary>
        static void UpdateTitle(int numPlayers)
        {
            Console.Title = "GeneralsOnline Relay - Connected clients: " + numPlayers.ToString();
        }


        /// <summary>
        /// Relative path, so the file is read from and written to the process's current working
        /// directory.
        /// </summary>
        static string g_strRelayConfigName = "relayconf.json";
        /// <summary>
        /// Null until LoadOrCreateSettings runs; every later phase dereferences it, so that call
        /// must come first.
        /// </summary>
        static RelayConfig? g_RelayConfig = null;
        /// <summary>
        /// Property names are lower case because System.Text.Json matches JSON keys to them
        /// case-sensitively by default; the initializer values fill any key missing from a loaded
        /// file and serve as the prompt defaults during first-time setup.
        /// </summary>
        public class RelayConfig
        {
            public string display_name { get; set; } = "GeneralsOnline Relay";
            public string location { get; set; } = "disable";
            public string flag { get; set; } = "disable";
            /// <summary>
            /// Used as the ENet peer limit in StartServer; first-time setup only accepts 100 to
            /// 4095.
            /// </summary>
            public ushort max_players { get; set; } = 500;
            public ushort port { get; set; } = 5000;

        }

        /// <summary>
        /// Prompts for one value, converts the typed text to T with Convert.ChangeType, and asks
        /// again through a recursive call when conversion fails or the value falls outside the
        /// inclusive min..max range. Blank input, or end of input, returns defaultVal, which still
        /// goes through the range check. Example for Port: "70000" overflows ushort and throws,
        /// "500" converts but is below 1000, and both repeat the prompt.
        /// </summary>
        static T GetSettingEntryFromUser<T>(string name, string description, T defaultVal, T? minVal, T? maxVal)
        {
            // Stays default(T) when conversion throws; the range check below then sees that value,
            // but bShouldRetake is already true.
            T? setting = default(T);

            bool bShouldRetake = false;
            if (minVal != null && maxVal != null)
            {
                Console.Write($"{name} ({description}) (Must be between {minVal} and {maxVal} [Press enter for default: {defaultVal}]: ");
            }
            else
            {
                Console.Write($"{name} ({description}) [Press enter for default: {defaultVal}]: ");
            }
            string? inputVal = Console.ReadLine();
            // IsNullOrWhiteSpace alone covers all three cases; whitespace-only input counts as
            // blank.
            if(inputVal == null || string.IsNullOrEmpty(inputVal) || string.IsNullOrWhiteSpace(inputVal))
            {
                setting = defaultVal;
            }
            else
            {
                try
                {
                    // Non-numeric text throws FormatException and out-of-range text such as "-1"
                    // for ushort throws OverflowException; both land in the catch.
                    setting = (T?) Convert.ChangeType(inputVal, typeof(T));
                    if(setting == null)
                    {
                        bShouldRetake = true;
                    }
                }
                catch
                {
                    bShouldRetake = true;
                }
            }

            if (minVal != null && maxVal != null)
            {
                // Bounds and input are compared as int, so the check works for ushort settings;
                // both ends are inclusive, e.g. 4095 players is accepted and 4096 asks again.
                int intMin = (int)Convert.ChangeType(minVal, typeof(int));
                int intMax = (int)Convert.ChangeType(maxVal, typeof(int));
                int intInput = (int)Convert.ChangeType(setting, typeof(int));
                if(intInput < intMin || intInput > intMax)
                {
                    bShouldRetake = true;
                }
            }

            // Each invalid entry adds one recursion level with identical arguments.
            if (bShouldRetake)
                return GetSettingEntryFromUser(name, description, defaultVal, minVal, maxVal);
            else
                return setting;
        }


        // Loads config, or creates it if it does not exist
        static void LoadOrCreateSettings()
        {
            // Cleared only after a successful deserialize; a missing or unreadable file leaves it
            // true.
            bool bFirstTimeSetup = true;

            // Try to load config
            if(System.IO.File.Exists(g_strRelayConfigName))
            {
                try
                {
                    // Malformed JSON throws and goes to the catch; a file containing the JSON
                    // literal null deserializes to null, which the check below also treats as
                    // first-time setup.
                    g_RelayConfig = JsonSerializer.Deserialize<RelayConfig>(System.IO.File.ReadAllText(g_strRelayConfigName));
                    bFirstTimeSetup = false;
                }
                catch
                {
                    g_RelayConfig = null;
                    bFirstTimeSetup = true;
                }
            }

            // File not found or error during deserializing
            if (bFirstTimeSetup || g_RelayConfig == null)
            {
                // The file saved below is loaded on the next run instead of prompting again.
                LogMessage(ELogLevel.Release, ConsoleColor.Yellow, "No config file detected - entering first time setup");
                // populate a new config
                g_RelayConfig = new RelayConfig();
                g_RelayConfig.display_name = GetSettingEntryFromUser("Display Name", "Required - Cosmetic only", g_RelayConfig.display_name, null, null);
                // Port accepts 1000 to 65000 and max players 100 to 4095; the string settings take
                // any text.
                g_RelayConfig.port = GetSettingEntryFromUser("Port", "Required", g_RelayConfig.port, (ushort)1000, (ushort)65000);
                g_RelayConfig.max_players = GetSettingEntryFromUser("Max Connections/Players", "Required", g_RelayConfig.max_players, (ushort)100, (ushort)4095);
                g_RelayConfig.location = GetSettingEntryFromUser("Location Name", "Optional - Cosmetic only (enter disable to hide)", g_RelayConfig.location, null, null);
                g_RelayConfig.flag = GetSettingEntryFromUser("Flag", "Optional - Cosmetic only  (enter disable to hide)", g_RelayConfig.flag, null, null);

                // save config file
                string strJsonString = JsonSerializer.Serialize<RelayConfig>(g_RelayConfig, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites an existing file that failed to load.
                System.IO.File.WriteAllText(g_strRelayConfigName, strJsonString);

                // Main reads this after QoS and exits instead of registering, so a newly
                // configured relay only serves after a restart.
                g_bWasFirstTimeSetup = true;
            }
            else
            {
                LogMessage(ELogLevel.Release, ConsoleColor.Green, "Configuration file loaded");
            }

            // Print summary of settings

            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "====================================================");
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "=======            CONFIG LOADED            ======= ");
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "====================================================");
            // g_RelayConfig is non-null on both paths here, either loaded or freshly built.
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "Display Name: {0}", g_RelayConfig.display_name);
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "Port: {0}", g_RelayConfig.port);
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "Max Connections/Players: {0}", g_RelayConfig.max_players);
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "Location Name: {0}", g_RelayConfig.location);
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "Flag: {0}", g_RelayConfig.flag);
            LogMessage(ELogLevel.Release, ConsoleColor.Cyan, "====================================================");
        }


        static void Main(string[] args)
        {
            UpdateTitle(0);

            // Each pass runs config, connection test, QoS, registration and relay in that order;
            // if StartServer returns without an exit request, the whole startup runs again.
            while(!g_bExitRequested)
            {
                LogMessage(ELogLevel.Release, ConsoleColor.Green, "GeneralsOnline Relay server started!");

                //////////////////////
                // CONFIG

                LoadOrCreateSettings();

                //////////////////////



                //////////////////////
                // CONNECTION TEST

                DoConnectionTest();

                // wait for test to complete
                while (!g_bPortCheckComplete)
                {
                    // The async helpers set these flags from their continuations, so Main polls
                    // every millisecond instead of awaiting them.
                    Thread.Sleep(1);

                    // Returning from Main here ends the program without reaching the relay.
                    if (g_bExitRequested)
                        return;
                }

                // A failed reachability check is fatal: the relay waits for a key and exits.
                if (g_bPortCheckSuccess)
                {
                    LogMessage(ELogLevel.Release, ConsoleColor.Green, "Connection check succeeded!");
                }
                else
                {
                    LogMessage(ELogLevel.Release, ConsoleColor.Green, "Connection check failed, please make sure the port is correct and open!");
                    LogMessage(ELogLevel.Release, ConsoleColor.Red, "Press any key to exit...");
                    Console.ReadKey();
                    return;
                }

                //////////////////////





                //////////////////////
                // QOS

                StartQoS();

                // wait for QOS to complete
                while (!g_bQOSComplete)
                {
                    // StartQoS sets g_bQOSComplete only after the QoS manager's StartQoS finishes.
                    Thread.Sleep(1);

                    if (g_bExitRequested)
                        return;
                }
                //////////////////////





                //////////////////////
                // WAS FIRST TIME SETUP?

                if (g_bWasFirstTimeSetup)
                {
                    // First-time setup ends the program here, before registration, so the relay
                    // serves only when started with an existing config.
                    LogMessage(ELogLevel.Release, ConsoleColor.Green, "Your relay server is now configured. Please re-run the relay using your preferred method (e.g. nohup, service, etc) to activate the server.");
                    LogMessage(ELogLevel.Release, ConsoleColor.Green, "Press any key to exit...");
                    Console.ReadKey();
                    g_bExitRequested = true;
                    break;
                }

                //////////////////////





                //////////////////////
                // REGISTRATION

                RegisterRelay(true, 0);

                // wait for registration
                while (!g_bRegistered)
                {
                    // A failed initial registration sets g_bExitRequested instead of
                    // g_bRegistered, so the check below ends Main.
                    Thread.Sleep(1);

                    if (g_bExitRequested)
                        return;
                }

                // requested early exit
                if (g_bExitRequested)
                    break;
                //////////////////////







                //////////////////////
                // RELAY



                StartServer();
                //////////////////////
            }
        }



        /// <summary>
        /// Binds a UDP socket on the configured port, POSTs {"preferred_port": port} to the
        /// NATCheck endpoint, and on a success status waits for a datagram beginning with
        /// "NATCHECK". Each return path sets g_bPortCheckComplete, and g_bPortCheckSuccess is true
        /// only when that datagram arrives. Because the method is async void, Main cannot await it
        /// and polls the flags instead.
        /// </summary>
        private static async void DoConnectionTest()
        {
            // Requires LoadOrCreateSettings to have run, since the port comes from g_RelayConfig.
            LogMessage(ELogLevel.Release, ConsoleColor.Yellow, "Checking server is reachable from the internet on UDP port {0}...!", g_RelayConfig.port);



            using HttpClient httpClient = new HttpClient();
            var json = JsonSerializer.Serialize(new Dictionary<string, object>() {
                { "preferred_port", g_RelayConfig.port }
            });

            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            

            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            // The socket is bound before the request is sent, so a probe datagram arriving while
            // the POST is still in flight is buffered by the socket; if the port is already in
            // use, the UdpClient constructor throws and the outer catch reports failure.
            try
            {
                // Create client, wait for success from master server
                using var udpClient = new System.Net.Sockets.UdpClient(g_RelayConfig.port);

                var result = await httpClient.PostAsync(ServiceHelper.GetEndpoint("NATCheck"), content);
                if (result.IsSuccessStatusCode)
                {
                    System.Net.IPEndPoint remoteEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                    try
                    {
                        // Two limits apply: ReceiveTimeout makes a silent Receive throw TimedOut
                        // after 5 s, and the tick check ends the loop once 5 s have passed with
                        // only unrelated datagrams. A stray datagram at 4 s means Receive may
                        // block up to 5 s more, so the wait can reach about 9 s.
                        long ticksStart = Environment.TickCount64;
                        udpClient.Client.ReceiveTimeout = 5000;
                        while (true)
                        {
                            if ((Environment.TickCount64 - ticksStart) >= 5000)
                            {
                                g_bPortCheckComplete = true;
                                g_bPortCheckSuccess = false;
                                return;
                            }
                            try
                            {
                                // Blocks the thread that resumed after the awaited POST until a
                                // datagram arrives or the timeout expires.
                                byte[] receivedBytes = udpClient.Receive(ref remoteEndPoint);

                                string receivedString = Encoding.UTF8.GetString(receivedBytes);
                                // Only the prefix is checked; any other datagram is ignored and
                                // the loop waits again.
                                if (!receivedString.StartsWith("NATCHECK"))
                                    continue;

                                g_bPortCheckComplete = true;
                                g_bPortCheckSuccess = true;
                                return;
                            }
                            catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                            {
                                // No datagram within ReceiveTimeout means the port was not
                                // reachable.
                                g_bPortCheckComplete = true;
                                g_bPortCheckSuccess = false;
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any other receive error also counts as a failed check.
                        g_bPortCheckComplete = true;
                        g_bPortCheckSuccess = false;
                        return;
                    }
                }
                else
                {
                    // A non-2xx status from the check endpoint fails the check without waiting for
                    // a datagram.
                    g_bPortCheckComplete = true;
                    g_bPortCheckSuccess = false;
                    return;
                }
            }
            catch
            {
                // Reached when binding the port fails or the HTTP request itself throws.
                g_bPortCheckComplete = true;
                g_bPortCheckSuccess = false;
                return;
            }

            
        }


        /// <summary>
        /// Tick count at the start of the last RegisterRelay call; the relay loop refreshes once it
        /// is 10 s old.
        /// </summary>
        static long m_lastRegister = 0;

        /// <summary>
        /// PUTs the relay's config, player count, QoS region and version to the master server.
        /// bInitial marks the startup registration, where every failure is fatal; on refreshes only
        /// a 406 response stops the relay, and other failures are ignored until the next refresh.
        /// g_bRegistered is set only on 200 OK.
        /// </summary>
        private static async void RegisterRelay(bool bInitial, int numPlayers)
        {
            if (g_bExitRequested)
                return;

            if (!bInitial)
            {
                LogMessage(ELogLevel.Debug, ConsoleColor.Cyan, "Refreshing Relay with master server");
            }

            // Stamped before the await so the relay loop, which checks this on every pass, does
            // not start another refresh while this request is still pending.
            m_lastRegister = Environment.TickCount64;



            using HttpClient httpClient = new HttpClient();
            // "refresh" tells the master server whether this is the startup registration; "region"
            // comes from the finished QoS run, so QoS must complete before the first call.
            var json = JsonSerializer.Serialize(new Dictionary<string, object>() {
                { "display_name", g_RelayConfig.display_name },
                { "location", g_RelayConfig.location },
                { "flag", g_RelayConfig.flag },
                { "max_players", g_RelayConfig.max_players },
                { "num_players", numPlayers },
                { "port", g_RelayConfig.port },
                { "refresh", !bInitial },
                { "region", qm.GetBestRegion() },
                { "relay_version", g_RelayVersion }
            });

            using var content = new StringContent(json, Encoding.UTF8, "application/json");



            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            try
            {

                var result = await httpClient.PutAsync(ServiceHelper.GetEndpoint("Relay"), content);
                {
                    var resultContent = await result.Content.ReadAsStringAsync();

                    // Only an exact 200 counts as registered; other 2xx codes take the failure
                    // branch.
                    if (result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        if(bInitial)
                        {
                            LogMessage(ELogLevel.Release, ConsoleColor.Green, "Relay is now registered with the master server");
                        }
                        g_bRegistered = true;
                        return;
                    }
                    else
                    {
                        if(bInitial)
                        {
                            // NotAcceptable (406) is reported as an out-of-date executable,
                            // matching the relay_version sent above.
                            if (result.StatusCode == System.Net.HttpStatusCode.NotAcceptable)
                            {
                                LogMessage(ELogLevel.Release, ConsoleColor.Red, "Could not register relay - your executable is out of date, please visit updates.example to update!");
                            }
                            else
                            {
                                LogMessage(ELogLevel.Release, ConsoleColor.Red, "Could not register relay - an unknown error occurred!");
                            }
                            LogMessage(ELogLevel.Release, ConsoleColor.Red, "Press any key to exit...");
                            Console.ReadKey();
                            // Main's registration wait loop sees this flag and returns.
                            g_bExitRequested = true;
                        }
                        else
                        {
                            // On refreshes only 406 stops the relay, through g_bExitRequested,
                            // which the relay loop checks; other statuses are ignored.
                            if (result.StatusCode == System.Net.HttpStatusCode.NotAcceptable)
                            {
                                LogMessage(ELogLevel.Release, ConsoleColor.Red, "Could not register relay - your executable is out of date, please visit updates.example to update!");
                                LogMessage(ELogLevel.Release, ConsoleColor.Red, "Press any key to exit...");
                                Console.ReadKey();
                                g_bExitRequested = true;
                            }
                        }
                        return;
                    }

                }
            }
            catch
            {
                // Network errors during refreshes are silent; the next refresh tries again.
                if (bInitial)
                {
                    LogMessage(ELogLevel.Release, ConsoleColor.Red, "FATAL ERROR: Could not communicate with master server. Please check port 80 and 443 are open.");
                    LogMessage(ELogLevel.Release, ConsoleColor.Red, "Press any key to exit...");
                    Console.ReadKey();
                    g_bExitRequested = true;
                }
                return;
            }
        }

        /// <summary>
        /// Sets g_bRegistered without contacting the master server; strRegion is not read.
        /// </summary>
        private static void RegisterServer(string strRegion)
        {
            g_bRegistered = true;
        }

        /// <summary>
        /// Async void so Main can start it without awaiting; completion is signalled through
        /// g_bQOSComplete, which Main polls.
        /// </summary>
        private static async void StartQoS()
        {
            await qm.StartQoS();
            g_bQOSComplete = true;
        }



        /// <summary>
        /// Set true by StartServer; the relay loop runs while it is true and no exit is requested.
        /// </summary>
        static bool _running = false;


        /// <summary>
        /// Milliseconds to sleep between passes of the relay loop.
        /// </summary>
        public const int INTERVAL = 1;

        /// <summary>
        /// Binds one user ID to the ENet peer that first sent packets with it; the raw peer pointer
        /// is compared by identity to match disconnects and senders to users.
        /// </summary>
        class RelayConnectionInstance
        {
            enet.ENetAddress m_Address = new enet.ENetAddress();
            long m_userID = 0;
            unsafe ENetPeer* m_peer = null;

            public unsafe RelayConnectionInstance(enet.ENetAddress addr, long userID, enet.ENetPeer* peer)
            {
                m_Address = addr;
                m_userID = userID;
                m_peer = peer;
            }


            // wow, shame C# doesnt have built in pointer safety
            public unsafe ENetPeer* GetPeer()
            {
                return m_peer;
            }
        }

        /// <summary>
        /// Sent as relay_version with every registration; a 406 reply from the master server is
        /// reported as an out-of-date executable.
        /// </summary>
        const int g_RelayVersion = 1;

        /// <summary>
        /// Creates an ENet host on the configured port and loops: drain events, relay channel-3
        /// packets between users by ID, flush, sleep. The user ID map is the only record of who is
        /// connected, and its count drives the title and the player count sent to the master
        /// server. The finally block destroys the host and deinitializes ENet, including after a
        /// failed host creation.
        /// </summary>
        private static unsafe void StartServer()
        {
            LogMessage(ELogLevel.Release, ConsoleColor.Green, "Relay is now active and listening for connections!");
            _running = true;

            // Paired with enet_deinitialize in the finally block below.
            enet.ENet.enet_initialize();

            enet.ENetHost* server = null;
            // Maps each relay user ID to its connection; filled by the first channel-3 packet
            // carrying a new source ID and emptied by disconnect events.
            Dictionary<long, RelayConnectionInstance> userIDToRelayConnectionInstance = new Dictionary<long, RelayConnectionInstance>();
            try
            {

                ENetAddress relayServer = new ENetAddress();
                ENet.enet_address_set_host_ip(&relayServer, "0.0.0.0");
                relayServer.port = g_RelayConfig.port;
                byte[] dest = new byte[1024];
                fixed (byte* ptr = dest)
                    ENet.enet_address_get_host(&relayServer, ptr, 1024);
                // The peer limit is max_players; in ENet a channel limit of 0 allows the protocol
                // maximum and bandwidth limits of 0 mean unlimited.
                server = ENet.enet_host_create(&relayServer, g_RelayConfig.max_players, 0, 0, 0);
                // Null means ENet could not create the host, which is fatal here.
                if (server == null)
                {
                    LogMessage(ELogLevel.Release, ConsoleColor.Red, "FATAL ERROR: Could not start the relay on UDP port {0} for {1} players.", g_RelayConfig.port, g_RelayConfig.max_players);
                    LogMessage(ELogLevel.Release, ConsoleColor.Red, "Press any key to exit...");
                    Console.ReadKey();
                    g_bExitRequested = true;
                    return;
                }
                ENetPeer* peer = null;
                ENetEvent evt = new ENetEvent();

                // Any exception thrown during a pass is swallowed by the catch below, so the loop
                // carries on with the next pass.
                while (_running && !g_bExitRequested)
                {
                    try
                    {
                        bool bEmptyResult = false;
                        // Drains queued events one per iteration; once the queue is empty, one
                        // service call waits up to 1 ms, and its event, if any, is the last one
                        // handled this pass.
                        while (!bEmptyResult)
                        {
                            // Periodic registration refresh
                            if ((Environment.TickCount64 - m_lastRegister) >= 10 * 1000)
                            {
                                // RegisterRelay restamps m_lastRegister, so this fires about every
                                // 10 s; e.g. with a last stamp at 100000 ticks, a pass at 110000
                                // triggers a refresh.
                                RegisterRelay(false, userIDToRelayConnectionInstance.Count);
                            }

                            peer = null;
                            // enet_host_check_events returns already-queued events without network
                            // I/O; only when none are queued does enet_host_service send, receive
                            // and wait up to 1 ms. A service result of 0 or less means no event,
                            // so the drain ends and the host is flushed.
                            if (ENet.enet_host_check_events(server, &evt) <= 0)
                            {
                                if (ENet.enet_host_service(server, &evt, 1) <= 0)
                                    break;

                                bEmptyResult = true;
                            }

                            // Kept so the packet-free check after the switch knows this was a
                            // receive event.
                            var eventType = evt.type;
                            switch (eventType)
                            {
                                // Connecting peers are not recorded; a user is registered by its
                                // first channel-3 packet instead.
                                case ENetEventType.ENET_EVENT_TYPE_CONNECT:
                                    break;

                                case ENetEventType.ENET_EVENT_TYPE_DISCONNECT:
                                    LogMessage(ELogLevel.Debug, ConsoleColor.Gray, "server Disconnected");

                                    // there isnt an easy way to get user name from peer
                                    bool bWasValidPeer = false;
                                    // No map from peer to user exists, so the scan compares each
                                    // entry's peer pointer with the disconnecting peer and removes
                                    // the first match.
                                    foreach (var conn in userIDToRelayConnectionInstance)
                                    {
                                        if (conn.Value.GetPeer() == evt.peer)
                                        {
                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, "server Disconnected " + conn.Value.GetPeer()->address);
                                            userIDToRelayConnectionInstance.Remove(conn.Key);

                                            bWasValidPeer = true;
                                            break;
                                        }
                                    }

                                    // A peer that disconnects before sending any channel-3 packet
                                    // has no entry.
                                    if (!bWasValidPeer)
                                    {
                                        LogMessage(ELogLevel.Debug, ConsoleColor.Gray, "server Disconnected, but no connection was found for peer!");
                                    }

                                    peer = null;

                                    // Every change in user count updates the title and sends a
                                    // refresh, which also restarts the 10 s refresh timer.
                                    UpdateTitle(userIDToRelayConnectionInstance.Count);
                                    RegisterRelay(false, userIDToRelayConnectionInstance.Count);
                                    break;

                                case ENetEventType.ENET_EVENT_TYPE_RECEIVE:
                                    // Only channel 3 carries relay traffic; packets on other
                                    // channels are logged and freed below.
                                    if (evt.channelID == 0x3)
                                    {
                                        peer = evt.peer;
                                        LogMessage(ELogLevel.Debug, ConsoleColor.Gray, "Got a packet from: " + peer->address);
                                        var ptr = evt.packet;
                                        // Relay packets end with an 8-byte source ID, an 8-byte
                                        // target ID and one final byte, so 17 bytes is the
                                        // minimum; the int.MaxValue cap keeps the int offset
                                        // arithmetic below from overflowing.
                                        if (ptr == null || ptr->data == null || (ulong)ptr->dataLength < (ulong)(1 + sizeof(long) + sizeof(long)) || (ulong)ptr->dataLength > int.MaxValue)
                                        {
                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, "Got a packet with invalid length from: " + peer->address);
                                            break;
                                        }
                                        // Offsets count back from the end: in a 20-byte packet the
                                        // source ID is bytes 3..10, the target ID bytes 11..18,
                                        // and the final byte is byte 19. BitConverter reads both
                                        // IDs in the machine's byte order.
                                        ReadOnlySpan<byte> sourceData = new ReadOnlySpan<byte>((void*)(ptr->data + ((int)(ptr->dataLength) - 1 - sizeof(long) - sizeof(long))), sizeof(long));
                                        long sourceID = BitConverter.ToInt64(sourceData);

                                        ReadOnlySpan<byte> targetData = new ReadOnlySpan<byte>((void*)(ptr->data + ((int)(ptr->dataLength) - 1 - sizeof(long))), sizeof(long));
                                        long targetID = BitConverter.ToInt64(targetData);

                                        // The final byte is only logged; the packet is forwarded
                                        // unchanged, trailer included.
                                        var realFinalByte = *(byte*)(ptr->data + ((int)(ptr->dataLength) - 1));

                                        // An unseen source ID is bound to the sending peer as
                                        // given, and then the title and master server get the new
                                        // count.
                                        if (!userIDToRelayConnectionInstance.ContainsKey(sourceID))
                                        {
                                            peer = evt.peer;
                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, "server Connected " + peer->address);
                                            RelayConnectionInstance c = new RelayConnectionInstance(peer->address, sourceID, peer);
                                            userIDToRelayConnectionInstance.Add(sourceID, c);

                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, $"Registered user {sourceID}");

                                            UpdateTitle(userIDToRelayConnectionInstance.Count);
                                            RegisterRelay(false, userIDToRelayConnectionInstance.Count);
                                        }
                                        else if (userIDToRelayConnectionInstance[sourceID].GetPeer() != peer)
                                        {
                                            // A known ID arriving from a different peer is
                                            // dropped, so one peer cannot send under an ID
                                            // registered by another.
                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, $"User {sourceID} belongs to another peer, dropping packet from " + peer->address);
                                            break;
                                        }

                                        LogMessage(ELogLevel.Debug, ConsoleColor.Gray, $"Got a relayed packet from {sourceID}, target user is {targetID} and the real channel is {realFinalByte}");

                                        // Packets for an unknown target are dropped and freed
                                        // below.
                                        if (userIDToRelayConnectionInstance.TryGetValue(targetID, out var instance))
                                        {
                                            ENetPeer* conn = instance.GetPeer();
                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, $"Rebroadcast packet on channel {evt.channelID} to: {conn->address} (user {targetID}");
                                            // Forwards the same packet object on the same channel;
                                            // enet_peer_send raises its referenceCount, so the
                                            // free below skips it and ENet releases it after
                                            // sending.
                                            ENet.enet_peer_send(conn, evt.channelID, evt.packet);
                                        }
                                        else
                                        {
                                            LogMessage(ELogLevel.Debug, ConsoleColor.Gray, $"Target user {targetID} not found");
                                        }
                                    }
                                    else
                                    {
                                        LogMessage(ELogLevel.Debug, ConsoleColor.Gray, $"Got a packet on unexpected channel {evt.channelID}");
                                    }

                                    break;
                            }

                            // A received packet that was not queued to another peer is freed here.
                            if (eventType == ENetEventType.ENET_EVENT_TYPE_RECEIVE && evt.packet != null && evt.packet->referenceCount == 0)
                                ENet.enet_packet_destroy(evt.packet);
                        }

                        // Sends the packets queued this pass at once instead of waiting for the
                        // next service call.
                        ENet.enet_host_flush(server);
                        Thread.Sleep(INTERVAL);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early return when host creation
                // fails; server is still null then, so only deinitialization happens.
                if (server != null)
                    ENet.enet_host_destroy(server);

                ENet.enet_deinitialize();
            }
        }
    }

    

}
