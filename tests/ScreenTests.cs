/*
 * Tests of the start-up screens and timed UI: the language choice and its persistence, the
 * waiting-UI timeout, level loading through the loading panel, and the guide's frame countdown.
 */
using UnityEngine;
using Xunit;

public class ScreenTests : EngineTest
{
    [Fact]
    public void LanguageChoice_SavedAndSkippedAtTheNextStart()
    {
        StartEngine();
        RunUntil(() => UISelectLanguagePanel.Instance != null);
        // Choosing English opens Login with UI 37 shown, and the notice is then asked with type 2.
        Click("UISelectLanguagePanel", "OnClickLanguage", "english");
        Assert.NotNull(Login.Instance);
        Assert.True(UIManager.Instance.UIList[37].gameObject.activeSelf);
        RunUntil(() => server.requests.Contains("notice type 2"));

        Player.Reset();
        // A fresh in-memory setting shows that the saved language is read back, so the language
        // panel is skipped and the text is English.
        Engine.Setting = new UserSetting();
        StartEngine();
        RunUntil(() => Login.Instance != null);
        Assert.True(UISelectLanguagePanel.Instance == null);
        Assert.Equal("Loading map ", DataSet.text("client_engine_4"));
    }

    [Fact]
    public void WaitingUI_ShownPastItsTimeOut_LeadsToRelogin()
    {
        StartEngine();
        RunUntil(() => UISelectLanguagePanel.Instance != null);
        Engine.ShowWaitingUI();
        // One-second frames let the waiting UI pass its timeout quickly.
        RunUntil(() => UIDialog.Instance != null, 1);
        Assert.Equal("与服务器的连接已断开", UIDialog.Instance.text);
        Assert.False(UIWaiting.Instance.gameObject.activeSelf);
    }

    [Fact]
    public void LoadLevelAsync_ShowsProgress_CallsBackOnce_IgnoresASecondCall()
    {
        Engine engine = ToLogin();
        int finished = 0, ignored = 0;
        engine.LoadLevelAsync("City", () => finished++);
        // A second load started while the first is running is ignored, and its callback never
        // runs.
        engine.LoadLevelAsync("Other", () => ignored++);
        Assert.IsType<UIPanelMapLoading>(UIPanelLoading.Instance);
        RunUntil(() => finished == 1);
        Assert.Contains("Loading map 30%", log.ToString());
        Assert.Equal("City", Application.loadedLevelName);
        Assert.True(UIPanelLoading.Instance == null);
        Assert.Contains("Unused assets released", log.ToString());
        // An extra frame checks that the callback ran just once.
        Player.RunFrame(0.05f);
        Assert.Equal(1, finished);
        Assert.Equal(0, ignored);
        engine.StartCoroutine(engine.LoadTestBattleLevel());
        RunUntil(() => Application.loadedLevelName == "TestBattle");
    }

    [Fact]
    public void Guide_OpensOnTheFrameTheCountReachesZero()
    {
        StartEngine();
        // The count of 2 opens the guide on the second frame and resets show_guide_id to 0.
        UIPanelGuide.wait_frame_count = 2;
        UIPanelGuide.show_guide_id = 7;
        Player.RunFrame(0.05f);
        Assert.True(UIPanelGuide.Instance == null);
        Player.RunFrame(0.05f);
        Assert.Equal(7, UIPanelGuide.Instance.guide_id);
        Assert.Equal(0, UIPanelGuide.show_guide_id);
    }
}
