using System;
using System.Collections.Generic;
using UnityEngine;

// Unity draws nothing here: each panel logs what it would draw, and its art is a blank placeholder.
// A panel is a GameObject named after its class, made when it opens; its buttons are public methods
// that take the clicked label.
public static class UIPanel
{
    public static T Open<T>(ref T instance) where T : MonoBehaviour
    {
        if (instance == null)
        {
            instance = new GameObject(typeof(T).Name).AddComponent<T>();
            Debug.Log("[" + typeof(T).Name + "] open");
        }
        return instance;
    }

    public static void Close<T>(ref T instance) where T : MonoBehaviour
    {
        if (instance == null) return;
        Debug.Log("[" + typeof(T).Name + "] closed");
        GameObject.Destroy(instance.gameObject);
        instance = null;
    }
}

public class UIDialog : MonoBehaviour
{
    public delegate void OnButtonClick(string btnName);
    public static UIDialog Instance;
    public string text;
    public string[] buttons;
    private OnButtonClick callback;

    public static UIDialog Open(string text, string[] buttons, OnButtonClick callback)
    {
        Instance = new GameObject("UIDialog").AddComponent<UIDialog>();
        Instance.text = text;
        Instance.buttons = buttons;
        Instance.callback = callback;
        Debug.Log("[UIDialog] " + text + " [" + string.Join("] [", buttons) + "]");
        return Instance;
    }

    /// <summary>A button: hands the pressed label to the callback and closes the dialog.</summary>
    public void OnClick(string btnName)
    {
        if (Instance == this) Instance = null;
        Destroy(gameObject);
        callback(btnName);
    }
}

public class UIPanelLoading : MonoBehaviour
{
    public static UIPanelLoading Instance;
    public float value;
    public string text;

    /// <summary>Opens the loading panel, or keeps the open one.</summary>
    public static UIPanelLoading Open()
    {
        return UIPanel.Open(ref Instance);
    }

    public static void Close()
    {
        UIPanel.Close(ref Instance);
    }

    /// <summary>Of the DataSet.UpdateProgress shape: value runs from 0 to 1.</summary>
    public void SetValue(float value, string text)
    {
        this.value = value;
        this.text = text;
        Debug.Log("[" + gameObject.name + "] " + (int)(value * 100) + "% " + text);
    }
}

/// <summary>The loading panel of a level load; while open it is UIPanelLoading.Instance too.</summary>
public class UIPanelMapLoading : UIPanelLoading
{
    private static UIPanelMapLoading map;

    public static new UIPanelLoading Open()
    {
        Instance = UIPanel.Open(ref map);
        return Instance;
    }

    public static new void Close()
    {
        if (Instance == map) Instance = null;
        UIPanel.Close(ref map);
    }
}

public class UIWaiting : MonoBehaviour
{
    public static UIWaiting Instance;
    public Action onTimeOver;
    public float time_out = 10;
    private float shown_time = 0;

    /// <summary>Makes the waiting UI, hidden.</summary>
    public static UIWaiting Open()
    {
        UIPanel.Open(ref Instance).gameObject.SetActive(false);
        return Instance;
    }

    public static void Show()
    {
        Instance.shown_time = 0;
        Instance.gameObject.SetActive(true);
        Debug.Log("[UIWaiting] shown");
    }

    public static void Hide()
    {
        Instance.gameObject.SetActive(false);
        Debug.Log("[UIWaiting] hidden");
    }

    // Runs only while shown.
    void Update()
    {
        shown_time += RealTime.deltaTime;
        if (shown_time > time_out)
        {
            Hide();
            if (onTimeOver != null) onTimeOver();
        }
    }
}

/// <summary>One T, made when first asked.</summary>
public class PureSingleton<T> where T : new()
{
    private static T _instance;

    public static T instance
    {
        get
        {
            if (_instance == null) _instance = new T();
            return _instance;
        }
    }
}

public class UISelectLanguageMgr
{
    public bool IsSelect()
    {
        return Engine.Setting.langulage != UserSetting.Langulage.none;
    }
}

public class UISelectLanguagePanel : MonoBehaviour
{
    public static UISelectLanguagePanel Instance;

    public static UISelectLanguagePanel Open()
    {
        UIPanel.Open(ref Instance);
        Debug.Log("[UISelectLanguagePanel] [simplified_chinese] [traditional_chinese] [english]");
        return Instance;
    }

    /// <summary>A button: the label is the language's name.</summary>
    public void OnClickLanguage(string language)
    {
        Engine.Setting.langulage = (UserSetting.Langulage)Enum.Parse(typeof(UserSetting.Langulage), language);
        Engine.SaveUserSetting();
        UIPanel.Close(ref Instance);
        Engine.Instance.ShowLogin();
    }
}

/// <summary>The UI roots of the Main scene. Scenes are not written, so they are blank placeholders.</summary>
public class UIManager : MonoBehaviour
{
    private static UIManager instance;
    public List<Transform> UIList = new List<Transform>();

    public static UIManager Instance
    {
        get
        {
            if (instance == null) instance = new GameObject("UIManager").AddComponent<UIManager>();
            return instance;
        }
    }

    void Awake()
    {
        for (int i = 0; i < 38; i++)
        {
            GameObject root = new GameObject("UIRoot" + i);
            root.SetActive(false);
            UIList.Add(root.transform);
        }
    }
}

public class UIPanelGuide : MonoBehaviour
{
    /// <summary>Frames until show_guide_id opens; Engine counts it down.</summary>
    public static int wait_frame_count = 0;
    public static int show_guide_id = 0;
    public static UIPanelGuide Instance;
    public int guide_id;

    public static UIPanelGuide Open()
    {
        return UIPanel.Open(ref Instance);
    }

    public void ShowGuide(int id)
    {
        guide_id = id;
        Debug.Log("[UIPanelGuide] guide " + id);
    }
}

public class UIPanelCreateAccount : MonoBehaviour
{
    public static UIPanelCreateAccount Instance;

    public static UIPanelCreateAccount Open()
    {
        UIPanel.Open(ref Instance);
        Debug.Log("[UIPanelCreateAccount] name password [OnClickCreate]");
        return Instance;
    }

    public static void Close()
    {
        UIPanel.Close(ref Instance);
    }

    /// <summary>A button: takes "name password".</summary>
    public void OnClickCreate(string account)
    {
        string[] parts = account.Split(' ');
        Engine.Setting.user_name = parts[0];
        Engine.Setting.user_psw = parts.Length > 1 ? parts[1] : "";
        Engine.SaveUserSetting();
        Login.LoginToServer();
    }
}
