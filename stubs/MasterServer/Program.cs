// Stand-in for the master server, which is not rebuilt here: on loopback it answers the calls the
// relay makes (QOS, NATCheck, Relay) and echoes the QoS pings on UDP port 3075.
// Usage: MasterServer [address, default http://127.0.0.1:9000/] [lowest relay_version accepted, default 1] [silent|noqos]
// With "silent" it takes the QoS pings and never answers them; with "noqos" it answers the QoS
// list request with 503 Service Unavailable.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MasterServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://127.0.0.1:9000/";
            int minRelayVersion = args.Length > 1 ? int.Parse(args[1]) : 1;
            bool bSilentQoS = args.Length > 2 && args[2] == "silent";
            bool bNoQoS = args.Length > 2 && args[2] == "noqos";

            // QoS echo: 7 bytes in, the same 7 back with the first two set to 0x00.
            foreach (var loopback in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                UdpClient qos;
                try
                {
                    qos = new UdpClient(new IPEndPoint(loopback, 3075));
                }
                catch (SocketException ex) when (ex.SocketErrorCode != SocketError.AddressAlreadyInUse)
                {
                    continue; // this machine has no IPv6 loopback
                }
                Task.Run(() =>
                {
                    while (true)
                    {
                        IPEndPoint? from = null;
                        byte[] ping = qos.Receive(ref from);
                        if (ping.Length != 7 || bSilentQoS)
                            continue;
                        ping[0] = ping[1] = 0x00;
                        qos.Send(ping, ping.Length, from);
                    }
                });
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine($"Master server stand-in listening on {address}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body = new StreamReader(request.InputStream).ReadToEnd();
                byte[] answer = Array.Empty<byte>();
                context.Response.StatusCode = 200;

                switch (request.HttpMethod + " " + request.Url!.Segments.Last())
                {
                    case "GET QOS":
                        if (bNoQoS)
                            context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                        else
                            answer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "qos.json"));
                        break;

                    case "POST NATCheck":
                        int port = JsonDocument.Parse(body).RootElement.GetProperty("preferred_port").GetInt32();
                        using (var udp = new UdpClient())
                            udp.Send(Encoding.UTF8.GetBytes("NATCHECK"), new IPEndPoint(request.RemoteEndPoint.Address, port));
                        break;

                    case "PUT Relay":
                        Console.WriteLine($"Relay registration: {body}");
                        if (JsonDocument.Parse(body).RootElement.GetProperty("relay_version").GetInt32() < minRelayVersion)
                            context.Response.StatusCode = (int)HttpStatusCode.NotAcceptable;
                        break;

                    default:
                        context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                        break;
                }

                context.Response.OutputStream.Write(answer);
                context.Response.Close();
            }
        }
    }
}
