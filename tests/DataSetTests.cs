/*
 * Tests of DataSet's update check, download, table loading and lookups, run against the harness's
 * update server, temporary data folder and captured console log. Each test either runs a DataSet
 * coroutine to its end with Run or sets DataSet's static tables itself. It then checks files in
 * the data folder, the static lists and maps, and the log. DataSet state is static and shared
 * between tests, so each test assigns every table it reads before it reads it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

public class DataSetTests : EngineTest
{
    /// <summary>
    /// Progress callback that discards its percent and message, for runs where the test does not
    /// check progress.
    /// </summary>
    static void Ignore(float percent, string msg) { }

    [Fact]
    public void UpdateCheck_ListsServers_QueuesMissingOrChangedFiles()
    {
        // The idle Engine sets Engine.Instance without starting, so the DataSet coroutines can be
        // driven directly. It is kept so its test flag can be turned on later.
        Engine engine = IdleEngine();
        // With a.bin served next to Data.unity3d and no crc.txt in the data folder yet, the first
        // listing queues both files.
        File.WriteAllText(Path.Combine(android, "a.bin"), "a");
        Run(DataSet.FileListFromServer(Ignore));
        Assert.Equal(new[] { "Server 1", "Server 2" }, DataSet.server.Select(s => s.name));
        Assert.Equal(2, DataSet.NeedUpdateFileList.Count);
        UpdateFileInfo bundle = DataSet.NeedUpdateFileList.Find(f => f.name == "Data.unity3d");
        ServerFileList local = new ServerFileList();
        // The bundle entry matches the server and is not queued. a.bin's crc of 1 differs from the
        // served file, so it is queued. c.bin is not on the server and must not be queued, so only
        // a.bin remains.
        local.filehash = new[] { bundle, new UpdateFileInfo { name = "a.bin", crc = 1 }, new UpdateFileInfo { name = "c.bin" } };
        File.WriteAllBytes(Path.Combine(data, "crc.txt"), Util.ToBytes(local));
        // With the test flag set, the listing gains a third server, "Test Server", at index 2.
        engine.test = true;
        Run(DataSet.FileListFromServer(Ignore));
        Assert.Equal("Test Server", DataSet.server[2].name);
        Assert.Equal(new[] { "a.bin" }, DataSet.NeedUpdateFileList.Select(f => f.name));
        // A crc.txt that does not parse is treated like no record, so both files are queued again.
        File.WriteAllText(Path.Combine(data, "crc.txt"), "broken");
        Run(DataSet.FileListFromServer(Ignore));
        Assert.Equal(2, DataSet.NeedUpdateFileList.Count);
    }

    [Fact]
    public void EmptyServerList_ShowsNoServerDialog_WhoseButtonQuits()
    {
        // A server list whose recommend and common arrays are both empty.
        server.server_list = "{\"recommend\":[],\"common\":[]}";
        StartEngine();
        RunUntil(() => UIDialog.Instance != null);
        Assert.Equal("没有可用的服务器", UIDialog.Instance.text);
        // The dialog's only button ends the player, so the next frame returns false.
        Click("UIDialog", "OnClick", UIDialog.Instance.buttons[0]);
        Assert.False(Player.RunFrame(0.05f));
    }

    [Fact]
    public void LargeDownload_AsksInTheChosenLanguage_YesDownloads_OtherQuits()
    {
        // 600 * 1024 = 614,400 bytes, large enough to prompt before downloading. In English the
        // prompt text begins "Download 0.5".
        File.WriteAllBytes(Path.Combine(android, "big.bin"), new byte[600 * 1024]);
        SaveLanguage(UserSetting.Langulage.english);
        StartEngine();
        RunUntil(() => UIDialog.Instance != null);
        Assert.StartsWith("Download 0.5", UIDialog.Instance.text);
        Assert.Equal(new[] { "Yes_Please", "No_Notnow" }, UIDialog.Instance.buttons);
        Click("UIDialog", "OnClick", "Yes_Please");
        RunUntil(() => Login.Instance != null);
        Assert.Equal(600 * 1024, new FileInfo(Path.Combine(data, "big.bin")).Length);

        // Deleting crc.txt after the reset leaves big.bin unrecorded, so the second start prompts
        // again, this time in Chinese.
        Player.Reset();
        File.Delete(Path.Combine(data, "crc.txt"));
        SaveLanguage(UserSetting.Langulage.simplified_chinese);
        StartEngine();
        RunUntil(() => UIDialog.Instance != null);
        Assert.StartsWith("是否下载", UIDialog.Instance.text);
        Assert.Equal(new[] { "确定", "退出" }, UIDialog.Instance.buttons);
        Click("UIDialog", "OnClick", "退出");
        Assert.False(Player.RunFrame(0.05f));
    }

    [Fact]
    public void Download_WritesAndRecordsFiles_SkipsEscapingNames_StopsAtAFailedFile()
    {
        IdleEngine();
        // a.bin sits in a sub folder, so its queued name is "sub/a.bin".
        Directory.CreateDirectory(Path.Combine(android, "sub"));
        File.WriteAllText(Path.Combine(android, "sub", "a.bin"), "a");
        Run(DataSet.FileListFromServer(Ignore));
        // The list becomes "../evil.txt", Data.unity3d, "gone.bin", then sub/a.bin. The escaping
        // name must be skipped without a message. Data.unity3d downloads as entry 1 of 4, giving
        // the single "Loading 25%". gone.bin is not on the server, so its failure stops the run
        // before sub/a.bin.
        DataSet.NeedUpdateFileList.Insert(0, new UpdateFileInfo { name = "../evil.txt" });
        DataSet.NeedUpdateFileList.Insert(2, new UpdateFileInfo { name = "gone.bin" });
        List<string> shown = new List<string>();
        Run(DataSet.UpdateDataFromServer((p, msg) => shown.Add(msg)));
        Assert.Equal(new[] { "Loading 25%" }, shown);
        Assert.True(File.Exists(Path.Combine(data, "Data.unity3d")));
        Assert.False(File.Exists(Path.Combine(data, "sub", "a.bin")));
        // crc.txt records what was written, and never the skipped escaping name.
        string crc = File.ReadAllText(Path.Combine(data, "crc.txt"));
        Assert.Contains("Data.unity3d", crc);
        Assert.DoesNotContain("evil", crc);

        File.WriteAllText(Path.Combine(android, "gone.bin"), "g");
        // Data.unity3d is now recorded and not queued again. gone.bin is now served, and sub/a.bin
        // was never reached. The names are sorted because the listing order is not asserted.
        Run(DataSet.FileListFromServer(Ignore));
        Assert.Equal(new[] { "gone.bin", "sub/a.bin" }, DataSet.NeedUpdateFileList.Select(f => f.name).OrderBy(n => n));
        Run(DataSet.UpdateDataFromServer(Ignore));
        Assert.Equal("a", File.ReadAllText(Path.Combine(data, "sub", "a.bin")));
    }

    [Fact]
    public void LoadTables_FillsEveryTableAndItsMaps()
    {
        string dir = TempDir();
        // Nulling every table first means the later NotNull checks prove that each one was loaded.
        foreach (FieldInfo f in Tables()) f.SetValue(null, null);
        foreach (string file in Directory.GetFiles(DataFolder())) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        // Two localization rows share the id "t", so the later row, "new", must win.
        File.WriteAllText(Path.Combine(dir, "config_localization.json"), "[{\"id\":\"t\",\"english\":\"old\"},{\"id\":\"t\",\"english\":\"new\"}]");
        // The copied tables are zipped as Data.unity3d in the data folder, the file
        // LoadDataFromFile reads.
        ZipFile.CreateFromDirectory(dir, Path.Combine(data, "Data.unity3d"));
        List<float> progress = new List<float>();
        Run(DataSet.LoadDataFromFile((p, msg) => progress.Add(p)));
        // Progress must never go backwards: the reported list already equals its sorted copy.
        Assert.Equal(progress.OrderBy(p => p), progress);
        foreach (FieldInfo f in Tables()) Assert.NotNull(f.GetValue(null));
        // These counts and keys come from the repository's Data tables: two platforms, two level-1
        // defs, none at level 2, and only suit 1 holding items 1 and 2.
        Assert.Equal(2, DataSet.platform.Count);
        Assert.Equal("new", DataSet.localization["t"].english);
        Assert.Equal(2, DataSet.defLevelMap[1].Count);
        Assert.Empty(DataSet.defLevelMap[2]);
        Assert.Equal(new[] { 1 }, DataSet.equip_suits.Keys);
        Assert.Equal(new[] { 1, 2 }, DataSet.equip_suits[1].items);
        Assert.Contains("AssetBundle unloaded", log.ToString());
    }

    static IEnumerable<FieldInfo> Tables()
    {
        // Public DataSet fields other than server whose type is a config_ class, or is generic
        // with a config_ last type argument. List<config_level> matches through its element type,
        // and Dictionary<int, config_platform> through its value type.
        return typeof(DataSet).GetFields().Where(f => f.Name != "server" && (f.FieldType.Name.StartsWith("config_") || f.FieldType.IsGenericType && f.FieldType.GetGenericArguments().Last().Name.StartsWith("config_")));
    }

    [Fact]
    public void Lookups_OneBasedExceptVipAndBuyGold_OutOfRangeNull()
    {
        DataSet.level = new List<config_level> { new config_level(), new config_level() };
        // GetLevel is one-based: 2 gives level[1], while 0 and 3 fall outside and give null.
        Assert.Same(DataSet.level[1], DataSet.GetLevel(2));
        Assert.Null(DataSet.GetLevel(0));
        Assert.Null(DataSet.GetLevel(3));
        DataSet.vip = new List<config_vip> { new config_vip(), new config_vip() };
        // GetVip and GetBuyGold are zero-based, with the first index past the end giving null.
        Assert.Same(DataSet.vip[0], DataSet.GetVip(0));
        Assert.Null(DataSet.GetVip(2));
        DataSet.buygold = new List<config_buygold> { new config_buygold() };
        Assert.Same(DataSet.buygold[0], DataSet.GetBuyGold(0));
        Assert.Null(DataSet.GetBuyGold(1));
        DataSet.card = new List<config_card>();
        // On an empty card list, id 0 gives null without logging, while id 5 logs "Not Card Base
        // Id 5".
        Assert.Null(DataSet.GetCard(0));
        Assert.DoesNotContain("Not Card", log.ToString());
        Assert.Null(DataSet.GetCard(5));
        Assert.Contains("Not Card Base Id 5", log.ToString());
        DataSet.platform = new Dictionary<int, config_platform> { [1] = new config_platform() };
        Assert.Null(DataSet.GetPlatform(2));
    }

    [Fact]
    public void Text_ByLanguage_ThenBuiltIn_ThenId()
    {
        config_localization t = new config_localization { id = "t", simplified_chinese = "简", traditional_chinese = "繁", english = "en" };
        DataSet.localization = new Dictionary<string, config_localization> { ["t"] = t };
        // A fresh UserSetting resolves "t" to the simplified Chinese text. An id missing from the
        // table, such as client_engine_ok, falls back to built-in text in the current language.
        Assert.Equal("简", DataSet.text("t"));
        Assert.Equal("确定", DataSet.text("client_engine_ok"));
        Engine.Setting.langulage = UserSetting.Langulage.traditional_chinese;
        // GetErrorString follows the same language choice as text.
        Assert.Equal("繁", DataSet.GetErrorString("t"));
        Engine.Setting.langulage = UserSetting.Langulage.english;
        Assert.Equal("en", DataSet.text("t"));
        Assert.Equal("ok", DataSet.text("client_engine_ok"));
        // An unknown id comes back unchanged, and null gives "None".
        Assert.Equal("missing", DataSet.text("missing"));
        Assert.Equal("None", DataSet.text(null));
    }

    [Fact]
    public void LevelQueries_AndEnemyIds()
    {
        DataSet.level = new List<config_level>();
        // With no levels the highest chapter is 0.
        Assert.Equal(0, DataSet.GetMaxChapters());
        DataSet.level.Add(new config_level { id = 1, chapter = 1, difficulty = 1, open = 1 });
        DataSet.level.Add(new config_level { id = 2, chapter = 1, difficulty = 2 });
        DataSet.level.Add(new config_level { id = 21, chapter = 2, difficulty = 1, open = 1 });
        Assert.Equal(2, DataSet.GetMaxChapters());
        // Only level 2 has chapter 1 and difficulty 2.
        Assert.Equal(new object[] { DataSet.level[1] }, DataSet.GetDifGatesList(1, 2).ToArray());
        // Levels 1 and 21 are the two with open = 1.
        Assert.Equal(new[] { 1, 21 }, DataSet.UnionLandIDList());
        // 20 is no level id, yet it maps to chapter 1, and 21 maps to chapter 2.
        Assert.Equal(1, DataSet.GetChapter(20));
        Assert.Equal(2, DataSet.GetChapter(21));
        // Entries are split on "|", and each one's id is the part before the comma: "101,5|102,6"
        // gives 101 and 102.
        Assert.Equal(new[] { 101, 102 }, DataSet.RelicsEnemiesID(new config_wk { enemys = "101,5|102,6" }));
    }

    [Fact]
    public void LoadFileHash_RepeatedNameKeepsLastMd5()
    {
        // Each f element maps name to md5. "a" appears twice, and its later md5, "3", replaces the
        // earlier one.
        byte[] xml = Encoding.UTF8.GetBytes("<files><f name=\"a\" md5=\"1\"/><f name=\"b\" md5=\"2\"/><f name=\"a\" md5=\"3\"/></files>");
        Dictionary<string, string> hash = DataSet.LoadFileHash(xml);
        Assert.Equal("3", hash["a"]);
        Assert.Equal("2", hash["b"]);
    }

    [Fact]
    public void Notice_AskedWithTheLanguage_KeptOnError_WithoutTheEngine()
    {
        // The map's master address points at the update server. No Engine exists here, and the
        // request carries type -1.
        new GameObject("Map").AddComponent<TestGameMap>().masterAddress = address;
        Run(DataSet.UpdateNotice());
        Assert.Equal(server.notice, DataSet.notice);
        Assert.Contains("notice type -1", server.requests);
        ((TestGameMap)GameMap.Instance).masterAddress = "http://127.0.0.1:" + FreePort();
        DataSet.notice = "old";
        Run(DataSet.UpdateNotice());
        Assert.Equal("old", DataSet.notice);
    }
}
