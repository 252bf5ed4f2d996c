// Plain stand-ins of outside services: analytics, platform sign-in and Apple sign-in.
using UnityEngine;

public static class TalkingDataGA
{
    public static void OnStart(string appId, string channelId) { Debug.Log("TalkingDataGA.OnStart " + appId + " " + channelId); }
    public static void OnEnd() { Debug.Log("TalkingDataGA.OnEnd"); }
}

/// <summary>A build with the game's own accounts and no platform SDK.</summary>
public static class SDK
{
    public static int platformId = 1;
    public static string platformName = "own";
    public static bool use_my_account = true;
}

public static class AppleSDKBase
{
    public static bool IsAppleSDKLogin = false;
}
