// Stand-in for an ObdaLio lighting router: UDP discovery announcements and the '#'-framed TCP command port on 127.0.0.1.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ObdaLioRouter
{
    public sealed class RouterOptions
    {
        public const string Usage =
            "Usage: Router --workgroup NAME --serial N [--group G=Name]... [--scene G.B.S=Name]... [--v4]\n" +
            "  --workgroup NAME    workgroup announced once a second (v5 datagram to 127.0.0.1:60000)\n" +
            "  --serial N          serial number (int32) announced with it\n" +
            "  --group G=Name      a group of the router: answers C:165 (group list) and C:105 (group name)\n" +
            "  --scene G.B.S=Name  a scene name: answers C:166 as G.B.S@Name\n" +
            "  --v4                also announce the v4 datagram to 127.0.0.1:4250\n" +
            "Serves TCP 127.0.0.1:50000, prints \"received: <frame>\" for each command and acknowledges it.\n" +
            "Example: dotnet run --project stubs/Router -- --workgroup Office --serial 111111 --group 7=Kitchen --scene 7.1.1=Bright";

        public string Workgroup;
        public int Serial;
        public List<KeyValuePair<int, string>> Groups = new List<KeyValuePair<int, string>>();
        public List<string> Scenes = new List<string>();   // "g.b.s@Name", as the C:166 reply lists them
        public bool V4;

        // null when the arguments are bad
        public static RouterOptions Parse(string[] args)
        {
            var options = new RouterOptions();
            var serialGiven = false;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--v4")
                {
                    options.V4 = true;
                    continue;
                }
                if (i + 1 >= args.Length)
                    return null;
                var value = args[++i];
                var eq = value.IndexOf('=');
                int number;
                switch (args[i - 1])
                {
                    case "--workgroup":
                        options.Workgroup = value;
                        break;
                    case "--serial":
                        if (!int.TryParse(value, out options.Serial))
                            return null;
                        serialGiven = true;
                        break;
                    case "--group":
                        if (eq < 1 || !int.TryParse(value.Substring(0, eq), out number))
                            return null;
                        options.Groups.Add(new KeyValuePair<int, string>(number, value.Substring(eq + 1)));
                        break;
                    case "--scene":
                        var gbs = eq < 1 ? new string[0] : value.Substring(0, eq).Split('.');
                        if (gbs.Length != 3 || !Array.TrueForAll(gbs, n => int.TryParse(n, out number)))
                            return null;
                        options.Scenes.Add(value.Substring(0, eq) + "@" + value.Substring(eq + 1));
                        break;
                    default:
                        return null;
                }
            }
            return options.Workgroup == null || !serialGiven ? null : options;
        }
    }

    public sealed class RouterStandIn : IDisposable
    {
        public const int TcpPort = 50000;
        public const int V5Port = 60000;
        public const int V4Port = 4250;

        readonly RouterOptions options;
        readonly byte[] v5Datagram;
        readonly byte[] v4Datagram;
        readonly object sync = new object();
        readonly List<string> received = new List<string>();
        readonly List<Socket> connections = new List<Socket>();
        Socket listener;
        UdpClient announcer;
        Timer announceTimer;

        // raised on a connection's thread for every frame, before it is answered
        public event Action<string> Received;

        public RouterStandIn(RouterOptions options)
        {
            this.options = options;
            v5Datagram = Datagram(384, 32, 320, 64);
            v4Datagram = Datagram(88, 12, 44, 44);
        }

        public string[] ReceivedFrames
        {
            get
            {
                lock (sync)
                    return received.ToArray();
            }
        }

        public void Start()
        {
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, TcpPort));
            listener.Listen(16);
            new Thread(AcceptLoop) { IsBackground = true, Name = "Router accept" }.Start();

            // ephemeral source port: the app's listeners own 60000 and 4250
            announcer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            announceTimer = new Timer(Announce, null, 0, 1000);
        }

        public void Dispose()
        {
            announceTimer?.Dispose();
            announcer?.Close();
            listener?.Close();
            lock (sync)
            {
                foreach (var connection in connections)
                    connection.Close();
                connections.Clear();
            }
        }

        #region Discovery

        // zeroed datagram: flags byte (11 in v5, 39 in v4) stays 0, i.e. not busy
        byte[] Datagram(int length, int serialAt, int workgroupAt, int workgroupMax)
        {
            var data = new byte[length];
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(serialAt), options.Serial);
            var name = Encoding.UTF8.GetBytes(options.Workgroup);
            Array.Copy(name, 0, data, workgroupAt, Math.Min(name.Length, workgroupMax - 1));
            return data;
        }

        void Announce(object state)
        {
            try
            {
                announcer.Send(v5Datagram, v5Datagram.Length, new IPEndPoint(IPAddress.Loopback, V5Port));
                if (options.V4)
                    announcer.Send(v4Datagram, v4Datagram.Length, new IPEndPoint(IPAddress.Loopback, V4Port));
            }
            catch (Exception)
            {
                // closed by Dispose, or nobody listening yet
            }
        }

        #endregion

        #region Commands

        void AcceptLoop()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.Accept();
                }
                catch (Exception)
                {
                    return; // listener closed by Dispose
                }
                lock (sync)
                    connections.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "Router connection" }.Start();
            }
        }

        void Serve(Socket client)
        {
            var pending = "";
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = client.Receive(buffer)) > 0)
                {
                    pending += Encoding.ASCII.GetString(buffer, 0, count);
                    var end = pending.LastIndexOf('#');
                    if (end < 0)
                        continue;
                    var frames = pending.Substring(0, end).Split('#');
                    pending = pending.Substring(end + 1);
                    foreach (var piece in frames)
                    {
                        var frame = piece.StartsWith(">") ? piece.Substring(1) : piece;
                        if (frame.Length == 0)
                            continue;
                        lock (sync)
                            received.Add(frame);
                        Received?.Invoke(frame);
                        client.Send(Encoding.ASCII.GetBytes(Reply(frame)));
                    }
                }
            }
            catch (Exception)
            {
                // the app dropped the connection, or Dispose closed it
            }
            finally
            {
                lock (sync)
                    connections.Remove(client);
                client.Close();
            }
        }

        // "?<frame>=<payload>#", or "!<frame>=<error>#"
        string Reply(string frame)
        {
            // KEY:value pairs separated by ',' or ';' (CX:..;CY:..), in any order
            var fields = new Dictionary<string, string>();
            foreach (var item in frame.Split(',', ';'))
            {
                var colon = item.IndexOf(':');
                if (colon > 0)
                    fields[item.Substring(0, colon)] = item.Substring(colon + 1);
            }
            string command, group;
            fields.TryGetValue("C", out command);
            switch (command)
            {
                case "165": // QueryGroups
                    var numbers = new List<int>();
                    foreach (var known in options.Groups)
                        numbers.Add(known.Key);
                    return "?" + frame + "=" + string.Join(",", numbers) + "#";
                case "105": // QueryDescriptionGroup
                    int number;
                    if (fields.TryGetValue("G", out group) && int.TryParse(group, out number))
                    {
                        foreach (var known in options.Groups)
                        {
                            if (known.Key == number)
                                return "?" + frame + "=" + known.Value + "#";
                        }
                    }
                    return "!" + frame + "=1#";
                case "166": // QuerySceneNames
                    return "?" + frame + "=" + string.Join(",", options.Scenes) + "#";
                default: // control commands (11 recall, 13 direct, 15, 17 raise/lower, ...)
                    return "?" + frame + "=0#";
            }
        }

        #endregion
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = RouterOptions.Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine(RouterOptions.Usage);
                return 1;
            }
            using (var stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            using (var router = new RouterStandIn(options))
            {
                router.Received += frame => Console.WriteLine("received: " + frame);
                router.Start();
                Console.WriteLine("Router '" + options.Workgroup + "' serial " + options.Serial + ": announcing to 127.0.0.1:" + RouterStandIn.V5Port
                    + (options.V4 ? " and :" + RouterStandIn.V4Port : "") + ", serving TCP 127.0.0.1:" + RouterStandIn.TcpPort);
                stop.Wait();
            }
            return 0;
        }
    }
}
