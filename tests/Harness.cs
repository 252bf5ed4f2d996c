using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

// The scripts keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

class Host : MonoBehaviour { }

/// <summary>Each test: a fresh player, data folder, update server and game server.</summary>
public class EngineTest : IDisposable
{
    protected readonly string data = TempDir();
    protected readonly string android = TempDir();
    protected readonly int game_port = FreePort();
    protected GameServer game;
    protected readonly UpdateServer server;
    protected readonly string address;
    protected readonly StringWriter log = new StringWriter();

    public EngineTest()
    {
        Console.SetOut(log);
        Player.Reset();
        if (Client.Instance != null) Client.Instance.Disconnect();
        Engine.Instance = null;
        Engine.connection_result = null;
        Engine.Setting = new UserSetting();
        GamePlayer.LocalPlayer = null;
        Login.relogin = false;
        SDK.use_my_account = true;
        MessageMgr.handlers.Clear();
        DataSet.localization = null;
        Application.persistentDataPath = data;
        game = new GameServer(game_port);
        int port = FreePort();
        server = new UpdateServer(port, game_port, DataFolder(), android);
        address = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        server.Stop();
        game.Stop();
    }

    /// <summary>The tables, Data/ at the root.</summary>
    protected static string DataFolder()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "Data"))) root = Path.GetDirectoryName(root);
        return Path.Combine(root, "Data");
    }

    protected static string TempDir()
    {
        return Directory.CreateTempSubdirectory().FullName;
    }

    protected static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The Engine object, as the player makes it; it starts on the next frame.</summary>
    protected Engine StartEngine()
    {
        Engine engine = new GameObject("Engine").AddComponent<Engine>();
        engine.masterAddress = address;
        return engine;
    }

    /// <summary>An Engine that never starts, for calling DataSet directly.</summary>
    protected Engine IdleEngine()
    {
        Engine engine = StartEngine();
        engine.gameObject.SetActive(false);
        Engine.Instance = engine;
        return engine;
    }

    /// <summary>Runs frames until done, with a bound.</summary>
    protected static void RunUntil(Func<bool> done, float deltaTime = 0.05f)
    {
        for (int i = 0; i < 1000 && !done(); i++)
        {
            Player.RunFrame(deltaTime);
            Thread.Sleep(2);
        }
        Assert.True(done());
    }

    /// <summary>Runs a coroutine to its end.</summary>
    protected static void Run(IEnumerator routine)
    {
        MonoBehaviour host = new GameObject("Host").AddComponent<Host>();
        bool finished = false;
        host.StartCoroutine(Then(host, routine, () => finished = true));
        RunUntil(() => finished);
    }

    static IEnumerator Then(MonoBehaviour host, IEnumerator routine, Action finish)
    {
        yield return host.StartCoroutine(routine);
        finish();
    }

    protected static void Click(string name, string method, string label)
    {
        GameObject.Find(name).SendMessage(method, label);
    }

    protected void SaveLanguage(UserSetting.Langulage language)
    {
        Engine.Setting.langulage = language;
        Engine.SaveUserSetting();
    }

    /// <summary>From the start to the login panel, in English.</summary>
    protected Engine ToLogin()
    {
        SaveLanguage(UserSetting.Langulage.english);
        Engine engine = StartEngine();
        RunUntil(() => Login.Instance != null);
        return engine;
    }

    /// <summary>From the login panel to the local player, through account creation.</summary>
    protected void LoginAs(string name)
    {
        Click("Login", "OnClickStart", "Server 2");
        RunUntil(() => UIPanelCreateAccount.Instance != null);
        Click("UIPanelCreateAccount", "OnClickCreate", name + " secret");
        RunUntil(() => GamePlayer.LocalPlayer != null);
    }
}
