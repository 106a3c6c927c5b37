// Network kit tests: framing over a real loopback socket, the agent's dispatch, and link states.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using Xunit;

/// <summary>
/// Every test in the "net" collection shares the network singletons; AssemblyInfo also turns off
/// parallel runs, so these tests never overlap.
/// </summary>
[Collection("net")]
public class NetworkKitTests
{
    /// <summary>
    /// Builds one serialized frame with fixed session 7, message 8 and user 9. Only the type,
    /// binary payload and JSON text change, so a test can match each field it reads back against
    /// these values.
    /// </summary>
    private static byte[] Frame(int type, byte[] data, string content)
    {
        NetPackage p = new NetPackage { SessionId = 7, MessageId = 8, MessageType = type, UserId = 9, ByteData = data, Content = content };
        p.populateNetPackage();
        return p.netPackageBytes();
    }

    private static byte[] Join(params byte[][] parts)
    {
        return parts.SelectMany(part => part).ToArray();
    }

    /// <summary>
    /// Polls until the condition holds and fails the test after five seconds. The optional poll
    /// action runs on each pass, so a caller can pump work while it waits.
    /// </summary>
    private static void Until(Func<bool> done, Action poll = null)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 5, "timed out");
            poll?.Invoke();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public async Task FramesSurviveSplitAndJoinedWrites()
    {
        // The 88-byte payload puts an int at 0, a float at 4 and a long at 80. The long fills the
        // last eight bytes, so any off-by-one in the payload length corrupts it.
        byte[] payload = new byte[88];
        NetPackage.writeInt32(42, payload, 0);
        NetPackage.writeFloat(1.5f, payload, 4);
        NetPackage.writeInt64(1234567890123L, payload, 80);
        NetPackage data = new NetPackage { SessionId = 7, MessageId = 8, MessageType = 603, UserId = 9, ByteData = payload };
        data.populateNetPackage();
        // The frame is 19 header bytes plus the 88-byte payload, 107 in all. The 19 comes from the
        // empty frame checked below.
        byte[] dataFrame = new byte[107];
        data.netPackageBytes(dataFrame);
        byte[] tls = Frame(1000, null, null);
        Assert.Equal(19, tls.Length);

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using TcpClient sender = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using TcpClient receiver = listener.AcceptTcpClient();
        listener.Stop();
        NetworkStream input = receiver.GetStream();

        // Only the 19-byte header and 31 payload bytes go out first. ReadFrame must keep blocking
        // for the rest, which the check after the 100 ms wait confirms.
        sender.GetStream().Write(dataFrame, 0, 50);
        Task<NetPackage> first = Task.Run(() => NetPackage.ReadFrame(input));
        Thread.Sleep(100);
        Assert.False(first.IsCompleted);
        // The rest of the first frame and two whole frames go out in one write. Each ReadFrame
        // call must take exactly one frame and leave the following bytes in the stream for the
        // next call.
        byte[] rest = Join(dataFrame[50..], Frame(605, null, "{\"MatchId\":5}"), tls);
        sender.GetStream().Write(rest, 0, rest.Length);

        NetPackage got = await first;
        Assert.Equal(0xBD, got.Header);
        Assert.Equal((88, 7, 8, 603, 9), (got.Length, got.SessionId, got.MessageId, got.MessageType, got.UserId));
        Assert.Equal(payload, got.ByteData);
        Assert.Equal(42, NetPackage.readInt32(got.ByteData, 0));
        Assert.Equal(1.5f, NetPackage.readFloat(got.ByteData, 4));
        Assert.Equal(1234567890123L, NetPackage.readInt64(got.ByteData, 80));

        NetPackage json = NetPackage.ReadFrame(input);
        Assert.Equal(605, json.MessageType);
        Assert.Equal("{\"MatchId\":5}", json.Content);
        NetPackage keepAlive = NetPackage.ReadFrame(input);
        // A frame with no payload and no text decodes to length 0 and null Content, not an empty
        // string.
        Assert.Equal((1000, 0), (keepAlive.MessageType, keepAlive.Length));
        Assert.Null(keepAlive.Content);

        sender.Close();
        // Once the peer closes and the stream reaches its end, ReadFrame returns null instead of
        // throwing.
        Assert.Null(NetPackage.ReadFrame(input));
    }

    [Fact]
    public void AgentDispatchesRepliesAndReportsALostLink()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        NetworkAgent agent = new NetworkAgent();
        List<NetPackage> syncs = new List<NetPackage>();
        List<Game3DData> datas = new List<Game3DData>();
        List<int> states = new List<int>();
        agent.GameSyncTimeHandler += packet => syncs.Add(packet);
        agent.GameDataHandler += d => datas.Add(d);
        // The state handler reads the state code from the first four bytes of the packet's
        // ByteData. The asserts below compare against these codes.
        agent.NetworkStateHandler += packet => states.Add(NetPackage.readInt32(packet.ByteData, 0));

        agent.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using TcpClient server = listener.AcceptTcpClient();
        listener.Stop();
        // The 64-byte game record puts userId at 0, speed at 4 and power at 60. These are the
        // offsets Game3DData is expected to decode.
        byte[] gameData = new byte[64];
        NetPackage.writeInt32(5, gameData, 0);
        NetPackage.writeFloat(30f, gameData, 4);
        NetPackage.writeInt32(250, gameData, 60);
        // The JSON sync reply and the game-data frame are sent in one write, so the agent must
        // split them itself.
        byte[] frames = Join(Frame(620, null, "{\"status\":1,\"data\":{\"t1\":100,\"t3\":350}}"), Frame(701, gameData, null));
        server.GetStream().Write(frames, 0, frames.Length);

        // agent.Update is pumped on each poll until one sync packet and one game-data record have
        // arrived.
        Until(() => syncs.Count == 1 && datas.Count == 1, agent.Update);
        Assert.Equal(620, syncs[0].MessageType);
        Assert.Contains("\"t3\":350", syncs[0].Content);
        Assert.Equal(5, datas[0].userId);
        Assert.Equal(30f, datas[0].speed);
        Assert.Equal(250, datas[0].power);
        Assert.Equal((int)NetworkState.CONNECTED, states[^1]);

        server.Close();
        // After the server closes its end, the agent must go on to report state code 4 through the
        // same handler.
        Until(() => states[^1] == 4, agent.Update);
    }

    [Fact]
    public void RefusedConnectRaisesError()
    {
        // Starting and stopping a listener leaves a free port number that nothing listens on, so
        // the connect is refused.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        List<NetworkState> states = new List<NetworkState>();
        EventHandler<NetworkManager.NetworkManagerEventArgs> onEvent = (sender, args) =>
        {
            if (args.DataFrom == DataFrom.SERVER && args.DataType == DataType.STATE)
            {
                // State events may come from a thread other than the test's, so the list is locked
                // on both writing and reading.
                lock (states)
                {
                    states.Add(args.NetworkState);
                }
            }
        };
        NetworkManager.getInstance().ReceivedEvent += onEvent;
        try
        {
            NetworkManager.getInstance().ServerConnect("127.0.0.1", port);
            Until(() => { lock (states) { return states.Contains(NetworkState.ERROR); } });
        }
        finally
        {
            // NetworkManager is a singleton, so the handler is removed even on failure; otherwise
            // it would keep collecting events in later tests.
            NetworkManager.getInstance().ReceivedEvent -= onEvent;
        }
    }
}
