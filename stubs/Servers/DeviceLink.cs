// Stand-in for the companion app (device link): each game gets a rider's hello, then its readings, as JSON lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TELVERIAGameKit.Entites;
using UnityEngine;

public class DeviceLink
{
    private readonly List<MessageData> riders;
    private readonly Dictionary<int, SPD> readings = new Dictionary<int, SPD>();
    private readonly List<TcpClient> clients = new List<TcpClient>();
    private TcpListener listener;
    private int next;

    public DeviceLink(List<MessageData> riders)
    {
        this.riders = riders;
    }

    public void Start(int port = 8721)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        Console.WriteLine("[link] " + riders.Count + " riders on " + port);
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients)
        {
            clients.ForEach(c => c.Close());
        }
    }

    public void SetReadings(int userId, float speed, float cadence, int heart, int power)
    {
        lock (readings)
        {
            readings[userId] = new SPD { speed = speed, cadence = cadence, heart = heart, power = power };
        }
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                // Stopped; a stop between two accepts throws InvalidOperationException, not SocketException.
                return;
            }
            lock (clients)
            {
                clients.Add(client);
            }
            MessageData rider = riders[next++ % riders.Count];
            new Thread(() => Serve(client, rider)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client, MessageData rider)
    {
        int id = rider.user.userId;
        Console.WriteLine("[link] game connected: rider " + id);
        try
        {
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine(Packet(1, JsonUtility.ToJson(rider)));
            while (true)
            {
                SPD spd;
                lock (readings)
                {
                    readings.TryGetValue(id, out spd);
                }
                writer.WriteLine(Packet(2, JsonUtility.ToJson(spd ?? new SPD())));
                Thread.Sleep(200);
            }
        }
        catch (Exception)
        {
            Console.WriteLine("[link] game gone: rider " + id);
        }
    }

    private static string Packet(int type, string data)
    {
        return JsonUtility.ToJson(new ClientPacket { type = type, data = data });
    }
}
