using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>What the Client calls back.</summary>
public interface IClientCallback
{
    void NotifyConnectionResult(bool result, string why);
    void ProcessNetMessage(Msg msg);
}

public class Msg
{
    /// <summary>The networked object that the message is for.</summary>
    public int ID;
    public string Type;
    /// <summary>The message's own fields, as JSON.</summary>
    public string body;

    public Msg()
    {
    }

    public Msg(int id, string type, string body)
    {
        this.ID = id;
        this.Type = type;
        this.body = body;
    }
}

/// <summary>
/// The connection to the game server. On the wire, each message is its length (a 32-bit int) and
/// then the Msg as JSON.
/// </summary>
public class Client
{
    public static Client Instance;
    public IClientCallback callback;
    private TcpClient tcp;
    private NetworkStream stream;
    private bool lost = false;
    private Queue<Msg> received = new Queue<Msg>();

    public Client()
    {
        Instance = this;
    }

    public bool connected
    {
        get { return tcp != null; }
    }

    /// <summary>address is "host:port". Connects on a thread of its own, which then reads.</summary>
    public void Connect(string address)
    {
        Thread thread = new Thread(() => Run(address));
        thread.IsBackground = true;
        thread.Start();
    }

    private void Run(string address)
    {
        TcpClient c = new TcpClient();
        try
        {
            int colon = address.LastIndexOf(':');
            c.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
        }
        catch (Exception e)
        {
            callback.NotifyConnectionResult(false, e.Message);
            return;
        }
        lock (received)
        {
            tcp = c;
            stream = c.GetStream();
            lost = false;
        }
        callback.NotifyConnectionResult(true, "");
        try
        {
            BinaryReader reader = new BinaryReader(stream);
            while (true)
            {
                int length = reader.ReadInt32();
                Msg msg = Util.ToObject<Msg>(Encoding.UTF8.GetString(reader.ReadBytes(length)));
                lock (received) received.Enqueue(msg);
            }
        }
        catch (Exception)
        {
            // A connection closed by Disconnect is not lost.
            lock (received)
            {
                if (tcp == c) lost = true;
            }
        }
    }

    public void Send(Msg msg)
    {
        if (stream == null || lost) throw new IOException("not connected");
        byte[] body = Util.ToBytes(msg);
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(body.Length);
            writer.Write(body);
        }
    }

    /// <summary>Hands each whole message received to the callback; throws once the connection is lost.</summary>
    public void Update()
    {
        Msg[] msgs;
        bool is_lost;
        lock (received)
        {
            msgs = received.ToArray();
            received.Clear();
            is_lost = lost;
        }
        for (int i = 0; i < msgs.Length; i++)
        {
            callback.ProcessNetMessage(msgs[i]);
        }
        if (is_lost) throw new IOException("connection lost");
    }

    public void Disconnect()
    {
        lock (received)
        {
            if (tcp != null) tcp.Close();
            tcp = null;
            stream = null;
            lost = false;
            received.Clear();
        }
    }
}
