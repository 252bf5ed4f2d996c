using UnityEngine;

/// <summary>A map's behaviour; Instance is the live one.</summary>
public class GameMap : MonoBehaviour
{
    public static GameMap Instance;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>A map run without the Engine; it names the update server itself.</summary>
public class TestGameMap : GameMap
{
    public string masterAddress;
}
