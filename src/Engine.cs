/*
 * Boots and runs the game client from one persistent object. Start sets global options, loads user
 * settings, creates the network client and a world with ID 1, and loads the "Main" scene. It then
 * runs CheckUpdate, whose completion callback FirstCheckUpdate opens language selection or login.
 * Each frame, Update ticks guide and player timers and consumes any connection result stored by
 * NotifyConnectionResult under a shared lock. It also counts down relogin retries, reports async
 * level-load progress and pumps the network client, turning an IOException into Relogin.
 */
using UnityEngine;
using System;
using System.Collections;
using System.IO;

public class Engine : MonoBehaviour, IClientCallback
{
    /// <summary>
    /// Assigned in Start, so it is null before then; server_rootpath relies on that null to fall
    /// back to the test map's address.
    /// </summary>
    public static Engine Instance;
    public delegate void CheckFileFinish();
    public delegate void LoadLevelFinished();
    public string masterAddress;

    public string ClientVersion = "1.0.0";
    public string partition_id = "tc";
    public bool test = false;
    public GameObject[] ObjectList;
    /// <summary>
    /// Button labels reused across dialogs: CheckUpdate rewrites them per language, and
    /// OnDownloadFiles compares the clicked label with yes, so the dialog and the check must see
    /// the same value.
    /// </summary>
    private string yes = "Yes_Please";
    private string no = "No_Notnow";
    public static string server_rootpath
    {
        get
        {
            // With masterAddress "abc" this yields "abc/", and server_datapath then yields
            // "abc/Android/".
            return ((Instance != null) ? Instance.masterAddress : ((TestGameMap)GameMap.Instance).masterAddress) + "/";
        }
    }
    public static string server_datapath
    {
        get
        {
            string path = "Android/";
            Debug.Log("+++++++++++++++++++++++====================");
			Debug.Log (server_rootpath);
            return server_rootpath + path;
        }
    }

    public static string local_datapath
    {
        get
        {
            return Application.persistentDataPath + "/";
        }
    }

    /// <summary>
    /// One-shot callback paired with _loadLevelOperation; both are cleared when the load completes.
    /// </summary>
    private LoadLevelFinished OnLoadLevelFinished;
    private AsyncOperation _loadLevelOperation;
    private CheckFileFinish OnCheckFileFinish;
    public static UserSetting Setting = new UserSetting();
    private bool _OpenLoginNextFrame = false;
    /// <summary>
    /// Frames left before the retry dialog appears after a failed relogin; _relogin_count is
    /// appended to that dialog's text.
    /// </summary>
    private int _wait_frame_relogin = 0;
    private int _relogin_count = 0;

    public void NotifyLoginSuccess()
    {
        Login.ConnectToServer();
    }
    /// <summary>
    /// LoadUserSetting must run before ApplySetting, or the defaults from the static initializer
    /// would be applied instead of the saved file.
    /// </summary>
    void Start()
    {
        Input.multiTouchEnabled = false;
        Instance = this;
        fastJSON.JSON.Parameters.UseExtensions = false;
        Application.runInBackground = true;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        DontDestroyOnLoad(gameObject);
        // When the waiting UI times out it calls Relogin; parenting it to this object keeps it
        // alive across scene loads through DontDestroyOnLoad.
        UIWaiting.Open().onTimeOver = Relogin;
        UIWaiting.Instance.transform.parent = this.transform;
        LoadUserSetting();
        Setting.ApplySetting(true);
        Client client = new Client();
        client.callback = this;
        // ProcessNetMessage routes messages by ID through this registry, so it is emptied before
        // the new world is set up.
        ObjectManager.s_GameObjects.Clear();
        GameWorld gameWorld = new GameWorld();
        gameWorld.SetID(1);
        #region UI_
        Application.LoadLevel("Main");
        #endregion
        UIPanelLoading.Open();
        // FirstCheckUpdate runs only after DownloadFiles finishes; on a failed check the app quits
        // instead.
        StartCoroutine(CheckUpdate(FirstCheckUpdate));
        MessageMgr.InitMessage();
    }


