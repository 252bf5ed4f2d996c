// Stand-in of the game's update server and game server (not rebuilt), on loopback.
// Usage: Server <http port> <game port> [Data folder] [Android folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

public static class Program
{
    public static void Main(string[] args)
    {
        int httpPort = args.Length > 0 ? int.Parse(args[0]) : 8080;
        int gamePort = args.Length > 1 ? int.Parse(args[1]) : 9000;
        new UpdateServer(httpPort, gamePort, args.Length > 2 ? args[2] : "Data", args.Length > 3 ? args[3] : "Android");
        new GameServer(gamePort);
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>
/// Answers GetServerList, GetNotice, Android/crc.txt and each file under Android/: Data.unity3d,
/// packed at start from the Data folder as a zip of its files, and every file in the Android folder.
/// </summary>
public class UpdateServer
{
    public readonly List<string> requests = new List<string>();
    public string notice = "Welcome to the game.";
    /// <summary>The config_server_list answered to GetServerList: this server's game server, one entry marked test.</summary>
    public string server_list;
    private readonly HttpListener listener = new HttpListener();
    private readonly int gamePort;
    private readonly string androidDir;
    private readonly byte[] bundle;

    public UpdateServer(int port, int gamePort, string dataDir, string androidDir)
    {
        this.gamePort = gamePort;
        this.androidDir = androidDir;
        server_list = ServerList();
        MemoryStream ms = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (string file in Directory.GetFiles(dataDir))
            {
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }
        bundle = ms.ToArray();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        Console.WriteLine("Update server on http://127.0.0.1:" + port + "/");
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            try
            {
                Answer(listener.GetContext());
            }
            catch (Exception)
            {
                // Stopped, or the client went away.
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath.TrimStart('/');
        Log("GET " + context.Request.Url.PathAndQuery);
        byte[] body = null;
        if (path == "GetServerList")
        {
            body = Encoding.UTF8.GetBytes(server_list);
        }
        else if (path == "GetNotice")
        {
            Log("notice type " + context.Request.QueryString["type"]);
            body = Encoding.UTF8.GetBytes(notice);
        }
        else if (path == "Android/crc.txt")
        {
            body = Encoding.UTF8.GetBytes(CrcList());
        }
        else if (path.StartsWith("Android/"))
        {
            string file;
            if (Files().TryGetValue(path.Substring("Android/".Length), out file)) body = Read(file);
        }
        context.Response.StatusCode = body == null ? 404 : 200;
        if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    private void Log(string line)
    {
        lock (requests) requests.Add(line);
        Console.WriteLine("[update server] " + line);
    }

    private string ServerList()
    {
        JsonArray recommend = new JsonArray(GameServerEntry("Server 1", 0));
        JsonArray common = new JsonArray(GameServerEntry("Server 2", 0), GameServerEntry("Test Server", 1));
        return new JsonObject { ["recommend"] = recommend, ["common"] = common }.ToJsonString();
    }

    private JsonObject GameServerEntry(string name, int test)
    {
        return new JsonObject { ["name"] = name, ["ip"] = "127.0.0.1", ["port"] = gamePort, ["test"] = test };
    }

    /// <summary>The paths of the files served under Android/, by name; Data.unity3d is in memory and has none.</summary>
    private Dictionary<string, string> Files()
    {
        Dictionary<string, string> files = new Dictionary<string, string>();
        files["Data.unity3d"] = null;
        if (!Directory.Exists(androidDir)) return files;
        foreach (string file in Directory.GetFiles(androidDir, "*", SearchOption.AllDirectories))
        {
            files[Path.GetRelativePath(androidDir, file).Replace('\\', '/')] = file;
        }
        return files;
    }

    private byte[] Read(string path)
    {
        return path == null ? bundle : File.ReadAllBytes(path);
    }

    private string CrcList()
    {
        JsonArray filehash = new JsonArray();
        foreach (KeyValuePair<string, string> file in Files())
        {
            byte[] bytes = Read(file.Value);
            filehash.Add(new JsonObject { ["name"] = file.Key, ["crc"] = Crc32.HashToUInt32(bytes), ["size"] = bytes.Length });
        }
        return new JsonObject { ["filehash"] = filehash }.ToJsonString();
    }
}

/// <summary>
/// Each message is its length (a 32-bit int) and then the JSON of {ID, Type, body}. A ping comes
/// back as it was; a login is answered with the player's record, whose timers run from the first login.
/// </summary>
public class GameServer
{
    private readonly TcpListener listener;
    private readonly List<TcpClient> clients = new List<TcpClient>();
    private readonly Dictionary<string, DateTime> first_login = new Dictionary<string, DateTime>();

    public GameServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        Console.WriteLine("Game server on 127.0.0.1:" + port);
    }

    /// <summary>Stops listening and drops every connection.</summary>
    public void Stop()
    {
        listener.Stop();
        lock (clients)
        {
            foreach (TcpClient c in clients) c.Close();
        }
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient c;
            try
            {
                c = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            lock (clients) clients.Add(c);
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient c)
    {
        try
        {
            BinaryReader reader = new BinaryReader(c.GetStream());
            BinaryWriter writer = new BinaryWriter(c.GetStream());
            while (true)
            {
                string json = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                Console.WriteLine("[game server] " + json);
                JsonNode msg = JsonNode.Parse(json);
                if ((string)msg["Type"] == "login")
                {
                    msg["body"] = Player((string)JsonNode.Parse((string)msg["body"])["user_name"] ?? "");
                }
                byte[] reply = Encoding.UTF8.GetBytes(msg.ToJsonString());
                writer.Write(reply.Length);
                writer.Write(reply);
                writer.Flush();
            }
        }
        catch (Exception)
        {
            c.Close();
        }
    }

    private string Player(string name)
    {
        lock (first_login)
        {
            if (!first_login.ContainsKey(name)) first_login[name] = DateTime.UtcNow;
        }
        float t = (float)(DateTime.UtcNow - first_login[name]).TotalSeconds;
        JsonObject player = new JsonObject
        {
            ["name"] = name,
            ["chouka_timer"] = Math.Max(600 - t, 0),
            ["free_skill_point_timer"] = Math.Max(300 - t, 0),
            ["Planes"] = new JsonArray(Plane(1, 120 - t), Plane(2, 45 - t)),
            ["ArenaMember"] = new JsonObject { ["wait_time"] = Math.Max(60 - t, 0) },
        };
        return player.ToJsonString();
    }

    private static JsonObject Plane(int id, float fly_timer)
    {
        return new JsonObject { ["id"] = id, ["fly_timer"] = Math.Max(fly_timer, 0) };
    }
}
