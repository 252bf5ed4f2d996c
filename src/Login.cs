using UnityEngine;

/// <summary>The login panel, and the connection and login to the chosen game server.</summary>
public class Login : MonoBehaviour
{
    public static Login Instance;
    /// <summary>Set while connecting again after the connection was lost.</summary>
    public static bool relogin = false;

    /// <summary>Shows the server list, with the last chosen server marked.</summary>
    public static void Open()
    {
        UIPanel.Open(ref Instance);
        for (int i = 0; i < DataSet.server.Count; i++)
        {
            string mark = DataSet.server[i].name == Engine.Setting.server_name ? " *" : "";
            Debug.Log("[Login] " + DataSet.server[i].name + mark);
        }
    }

    public static void Close()
    {
        UIPanel.Close(ref Instance);
    }

    /// <summary>The start button: takes a server name. The game's own accounts need no platform sign-in.</summary>
    public void OnClickStart(string server_name)
    {
        Engine.Setting.server_name = server_name;
        Engine.SaveUserSetting();
        Engine.Instance.NotifyLoginSuccess();
    }

    /// <summary>Connects to the chosen server, or the first.</summary>
    public static void ConnectToServer()
    {
        config_server chosen = DataSet.server[0];
        for (int i = 0; i < DataSet.server.Count; i++)
        {
            if (DataSet.server[i].name == Engine.Setting.server_name) chosen = DataSet.server[i];
        }
        Engine.ShowWaitingUI();
        Client.Instance.Connect(chosen.ip + ":" + chosen.port);
    }

    public static void LoginToServer()
    {
        Engine.ShowWaitingUI();
        var login = new { user_name = Engine.Setting.user_name, user_psw = Engine.Setting.user_psw, platform = SDK.platformId };
        Client.Instance.Send(new Msg(GameWorld.Instance.ID, "login", Util.ToString(login)));
    }
}

public class OutLog
{
    public static void Log(object[] items)
    {
        Debug.Log(string.Join(" ", items));
    }
}