    void FirstCheckUpdate()
    {
        // An empty or missing server list opens a dialog whose only button calls OnCheckNetworkOk,
        // which quits.
        if (DataSet.server != null && DataSet.server.Count > 0)
        {
            if (!PureSingleton<UISelectLanguageMgr>.instance.IsSelect())
            {
                UISelectLanguagePanel.Open();
            }
            else
            {
                ShowLogin();
            }
            TalkingDataGA.OnStart("YOUR_TALKINGDATA_APP_ID", SDK.platformName);
        }
        else
        {
            UIDialog.Open(DataSet.text("client_engine_1"), new string[] { DataSet.text("Yes_Please") }, OnCheckNetworkOk);
        }
    }


    /// <summary>
    /// 登录
    /// </summary>
    public void ShowLogin()
    {
        StartCoroutine(DataSet.UpdateNotice());
        UIManager.Instance.UIList[37].gameObject.SetActive(true);
        Login.Open();
    }


    void OnCheckNetworkOk(string msg)
    {
        Application.Quit();
    }


    /// <summary>
    /// Stores the completion callback for DownloadFiles, fetches the file list, then decides
    /// whether to prompt. With NeedUpdateFileSize 786432 bytes the size is 0.75 MB, above 0.5, so
    /// the prompt reads "Download 0.75M file?" ({0:F} gives two decimals). At 0.5 MB or less it
    /// downloads without asking, and with nothing to update it still runs DownloadFiles so data is
    /// loaded and the callback fires.
    /// </summary>
    IEnumerator CheckUpdate(CheckFileFinish onCheckFileFinish)
    {
        OnCheckFileFinish = onCheckFileFinish;
        yield return StartCoroutine(DataSet.FileListFromServer(UIPanelLoading.Instance.SetValue));

        if (DataSet.UpdateFileResult)
        {
            if (DataSet.NeedUpdateFileList.Count > 0)
            {
                if (DataSet.NeedUpdateFileSize / 1024.0f / 1024.0f > 0.5f)
                {
                    string downloadTip = "Download {0:F}M file?";
                    // Languages not listed keep the English tip and whatever yes/no labels were
                    // last set.
                    switch (Setting.langulage)
                    {
                        case UserSetting.Langulage.simplified_chinese:
                            downloadTip = "是否下载{0:F}M数据?";
                            yes = "确定";
                            no = "退出";
                            break;
                        case UserSetting.Langulage.traditional_chinese:
                            downloadTip = "是否下載{0:F}M數據?";
                            yes = "確定";
                            no = "退出";
                            break;
                        case UserSetting.Langulage.english:
                            downloadTip = "Download {0:F}M file?";
                            yes = "Yes_Please";
                            no = "No_Notnow";
                            break;
                    }
                    UIDialog.Open(string.Format(downloadTip, DataSet.NeedUpdateFileSize / 1024.0f / 1024.0f), new string[] { yes, no },
                        OnDownloadFiles);
                }
                else
                {
                    OnDownloadFiles(yes);
                }

            }
            else
            {
                StartCoroutine(DownloadFiles());
            }
        }
        else
        {
            UIDialog.Open(DataSet.text("client_engine_0"), new string[] { DataSet.text("client_engine_ok") }, OnCheckNetworkOk);
        }
    }
    /// <summary>
    /// Updates files from the server, then loads data from disk, then fires the stored callback
    /// once and clears it.
    /// </summary>
    IEnumerator DownloadFiles()
    {
        UIPanelLoading.Open();
        yield return StartCoroutine(DataSet.UpdateDataFromServer(UIPanelLoading.Instance.SetValue));
        yield return StartCoroutine(DataSet.LoadDataFromFile(UIPanelLoading.Instance.SetValue));
        UIPanelLoading.Close();
        if (OnCheckFileFinish != null)
        {
            OnCheckFileFinish();
            OnCheckFileFinish = null;
        }
    }

    /// <summary>
    /// Any label other than yes, including no, quits the application.
    /// </summary>
    void OnDownloadFiles(string btnName)
    {
        if (btnName == yes)
        {
            StartCoroutine(DownloadFiles());
        }
        else
        {
            Application.Quit();
        }
    }



