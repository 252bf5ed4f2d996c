/*
 * Tests that drive the Engine against the harness's game server: logging in through the screens,
 * relogin after a lost connection, dispatch of raw messages to objects by id, and the local
 * player's per-frame timers. Most tests reach the login panel with ToLogin, then click or call
 * Engine methods and run frames until a condition holds.
 */
using System;
using UnityEngine;
using Xunit;

public class NetworkTests : EngineTest
{
    [Fact]
    public void Login_ConnectsToTheChosenServer_CreatesAccount_MakesLocalPlayer()
    {
        ToLogin();
        LoginAs("alice");
        // The chosen server's name is saved in the settings. The new player has two planes, the
        // login panels are closed and the waiting UI is hidden.
        Assert.Equal("Server 2", Engine.Setting.server_name);
        Assert.Equal("alice", GamePlayer.LocalPlayer.name);
        Assert.Equal(2, GamePlayer.LocalPlayer.Planes.Count);
        Assert.True(Login.Instance == null && UIPanelCreateAccount.Instance == null);
        Assert.False(UIWaiting.Instance.gameObject.activeSelf);
        RunUntil(() => GameWorld.Instance.ping >= 0);
    }

    [Fact]
    public void PlatformLogin_GoesStraightToTheServerLogin()
    {
        // Without its own account screens, login success from the platform goes straight to the
        // game server, with no account-creation panel.
        SDK.use_my_account = false;
        ToLogin();
        Engine.Instance.NotifyLoginSuccess();
        RunUntil(() => GamePlayer.LocalPlayer != null);
        Assert.True(UIPanelCreateAccount.Instance == null);
    }

    [Fact]
    public void ConnectionLost_ReloginRetriesUntilTheServerIsBack()
    {
        ToLogin();
        LoginAs("alice");
        GamePlayer first = GamePlayer.LocalPlayer;
        GameWorld world = GameWorld.Instance;
        // Stopping the game server brings up the lost-connection dialog. Clicking ok replaces
        // GameWorld, and the new world is registered as object id 1.
        game.Stop();
        RunUntil(() => UIDialog.Instance != null);
        Assert.Equal("The connection to the server was lost", UIDialog.Instance.text);
        Click("UIDialog", "OnClick", "ok");
        Assert.NotSame(world, GameWorld.Instance);
        Assert.Same(GameWorld.Instance, ObjectManager.s_GameObjects[1]);
        RunUntil(() => UIDialog.Instance != null);
        Assert.Equal("Reconnect failed, attempts: 1", UIDialog.Instance.text);
        // The first retry fails while the server is down. A new server on the same port lets "Yes,
        // please" log in again as a new player with the same name.
        game = new GameServer(game_port);
        Click("UIDialog", "OnClick", "Yes, please");
        RunUntil(() => GamePlayer.LocalPlayer != first);
        Assert.Equal("alice", GamePlayer.LocalPlayer.name);
    }

    [Fact]
    public void FailedFirstConnect_OnlyHidesTheWaitingUI()
    {
        ToLogin();
        game.Stop();
        Click("Login", "OnClickStart", "Server 1");
        Assert.True(UIWaiting.Instance.gameObject.activeSelf);
        RunUntil(() => !UIWaiting.Instance.gameObject.activeSelf);
        // Twelve more frames of 0.05 s give 0.6 s for a dialog to appear, and none does.
        for (int i = 0; i < 12; i++) Player.RunFrame(0.05f);
        Assert.True(UIDialog.Instance == null);
        Assert.NotNull(Login.Instance);
    }

    [Fact]
    public void Messages_GoToTheObjectOfTheirId_ConnectionResultTakesAWholeFrame()
    {
        Engine engine = StartEngine();
        // One frame so the Engine starts and GameWorld exists as object id 1.
        Player.RunFrame(0.05f);
        // A ping stamped 20 ms ago must give at least 20. The 5000 bound leaves room for slow
        // runs.
        engine.ProcessNetMessage(new Msg(1, "ping", (Environment.TickCount64 - 20).ToString()));
        Assert.InRange(GameWorld.Instance.ping, 20, 5000);
        engine.ProcessNetMessage(new Msg(5, "ping", "0"));
        Assert.Contains("Not Object For ID:5", log.ToString());
        engine.ProcessNetMessage(new Msg(1, "nope", ""));
        Assert.Contains("No handler for message nope", log.ToString());
        engine.LoadLevelAsync("City", null);
        // A connection result set during a frame takes effect only on the frame after the next, so
        // the loading text stays null for one frame.
        engine.NotifyConnectionResult(false, "refused");
        Player.RunFrame(0.05f);
        Assert.Null(UIPanelLoading.Instance.text);
        Player.RunFrame(0.05f);
        Assert.NotNull(UIPanelLoading.Instance.text);
    }

    [Fact]
    public void PlayerTimers_CountDownEachFrame_AndStopAtZero()
    {
        StartEngine();
        Player.RunFrame(0.05f);
        GamePlayer p = new GamePlayer { chouka_timer = 3, free_skill_point_timer = 0.5f };
        p.Planes.Add(new GamePlane { fly_timer = 2 });
        p.ArenaMember.wait_time = 1.5f;
        GamePlayer.LocalPlayer = p;
        Player.RunFrame(1);
        // Every timer falls by the 1-second delta and stops at 0: 0.5 falls to 0, and 1.5 falls to
        // 0.5, then 0.
        Assert.Equal(new[] { 2, 1, 0.5f, 0 }, new[] { p.chouka_timer, p.Planes[0].fly_timer, p.ArenaMember.wait_time, p.free_skill_point_timer });
        Player.RunFrame(1);
        Assert.Equal(new[] { 1, 0, 0f, 0 }, new[] { p.chouka_timer, p.Planes[0].fly_timer, p.ArenaMember.wait_time, p.free_skill_point_timer });
    }
}
