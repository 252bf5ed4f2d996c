/*
 * Tests engine startup, saving and loading user settings, applying settings, and the failed update
 * check. Each test drives the engine through the inherited frame, wait and click helpers, then
 * checks singletons, files and the captured log.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests : EngineTest
{
    [Fact]
    public void Start_SetsUpThenOpensLanguagePanelAfterTheUpdate()
    {
        Engine engine = StartEngine();
        Player.RunFrame(0.05f);
        Assert.Same(engine.transform, UIWaiting.Instance.transform.parent);
        Assert.False(UIWaiting.Instance.gameObject.activeSelf);
        Assert.Equal("Main", Application.loadedLevelName);
        Assert.NotNull(UIPanelLoading.Instance);
        Assert.Same(engine, Client.Instance.callback);
        Assert.Same(GameWorld.Instance, ObjectManager.s_GameObjects[1]);
        Assert.True(MessageMgr.handlers.ContainsKey("login"));
        // Frames run until the language panel exists, and by then the loading panel has been
        // destroyed.
        RunUntil(() => UISelectLanguagePanel.Instance != null);
        Assert.True(UIPanelLoading.Instance == null);
        Assert.Contains("75% loading 75%", log.ToString());
    }

    [Fact]
    public void UserSetting_SavedEncodedAndReadBack_BadFileGivesDefaults()
    {
        Engine.Setting.user_name = "alice";
        SaveLanguage(UserSetting.Langulage.english);
        string file = Path.Combine(data, "setting.txt");
        // The saved file must not contain the plain user name, so the value is stored encoded.
        Assert.DoesNotContain("alice", File.ReadAllText(file));
        Engine.Setting = null;
        Engine.LoadUserSetting();
        Assert.Equal("alice", Engine.Setting.user_name);
        Assert.Equal(UserSetting.Langulage.english, Engine.Setting.langulage);
        // Three unreadable inputs are tried: text that is not base64, an encoded "null", and an
        // encoded lone "{". Each must fall back to the default language none.
        foreach (string bad in new[] { "not base64", Util.Encode("null"), Util.Encode("{") })
        {
            File.WriteAllText(file, bad);
            Engine.LoadUserSetting();
            Assert.Equal(UserSetting.Langulage.none, Engine.Setting.langulage);
        }
        // With no file at all, loading still gives defaults, so the user name is null.
        File.Delete(file);
        Engine.LoadUserSetting();
        Assert.Null(Engine.Setting.user_name);
    }

    [Fact]
    public void ApplySetting_SetsQualityOnlyWhenForced_AndMutesOnEitherSwitch()
    {
        UserSetting s = new UserSetting();
        s.quality = UserSetting.GraphicQuality.High;
        s.ApplySetting(true);
        Assert.Equal(5, QualitySettings.GetQualityLevel());
        Assert.Equal(1, AudioListener.volume);
        s.quality = UserSetting.GraphicQuality.Low;
        s.music = false;
        // An unforced apply leaves the quality level at 5 from the High run, but music off sets
        // the volume to 0.
        s.ApplySetting(false);
        Assert.Equal(5, QualitySettings.GetQualityLevel());
        Assert.Equal(0, AudioListener.volume);
        s.ApplySetting(true);
        Assert.Equal(0, QualitySettings.GetQualityLevel());
    }

    [Fact]
    public void FailedUpdateCheck_DialogButtonQuits_AndEndsAnalytics()
    {
        Engine engine = StartEngine();
        // A free local port has nothing listening, so the update download fails and the dialog
        // opens.
        engine.masterAddress = "http://127.0.0.1:" + FreePort();
        RunUntil(() => UIDialog.Instance != null);
        Assert.Equal("下载失败，请检查您的网络", UIDialog.Instance.text);
        Assert.Equal(new[] { "确定" }, UIDialog.Instance.buttons);
        Click("UIDialog", "OnClick", "确定");
        // After the button is clicked, the next frame returns false because the player has quit.
        Assert.False(Player.RunFrame(0.05f));
        Assert.Contains("TalkingDataGA.OnEnd", log.ToString());
    }
}