    /// <summary>
    /// Order matters: a pending connection result or an active relogin countdown returns early,
    /// skipping level-load progress and the network pump for that frame.
    /// </summary>
    void Update()
    {
        if (UIPanelGuide.wait_frame_count > 0)
        {
            UIPanelGuide.wait_frame_count--;
            // With wait_frame_count 3 the guide opens on the third frame; a guide id of 0 means
            // nothing is queued.
            if (UIPanelGuide.wait_frame_count == 0)
            {
                if (UIPanelGuide.show_guide_id != 0)
                {
                    UIPanelGuide.Open().ShowGuide(UIPanelGuide.show_guide_id);
                    UIPanelGuide.show_guide_id = 0;
                }
            }
        }
        if (_OpenLoginNextFrame)
        {
            _OpenLoginNextFrame = false;
            Login.Open();
        }
        if (GamePlayer.LocalPlayer != null)
        {
            GamePlayer.LocalPlayer.UpdateChoukaTimer();
            for (int i = 0; i < GamePlayer.LocalPlayer.Planes.Count; i++)
            {
                GamePlayer.LocalPlayer.Planes[i].UpdateFlyTimer();
            }
            GamePlayer.LocalPlayer.ArenaMember.UpdateWaitTime();
            GamePlayer.LocalPlayer.free_skill_point_timer -= RealTime.deltaTime;
            // Keeps the timer from going below zero.
            GamePlayer.LocalPlayer.free_skill_point_timer = Math.Max(GamePlayer.LocalPlayer.free_skill_point_timer, 0);
        }
        // Same lock as NotifyConnectionResult, so the result is read and cleared as one step.
        lock (this)
        {
            if (connection_result != null)
            {
                OnConnectionResult();
                connection_result = null;
                return;
            }
        }
        // Ten frames after a failed relogin this opens a dialog whose button calls OnRelogin
        // again, forming the retry loop.
        if (_wait_frame_relogin > 0)
        {
            _wait_frame_relogin--;
            if (_wait_frame_relogin == 0)
            {
                UIDialog.Open(DataSet.text("client_engine_3") + _relogin_count, new string[] { DataSet.text("Yes_Please") }, OnRelogin);
            }
            return;
        }
        if (_loadLevelOperation != null)
        {
            if (!_loadLevelOperation.isDone)
            {
                UIPanelLoading.Instance.SetValue(_loadLevelOperation.progress,
                    DataSet.text("client_engine_4") + (int)(_loadLevelOperation.progress * 100) + "%");
            }
            else
            {
                // Clears the operation before the callback runs and then resets the callback, so
                // each completion fires it once.
                UIPanelMapLoading.Close();
                _loadLevelOperation = null;
                if (OnLoadLevelFinished != null)
                {
                    OnLoadLevelFinished();
                    OnLoadLevelFinished = null;
                }
                #region 清理Resource残留的非空资源
                Resources.UnloadUnusedAssets();
                #endregion
                
            }
        }
        // Only IOException triggers Relogin; other exceptions from ping or the client update are
        // not caught here.
        try
        {
            if (GameWorld.Instance != null)
                GameWorld.Instance.UpdatePing();
            Client.Instance.Update();
        }
        catch (IOException ioe)
        {
            Debug.Log(ioe.Message);
            Relogin();
        }
    }

    void OnDestroy()
    {
        TalkingDataGA.OnEnd();
    }

    /// <summary>
    /// 断线
    /// </summary>
    public void Relogin()
    {
        Client.Instance.Disconnect();
        HideWaitingUI();
        UIDialog.Open(DataSet.text("client_engine_6"), new string[] { DataSet.text("client_engine_ok") }, OnRelogin);
    }

    /// <summary>
    /// 断线重连
    /// </summary>
    /// <param name="btnName"></param>
    void OnRelogin(string btnName)
    {
        GameWorld gw = new GameWorld();
        gw.SetID(1);
        Login.relogin = true;
        Login.ConnectToServer();
    }

