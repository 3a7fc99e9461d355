/*
 * Tests for the ObdaLio command layer and for router discovery. ObdaLioCommandTests check command
 * text and reply parsing with no network. ObdaLioSocketTests run an ObdaLio client against
 * TcpListeners on port 50000 driven by PlayRouter, which splits incoming data on '#' and writes
 * back what a per-test function returns. Replies reach the test through IObdaLioReceiver and a
 * BlockingCollection. DiscoListenerTests send UDP datagrams built by Datagram to the discovery
 * ports. Every socket class joins the Sockets collection, whose parallelization is off, because
 * they bind the same fixed ports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObdaLio;
using SceneSet.Discovery;
using SceneSet.Shared.RouterDiscovery;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>
    /// The class has no members. It only carries this definition, which xUnit applies to every
    /// class tagged Sockets.
    /// </summary>
    [CollectionDefinition("Sockets", DisableParallelization = true)]
    public class SocketsCollection
    {
    }

    public class ObdaLioCommandTests
    {
        // Arguments as ObdaLioComms passes them for group 7; each text as an ObdaLio router takes the command
        [Theory]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup, 1, 3, 0, 0, 0, 200, "V:2,C:11,A:1,K:0,G:7,B:1,S:3,F:200")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup, 2, 1, 1, 0, 0, 200, "V:2,C:11,A:1,K:1,G:7,B:2,S:1,F:200")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, 0, 0, 0, 0, 200, 15, "V:2,C:13,A:1,G:7,L:200,F:15")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, 0, 0, 0, 0, 255, 15, "V:2,C:13,A:1,G:7,F:15")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, 0, 0, 250, 0, 254, 15, "V:2,C:13,A:1,G:7,M:250,L:254,F:15")]
        // x,y = 0.3127,0.3290 packed as ObdaLioComms.GroupXY packs them
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.DirectLevelGroup, 0, 0, 0, (20493 << 16) + 21561, 254, 15, "V:2,C:13,A:1,G:7,CX:0.31;CY:0.33,L:254,F:15")]
        // lower level; raise is the same with P:1
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.ModifyProportionGroup, 0, 0, 0, -1, 0, 15, "V:2,C:17,A:1,P:-1,G:7,F:15")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.QueryGroups, 0, 0, 0, 0, 0, 0, "V:2,C:165,A:1")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, 0, 0, 0, 0, 0, 0, "V:2,C:105,A:1,G:7")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.QuerySceneNames, 0, 0, 0, 0, 0, 0, "V:2,C:166,A:1")]
        public void CommandText(ObdaLioCommand.ObdaLioCommandIndex index, int block, int scene, int konstantLight, int proportion, int level, int fade, string expected)
        {
            // Group is 7 in every row. The rows show that a level of 255 drops the L field, and
            // that konstantLight adds K for a recall and M for a direct level. A packed x,y gives
            // CX and CY rounded to two places (0.3127 becomes 0.31), and a proportion gives P.
            ObdaLioCommand command = ObdaLioCommand.CommandFromIndex(index, 7, block, scene, 0, konstantLight, proportion, level, fade, 0, "");

            // ToAscii gives the command text alone. On the wire PlayRouter receives it framed, one
            // leading character before it and '#' after it.
            Assert.Equal(expected, command.ToAscii());
        }

        [Fact]
        public void GroupsReply_KeepsNonZeroNumbersUpTo16383()
        {
            // The reply mixes commas and spaces as separators. 0 and 16384 are dropped while -3 is
            // kept. The order is not guaranteed, hence the OrderBy.
            var parser = (GroupsReplyParser)Parse(ObdaLioCommand.ObdaLioCommandIndex.QueryGroups, "1,2, 7 -3 0 16384");

            Assert.Equal(new[] { -3, 1, 2, 7 }, parser.Groups.OrderBy(g => g));
        }

        [Fact]
        public void SceneNamesReply_NumbersScenesPerBlockOf16AndDropsMalformedItems()
        {
            // Items read group.block.scene, then the name. The scene number is (block - 1) * 16 +
            // scene, so 7.2.1 gives 17. 7.1.2:Dim is kept, while 7.1.3@Rm: A and bad are dropped.
            var parser = (SceneNamesReplyParser)Parse(ObdaLioCommand.ObdaLioCommandIndex.QuerySceneNames, "7.1.1@Bright,7.1.2:Dim,7.2.1@Evening,7.1.3@Rm: A,bad");

            Assert.Equal(new[] { "7/1/Bright", "7/2/Dim", "7/17/Evening" }, parser.SceneNames.Select(s => s.Group + "/" + s.Scene + "/" + s.Name));
        }

        // the device queries for emergency battery and total lamp time name their device, as their siblings do
        [Theory]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.QueryEmergencyBatteryTime, "V:2,C:175,A:1,@5")]
        [InlineData(ObdaLioCommand.ObdaLioCommandIndex.QueryEmergencyTotalLampTime, "V:2,C:176,A:1,@5")]
        public void EmergencyTimeQuery_NamesItsDevice(ObdaLioCommand.ObdaLioCommandIndex index, string expected)
        {
            // The device is passed as the last argument, "5", and appears at the end as @5.
            Assert.Equal(expected, ObdaLioCommand.CommandFromIndex(index, 0, 0, 0, 0, 0, 0, 0, 0, 0, "5").ToAscii());
        }

        static ObdaLioReplyParser Parse(ObdaLioCommand.ObdaLioCommandIndex index, string payload)
        {
            // Success is passed as the message error. The type of parser returned depends on the
            // index, and callers cast it.
            return ObdaLioCommand.CommandFromIndex(index, 0, 0, 0, 0, 0, 0, 0, 0, 0, "").ParseReply(payload, TargetedMessage.MessageError.Success);
        }
    }

    [Collection("Sockets")]
    public class ObdaLioSocketTests : IObdaLioReceiver
    {
        /// <summary>
        /// Replies are added on the client's threads and taken on the test thread with a timeout.
        /// </summary>
        readonly BlockingCollection<(ObdaLioCommand Command, ObdaLioReplyParser Parser)> replies = new BlockingCollection<(ObdaLioCommand, ObdaLioReplyParser)>();

        void IObdaLioReceiver.ObdaLioReply(IPAddress ipAddress, ObdaLioCommand obdaLioCommand, ObdaLioReplyParser ReplyParser)
        {
            replies.Add((obdaLioCommand, ReplyParser));
        }

        [Fact]
        public void TCPConn_SplitsRouterRepliesIntoSuccessPayloadAndErrorNumber()
        {
            var router = new TcpListener(IPAddress.Loopback, 50000);
            router.Start();
            var clients = new List<TcpClient>();
            // A name query (C:105) is answered with '?', the frame, '=' and a name. Anything else
            // gets '!', the frame and '=3', which the client must report as ObdaLio error number
            // 3.
            Task.Run(() => PlayRouter(router, clients, frame => frame.Contains(",C:105,") ? "?" + frame + "=Kitchen#" : "!" + frame + "=3#"));

            var obdaLio = new ObdaLio.ObdaLio(IPAddress.Loopback, ((IObdaLioReceiver)this).ObdaLioReply, false);
            try
            {
                obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, 7, 0, 0, 0, 0, 0, 0, 0, 0, ""), false, IPAddress.Loopback);
                obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup, 7, 1, 3, 0, 0, 0, 0, 200, 0, ""), true, IPAddress.Loopback);

                var byCommand = new Dictionary<ObdaLioCommand.ObdaLioCommandIndex, ObdaLioReplyParser>();
                // Replies may come in either order, so they are keyed by command index. The loop
                // ends after two replies, or after 15 s with none.
                while (byCommand.Count < 2 && replies.TryTake(out var reply, TimeSpan.FromSeconds(15)))
                {
                    byCommand[reply.Command.obdaLioCommandIndex] = reply.Parser;
                }

                Assert.Equal(2, byCommand.Count);
                var name = byCommand[ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup];
                var recall = byCommand[ObdaLioCommand.ObdaLioCommandIndex.RecallSceneGroup];
                Assert.Equal(TargetedMessage.MessageError.Success, name.MessageError);
                Assert.Equal("Kitchen", name.ReplyText);
                Assert.Equal(TargetedMessage.MessageError.ObdaLioError, recall.MessageError);
                Assert.Equal(3, recall.MessageErrorNumber);
            }
            finally
            {
                obdaLio.Dispose();
                StopRouter(router, clients);
            }
        }

        [Fact]
        public void TCPConn_KeepsADollarInAGroupName_AndLosesNoReplyAfterIt()
        {
            var router = new TcpListener(IPAddress.Loopback, 50000);
            router.Start();
            var clients = new List<TcpClient>();
            // group 7's name comes in one write with group 2's reply
            Task.Run(() => PlayRouter(router, clients, frame => frame.EndsWith(",G:2") ? "?" + frame.Replace("G:2", "G:7") + "=Caf$#?" + frame + "=Hall#" : null));

            var obdaLio = new ObdaLio.ObdaLio(IPAddress.Loopback, ((IObdaLioReceiver)this).ObdaLioReply, false);
            try
            {
                // Keyed by the command objects themselves, because both queries share one index.
                var names = new Dictionary<ObdaLioCommand, string>();
                var group7 = ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, 7, 0, 0, 0, 0, 0, 0, 0, 0, "");
                var group2 = ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, 2, 0, 0, 0, 0, 0, 0, 0, 0, "");
                obdaLio.SendCommand(this, group7, false, IPAddress.Loopback);
                obdaLio.SendCommand(this, group2, false, IPAddress.Loopback);
                while (names.Count < 2 && replies.TryTake(out var reply, TimeSpan.FromSeconds(15)))
                {
                    names[reply.Command] = reply.Parser.ReplyText;
                }

                Assert.Equal("Caf$", names.GetValueOrDefault(group7));
                Assert.Equal("Hall", names.GetValueOrDefault(group2));
            }
            finally
            {
                obdaLio.Dispose();
                StopRouter(router, clients);
            }
        }

        [Fact]
        public void TCPConn_ADeviceThatFailsDoesNotStopTheRepliesOfAnother()
        {
            // A second loopback address, so the failing device and the router can both listen on
            // port 50000.
            IPAddress failing = IPAddress.Parse("127.0.0.2");
            var broken = new System.Threading.ManualResetEventSlim();
            var device = new TcpListener(failing, 50000);
            device.Start();
            // takes its command, stops listening, sends half a reply and closes; set once the app has closed its side
            Task.Run(() =>
            {
                try
                {
                    // Accepts one connection, then stops listening so that no second connection is
                    // taken.
                    using (TcpClient client = device.AcceptTcpClient())
                    {
                        device.Stop();
                        NetworkStream stream = client.GetStream();
                        var buffer = new byte[4096];
                        // Reads until the app's command has arrived, which ends with '#'.
                        while (!Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)).Contains('#'))
                        {
                        }
                        // "?V:2" is four bytes with no closing '#'.
                        stream.Write(Encoding.ASCII.GetBytes("?V:2"), 0, 4);
                        // After the half reply, the device ends its sending side and then reads
                        // until the app closes the connection.
                        client.Client.Shutdown(SocketShutdown.Send);
                        while (stream.Read(buffer, 0, buffer.Length) > 0)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Set even when the code above threw, so the router's wait below can end.
                broken.Set();
            });
            var router = new TcpListener(IPAddress.Loopback, 50000);
            router.Start();
            var clients = new List<TcpClient>();
            // The router answers only once the device is done. If that takes over 20 s it answers
            // nothing and the 15 s wait below fails.
            Task.Run(() => PlayRouter(router, clients, frame => broken.Wait(20000) ? "?" + frame + "=Kitchen#" : null));

            // The client is built for the failing address, while the second command names
            // loopback, so this one client sends to both devices.
            var obdaLio = new ObdaLio.ObdaLio(failing, ((IObdaLioReceiver)this).ObdaLioReply, false);
            try
            {
                obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, 2, 0, 0, 0, 0, 0, 0, 0, 0, ""), false, failing);
                obdaLio.SendCommand(this, ObdaLioCommand.CommandFromIndex(ObdaLioCommand.ObdaLioCommandIndex.QueryDescriptionGroup, 7, 0, 0, 0, 0, 0, 0, 0, 0, ""), false, IPAddress.Loopback);

                // The first reply must be Kitchen, so the broken half reply produced no reply
                // ahead of it.
                Assert.True(replies.TryTake(out var reply, TimeSpan.FromSeconds(15)));
                Assert.Equal("Kitchen", reply.Parser.ReplyText);
            }
            finally
            {
                obdaLio.Dispose();
                device.Stop();
                StopRouter(router, clients);
            }
        }

        [Fact]
        public void TCPConn_Connect_GivesUpAfterFiveSecondsWhenTheDeviceDoesNotAnswer()
        {
            IPAddress silent = IPAddress.Parse("127.0.0.3");
            var device = new TcpListener(silent, 50000);
            // A backlog of 0 with no Accept call, so connection requests pile up unanswered.
            device.Start(0);
            var waiting = new List<TcpClient>();
            TCPConn tcpConn = null;
            try
            {
                // a full backlog: the device drops every further connection request unanswered
                do
                {
                    waiting.Add(new TcpClient());
                }
                while (waiting.Last().ConnectAsync(silent, 50000).Wait(500));

                tcpConn = new TCPConn(silent, (message, reply, error) => { }, false);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Connect returns null after about five seconds rather than throwing. The 4 to 10
                // s range allows for timer slack.
                Assert.Null(tcpConn.Connect(silent));
                Assert.InRange(watch.Elapsed.TotalSeconds, 4, 10);
            }
            finally
            {
                tcpConn?.Dispose();
                device.Stop();
                waiting.ForEach(c => c.Close());
            }
        }

        // Stops the played router and closes the connections it took
        static void StopRouter(TcpListener router, List<TcpClient> clients)
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends PlayRouter's loop
            // through its catch.
            router.Stop();
            // Locked because PlayRouter adds clients from its own task.
            lock (clients)
            {
                clients.ForEach(c => c.Close());
            }
        }

        // Answers each ">cmd#" frame with answer(cmd), or not at all when that is null
        static void PlayRouter(TcpListener router, List<TcpClient> clients, Func<string, string> answer)
        {
            try
            {
                while (true)
                {
                    TcpClient client = router.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    // Each accepted connection is read on its own task, so the accept loop can
                    // take the next one.
                    Task.Run(() =>
                    {
                        // Any error, including the close done by StopRouter, ends this
                        // connection's task without a report.
                        try
                        {
                            NetworkStream stream = client.GetStream();
                            var buffer = new byte[4096];
                            // pending holds the bytes after the last '#', so a frame split across
                            // reads is joined before it is answered.
                            string pending = "";
                            int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                pending += Encoding.ASCII.GetString(buffer, 0, count);
                                int end;
                                while ((end = pending.IndexOf('#')) >= 0)
                                {
                                    // The first character and the '#' are dropped. For example,
                                    // ">V:2,C:105,A:1,G:7#" gives "V:2,C:105,A:1,G:7".
                                    string frame = pending.Substring(1, end - 1);
                                    pending = pending.Substring(end + 1);
                                    // Several frames in one read are answered one at a time, in
                                    // order.
                                    string reply = answer(frame);
                                    if (reply != null)
                                    {
                                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                                        stream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [Collection("Sockets")]
    public class DiscoListenerTests
    {
        [Theory]
        [InlineData(DiscoVersion.Disco_v4, 4250, 88, 39, 12, 44)]
        [InlineData(DiscoVersion.Disco_v5, 60000, 384, 11, 32, 320)]
        public void Datagram_GivesSourceIPWorkgroupAndSerial_AndBusyOnesAreIgnored(DiscoVersion version, int port, int length, int flagsAt, int serialAt, int workgroupAt)
        {
            // Each datagram heard becomes "ip/workgroup/serial".
            var heard = new BlockingCollection<string>();
            // Each version listens on its own port, given in the row: 4250 for v4 and 60000 for
            // v5.
            var listener = new DiscoListener((ip, workgroup, serial) => heard.Add(ip + "/" + workgroup + "/" + serial), version);
            try
            {
                using (var router = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var target = new IPEndPoint(IPAddress.Loopback, port);
                    // Length and field offsets differ by version. The first datagram is sent
                    // repeatedly until the listener hears it.
                    byte[] packet = Datagram(length, flagsAt, false, serialAt, 111111, workgroupAt, "MyWorkgroup");
                    string first = null;
                    // the listener binds on its own task: repeat until it hears
                    for (int i = 0; i < 50 && first == null; i++)
                    {
                        router.Send(packet, packet.Length, target);
                        heard.TryTake(out first, 100);
                    }
                    Assert.Equal("127.0.0.1/MyWorkgroup/111111", first);

                    // The busy datagram (flag 0x02) must be skipped. The last one's serial
                    // 0x12345678 reads back as 305419896, which shows the serial is read
                    // big-endian.
                    byte[] busy = Datagram(length, flagsAt, true, serialAt, 222222, workgroupAt, "Busy");
                    byte[] last = Datagram(length, flagsAt, false, serialAt, 0x12345678, workgroupAt, "Last");
                    router.Send(busy, busy.Length, target);
                    router.Send(last, last.Length, target);

                    string next;
                    // Repeats of the first datagram may still be queued, so the loop reads until
                    // Last and fails on Busy or after 5 s of silence.
                    do
                    {
                        Assert.True(heard.TryTake(out next, 5000));
                        Assert.DoesNotContain("Busy", next);
                    }
                    while (next != "127.0.0.1/Last/305419896");
                }
            }
            finally
            {
                // Stopped in finally so the port is free for the next test in the collection.
                listener.Stop();
            }
        }

        // The awaited workgroup is heard while the listen timer ticks (the workgroup list, still being filled, is slow to
        // show it): the workgroup is found, the tick ends with listening ended, and no tick follows.
        [Fact]
        public void WorkgroupHeardAsTheListenTimerTicks_IsFoundAndTheTimerStops()
        {
            var disco = new RouterDisco();
            var found = new BlockingCollection<string>();
            var ticks = new BlockingCollection<double>();
            disco.WorkgroupFoundEvent += (sender, e) => found.Add(e.WorkgroupName);
            disco.WorkgroupsDiscoveryEvent += (sender, progress) => ticks.Add(progress);
            // The handler sleeps 1.5 s on each change to the workgroup list, which holds up that
            // change while the timer ticks.
            disco.GetWorkgroups().CollectionChanged += (sender, e) => Thread.Sleep(1500);
            disco.ListenForWorkgroup("Office", 10);
            using (var router = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The v5 layout on port 60000, the port RouterDisco listens on in this test.
                byte[] packet = Datagram(384, 11, false, 32, 111111, 320, "Office");
                string workgroup = null;
                for (int i = 0; i < 50 && workgroup == null; i++)
                {
                    router.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 60000));
                    found.TryTake(out workgroup, 100);
                }
                Assert.Equal("Office", workgroup);
            }
            // The first progress report after Office was found must be 0. Two seconds with no
            // further tick show the timer stopped.
            Assert.True(ticks.TryTake(out double last, 3000));
            Assert.Equal(0, last);
            Assert.False(ticks.TryTake(out _, 2000));
        }

        // Listening stopped a second time: the multicast lock is released once, and the second stop does nothing
        [Fact]
        public void RoutersStoppedTwice_SecondStopDoesNothing()
        {
            var routers = new Routers();
            routers.StartListening();
            using (var router = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] packet = Datagram(384, 11, false, 32, 111111, 320, "Office");
                // the listener binds on its own task: repeat until it hears
                for (int i = 0; i < 50 && routers.Workgroups.Count == 0; i++)
                {
                    router.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 60000));
                    Thread.Sleep(100);
                }
            }
            routers.StopListening();
            // The second stop must not throw.
            Assert.Null(Record.Exception(() => routers.StopListening()));
        }

        /// <summary>
        /// Builds a zero-filled datagram of the given length. It sets one flag byte (0x02 when
        /// busy), the serial as four big-endian bytes, and the workgroup name as UTF-8 with no
        /// length prefix and zeros after it. For example, serial 111111 = 0x0001B207 gives the
        /// bytes 00 01 B2 07.
        /// </summary>
        static byte[] Datagram(int length, int flagsAt, bool busy, int serialAt, int serial, int workgroupAt, string workgroup)
        {
            var packet = new byte[length];
            packet[flagsAt] = (byte)(busy ? 0x02 : 0x00);
            packet[serialAt] = (byte)(serial >> 24);
            packet[serialAt + 1] = (byte)(serial >> 16);
            packet[serialAt + 2] = (byte)(serial >> 8);
            packet[serialAt + 3] = (byte)serial;
            Encoding.UTF8.GetBytes(workgroup).CopyTo(packet, workgroupAt);
            return packet;
        }
    }
}
