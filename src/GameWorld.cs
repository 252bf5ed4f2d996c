using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A networked object: messages with its ID come to it.</summary>
public class NetObject
{
    public int ID;

    public void SetID(int id)
    {
        ID = id;
        ObjectManager.s_GameObjects[id] = this;
    }

    public void ProcessNetMessage(Msg msg)
    {
        MessageMgr.MessageHandler handler;
        if (MessageMgr.handlers.TryGetValue(msg.Type, out handler))
        {
            handler(this, msg);
        }
        else
        {
            Debug.Log("No handler for message " + msg.Type);
        }
    }
}

public class ObjectManager
{
    public static Dictionary<int, NetObject> s_GameObjects = new Dictionary<int, NetObject>();
}

public class MessageMgr
{
    public delegate void MessageHandler(NetObject obj, Msg msg);
    public static Dictionary<string, MessageHandler> handlers = new Dictionary<string, MessageHandler>();

    /// <summary>Registers the handler of each message type that the client handles.</summary>
    public static void InitMessage()
    {
        handlers["ping"] = GameWorld.OnPing;
        handlers["login"] = GameWorld.OnLogin;
    }
}

public class GameWorld : NetObject
{
    public static GameWorld Instance;
    public float ping_interval = 5;
    /// <summary>The last round trip in milliseconds, -1 before the first.</summary>
    public int ping = -1;
    private float ping_timer = 0;

    public GameWorld()
    {
        Instance = this;
    }

    /// <summary>Each frame: sends a ping every ping_interval seconds while connected.</summary>
    public void UpdatePing()
    {
        if (!Client.Instance.connected) return;
        ping_timer -= RealTime.deltaTime;
        if (ping_timer > 0) return;
        ping_timer = ping_interval;
        Client.Instance.Send(new Msg(ID, "ping", Environment.TickCount64.ToString()));
    }

    /// <summary>The server echoes the ping, with the time it was sent.</summary>
    public static void OnPing(NetObject obj, Msg msg)
    {
        ((GameWorld)obj).ping = (int)(Environment.TickCount64 - long.Parse(msg.body));
    }

    /// <summary>The login reply holds the player's record.</summary>
    public static void OnLogin(NetObject obj, Msg msg)
    {
        GamePlayer.LocalPlayer = Util.ToObject<GamePlayer>(msg.body);
        Debug.Log("Logged in as " + GamePlayer.LocalPlayer.name);
        Engine.HideWaitingUI();
        Login.Close();
        UIPanelCreateAccount.Close();
    }
}

/// <summary>The local player. Its timers count down by the frame time and stop at zero.</summary>
public class GamePlayer
{
    public static GamePlayer LocalPlayer;
    public string name;
    /// <summary>Seconds until the free draw.</summary>
    public float chouka_timer;
    public float free_skill_point_timer;
    public List<GamePlane> Planes = new List<GamePlane>();
    public ArenaMember ArenaMember = new ArenaMember();

    public void UpdateChoukaTimer()
    {
        chouka_timer = Math.Max(chouka_timer - RealTime.deltaTime, 0);
    }
}

public class GamePlane
{
    public int id;
    public float fly_timer;

    public void UpdateFlyTimer()
    {
        fly_timer = Math.Max(fly_timer - RealTime.deltaTime, 0);
    }
}

public class ArenaMember
{
    public float wait_time;

    public void UpdateWaitTime()
    {
        wait_time = Math.Max(wait_time - RealTime.deltaTime, 0);
    }
}