    /// <summary>
    /// On success it logs in, except in own-account mode without an Apple login on a first
    /// connection, where the account creation panel opens instead. A failure does nothing beyond
    /// hiding the waiting UI unless this was a relogin, which starts the 10-frame retry countdown.
    /// </summary>
    void OnConnectionResult()
    {
        HideWaitingUI();
        if (connection_result.result)
        {
            Debug.Log("connection success");
            if (!SDK.use_my_account)
            {
                Login.LoginToServer();
            }
            else if (AppleSDKBase.IsAppleSDKLogin)
            {
                Login.LoginToServer();
            }
            else
            {
                if (!Login.relogin)
                {
                    Login.Close();
                    UIPanelCreateAccount.Open();
                }
                else {
		    OutLog.Log(new object[]{"开始登陆服务器"});
                    Login.LoginToServer();
                }
            }
        }
        else
        {
            if (Login.relogin)
            {
                _wait_frame_relogin = 10;
                _relogin_count++;
            }
        }
    }
    /// <summary>
    /// Dispatches to the object registered under msg.ID; messages for unknown IDs are logged and
    /// dropped.
    /// </summary>
    public void ProcessNetMessage(Msg msg)
    {
        Debug.Log("msgType  " + msg.Type);
        if (ObjectManager.s_GameObjects.ContainsKey(msg.ID))
        {
                ObjectManager.s_GameObjects[msg.ID].ProcessNetMessage(msg);
        }
        else
        {
            Debug.Log("Not Object For ID:" + msg.ID + "  type:"+msg.Type);
        }
    }

    /// <summary>
    /// 预加载战斗场景
    /// </summary>
    public IEnumerator LoadTestBattleLevel()
    {
        AsyncOperation ao = Application.LoadLevelAsync("TestBattle");
        yield return ao;
    }

    /// <summary>
    /// Only one load runs at a time; while one is pending, later calls are ignored along with their
    /// callbacks.
    /// </summary>
    public void LoadLevelAsync(string name, LoadLevelFinished eventFinishLevel)
    {
        Debug.Log("Load Level Async " + name);
        if (_loadLevelOperation != null)
        {
            return;
        }
        OnLoadLevelFinished = eventFinishLevel;
        UIPanelMapLoading.Open();
        _loadLevelOperation = Application.LoadLevelAsync(name);
    }

    void OnLevelWasLoaded(int level)
    {
        UIDrawCall.ReleaseInactive();
    }

    /// <summary>
    /// Any read or decode failure, or a null result, falls back to default settings; the file holds
    /// Util.Encode output, so it must be decoded before parsing.
    /// </summary>
    public static void LoadUserSetting()
    {
        try
        {
            string setting_text = File.ReadAllText(Engine.local_datapath + "setting.txt");
            Setting = Util.ToObject<UserSetting>(Util.Decode(setting_text));
            if (Setting == null)
            {
                Setting = new UserSetting();
            }
        }
        catch (Exception)
        {
            Setting = new UserSetting();
        }
    }

    /// <summary>
    /// Unlike LoadUserSetting, write errors are not caught here.
    /// </summary>
    public static void SaveUserSetting()
    {
        File.WriteAllText(local_datapath + "setting.txt", Util.Encode(Util.ToString(Setting)));
    }

    public static void ShowWaitingUI()
    {
        UIWaiting.Show();
    }

    public static void HideWaitingUI()
    {
        UIWaiting.Hide();
    }

    public class ConnectionResult
    {
        public bool result;
        public string why;
    }
    /// <summary>
    /// Written by NotifyConnectionResult and consumed by Update, both under lock on the Engine
    /// instance.
    /// </summary>
    public static ConnectionResult connection_result = null;

    /// <summary>
    /// 表示服务器端连接成功
    /// </summary>
    /// <param name="result"></param>
    /// <param name="why"></param>
    public void NotifyConnectionResult(bool result, string why)
    {
        lock (this)
        {
            connection_result = new ConnectionResult();
            connection_result.result = result;
            connection_result.why = why;
            Debug.Log("连接成功");
        }
    }
}
