/*
 * Loads the game's configuration tables from an asset bundle into static lists and dictionaries,
 * then serves lookups and localized text from them. Before that load, FileListFromServer fetches
 * the server list and the server's crc.txt, compares it with the local crc.txt, and fills the
 * shared NeedUpdateFileList, NeedUpdateFileSize, filehash_local and UpdateFileResult.
 * UpdateDataFromServer then downloads each listed file and rewrites the local crc.txt as it goes.
 * LoadDataFromFile must run after that, because it reads the downloaded Data.unity3d. All of these
 * coroutines report progress through an UpdateProgress callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Text;
using System.Xml;
using fastJSON;

/// <summary>
/// Static holder for every loaded table; each field stays at its initial value, mostly null, until
/// LoadDataFromFile assigns it.
/// </summary>
public class DataSet
{
	/// <summary>
	/// Progress callback used by the loading and update coroutines; percent runs from 0 to 1 and
	/// msg is the text to show beside it.
	/// </summary>
	public delegate void UpdateProgress(float percent, string msg);

	/// <summary>
	/// Most tables below are lists whose Get methods treat position id-1 as the record with that
	/// id, so the data files must be stored in dense ascending id order starting at 1.
	/// </summary>
	public static List<config_tip> tip;
    public static List<config_super_evolution> super_evolution;
    public static List<config_military_rank> military_rank;
    public static List<config_driver> driver;
    public static List<config_card> card;
	public static List<config_cardexp> cardexp;
	public static List<config_commander> commander;
	public static List<config_equip> equip;
    /// <summary>
    /// Keyed by suit id; each entry lists the item ids (not equip ids) of the equip-type items that
    /// belong to that suit.
    /// </summary>
    public static Dictionary<int, equip_suit> equip_suits;
	public static List<config_item> item;
	public static List<config_monster> monster;
	public static List<config_skill> skill;
	public static List<config_state> state;
	public static List<config_suit> suit;
    public static List<config_server> server;
    public static string notice;
    public static List<config_level> level;
	public static List<config_effect> effect;
	public static List<config_shop> shop;
	public static List<config_name> name;
	public static List<config_task> task;
	public static List<config_script> script;
	public static List<config_arena> arena;
	public static List<config_plane> plane;
    public static config_world world;
    public static List<config_defense> defense = null;
    /// <summary>
    /// Keyed by defense id; each value holds the config_def_level rows whose defId matches, in file
    /// order.
    /// </summary>
    public static Dictionary<int, List<config_def_level>> defLevelMap = null;

    public static List<config_wk> wk = null;
    public static List<config_activity> activity = null;
    public static List<config_buygold> buygold = null;
    public static List<config_activity_level> activity_levels = null;

    public static List<config_vip> vip = null;
    public static List<config_guide> guide = null;
    public static List<config_guide_detail> guide_detail = null;
    public static List<config_order> order = null;
	public static List<config_mirror_level> mirror_level = null;
    public static Dictionary<int, config_platform> platform = null;
	public static List<config_mirror_bless> mirror_bless = null;
    /// <summary>
    /// Keyed by localization id; when ids repeat in the file, the last row wins.
    /// </summary>
    public static Dictionary<string, config_localization> localization = null;
    /// <summary>
    /// Unlike the list lookups, platforms are found by their own id field through a dictionary, so
    /// ids need not be dense.
    /// </summary>
    public static config_platform GetPlatform(int id)
    {
        if (platform.ContainsKey(id)) return platform[id];
        return null;
    }
	/// <summary>
	/// Id 1 maps to mirror_bless[0]; ids of 0, below 0 or past the end return null. The getters
	/// below that check id &gt; 0 follow the same one-based pattern.
	/// </summary>
	public static config_mirror_bless GetMirrorBless(int id)
	{
		if (id > 0 && id <= mirror_bless.Count)
		{
			return mirror_bless [id - 1];
		}
		return null;
	}
    public static config_mirror_level GetMirrorLevel(int id)
    {
        if (id > 0 && id <= mirror_level.Count)
        {
            return mirror_level[id - 1];
        }
        return null;
    }
    public static config_super_evolution GetSuperEvolution(int id)
    {
        if (id > 0 && id <= super_evolution.Count)
        {
            return super_evolution[id - 1];
        }
        return null;
    }
    public static config_driver GetDriver(int id)
    {
        if (id > 0 && id <= driver.Count)
        {
            return driver[id - 1];
        }
        return null;
    }
    public static config_order GetOrder(int id)
    {
        if (id > 0 && id <= order.Count)
        {
            return order[id - 1];
        }
        return null;
    }
    /// <summary>
    /// Zero-based, unlike most getters: vip level 0 returns vip[0], so the table's first row is the
    /// level-0 entry.
    /// </summary>
    public static config_vip GetVip(int vipLevel)
    {
        if (vipLevel >= 0 && vipLevel < vip.Count)
        {
            return vip[vipLevel];
        }

        return null;
    }

    public static config_activity GetActivity(int id)
    {
        if(id > 0 && id <= activity.Count)
        {
            return activity[id - 1];
        }
        return null;
    }
    /// <summary>
    /// Also zero-based: GetBuyGold(0) returns buygold[0].
    /// </summary>
    public static config_buygold GetBuyGold(int id)
    {
        if (id >= 0 && id < buygold.Count)
        {
            return buygold[id];
        }
        return null;
    }
    public static config_activity_level GetActivityLevel(int id)
    {
        if (id > 0 && id <= activity_levels.Count)
        {
            return activity_levels[id - 1];
        }
        return null;
    }
    public static config_defense GetDefense(int id)
    {
        if (id > 0 && id <= defense.Count)
        {
            return defense[id - 1];
        }
        return null;
    }
	public static config_plane GetPlane(int id)
	{
		if (id > 0 && id <= plane.Count)
		{
			return plane[id - 1];
		}
		return null;
    }
    /// <summary>
    /// Error codes are looked up as localization ids, so an unknown code comes back unchanged.
    /// </summary>
    public static string GetErrorString(string error_code)
    {
        return DataSet.text(error_code);
    }

	public static config_script GetScript(int id)
	{
		if(id > 0 && id <= script.Count)
		{
			return script[id - 1];
		}
		return null;
	}

	/// <summary>
	/// For example, GetCard(3) returns card[2].
	/// </summary>
	public static config_card GetCard(int id)
	{
		if(id>0 && id <= card.Count)
		{
			return card[id-1];
		}
        // Id 0 is treated as "no card" and returns null silently; any other out-of-range id is
        // logged as an error before returning null.
        if (id != 0)
        {
            Debug.LogError("Not Card Base Id " + id);
        }
		return null;
	}

	public static config_equip GetEquip(int id)
	{
		if(id>0 && id <= equip.Count)
		{
			return equip[id-1];
		}
		return null;
	}

	public static config_item GetItem(int id)
	{
		if(id>0 && id <= item.Count)
		{
			return item[id-1];
		}
		return null;
	}

	public static config_monster GetMonster(int id)
	{
		if(id>0 && id <= monster.Count)
		{
			return monster[id-1];
		}
		return null;
	}

	public static config_skill GetSkill(int id)
	{
		if(id>0 && id <= skill.Count)
		{
			return skill[id-1];
		}
		return null;
	}

	public static config_state GetState(int id)
	{
		if(id>0 && id <= state.Count)
		{
			return state [id - 1];
		}
		return null;
	}

	public static config_suit GetSuit(int id)
	{
		if(id>0 && id <= suit.Count)
		{
			return suit [id - 1];
		}
		return null;
	}

    public static config_level GetLevel(int id)
    {
        if (id > 0 && id <= level.Count)
        {
            return level[id - 1];
        }
        return null;
    }

	public static config_effect GetEffect(int id)
	{
		if(id>0 && id <= effect.Count)
		{
			return effect[id-1];
		}
		return null;
	}

	public static config_shop GetShop(int id)
	{
		if(id>0 && id <= shop.Count)
		{
			return shop[id-1];
		}
		return null;
	}

	public static config_task GetTask(int id)
	{
		if(id>0 && id <= task.Count)
		{
			return task [id - 1];
		}
		return null;
    }

    /// <summary>
    /// Resolves a localization id to text in the current language: the loaded table first, then a
    /// small built-in set, then the id itself.
    /// </summary>
    public static string text(string id)
    {
        // Null yields the literal "None" rather than throwing.
        if (id == null) return "None";
        // Built lazily on first call. It holds the network-failure and confirm strings so that
        // FileListFromServer can show a message before config_localization has been loaded.
        if (default_text == null)
        {
            default_text = new Dictionary<string, config_localization>();
            config_localization conf = new config_localization();
            conf.id = "client_engine_0";
            conf.simplified_chinese = "下载失败，请检查您的网络";
            conf.traditional_chinese = "下载失败，请检查您的网络";
            conf.english = "download failed,please check your network";
            default_text[conf.id] = conf;

            conf = new config_localization();
            conf.id = "client_engine_ok";
            conf.simplified_chinese = "确定";
            conf.traditional_chinese = "确定";
            conf.english = "ok";
            default_text[conf.id] = conf;
        }
        
        // A language of none (-1, the UserSetting default) or any other unlisted value takes the
        // default branch and gets simplified Chinese.
        if (localization != null && localization.ContainsKey(id))
        {
            switch (Engine.Setting.langulage)
            {
                case UserSetting.Langulage.simplified_chinese:
                    return localization[id].simplified_chinese;
                case UserSetting.Langulage.traditional_chinese:
                    return localization[id].traditional_chinese;
                case UserSetting.Langulage.english:
                    return localization[id].english;
                default:
                    return localization[id].simplified_chinese;
            }
        }
        else if (default_text.ContainsKey(id))
        {
            // Same language choice as above, applied to the built-in entries; this branch is
            // reached only while the table is null or lacks the id.
            switch (Engine.Setting.langulage)
            {
                case UserSetting.Langulage.simplified_chinese:
                    return default_text[id].simplified_chinese;
                case UserSetting.Langulage.traditional_chinese:
                    return default_text[id].traditional_chinese;
                case UserSetting.Langulage.english:
                    return default_text[id].english;
                default:
                    return default_text[id].simplified_chinese;
            }
        }
        // Unknown ids fall through as the raw id, which keeps a missing translation visible
        // instead of empty.
        return id;
    }
    /// <summary>
    /// Filled on first use by text() and never cleared.
    /// </summary>
    private static Dictionary<string, config_localization> default_text = null;
    /// <summary>
    /// Reads a text asset by name from the currently open bundle and deserializes its JSON with
    /// fastJSON into T; bundle must be set, so this works only inside LoadDataFromFile before the
    /// final Unload.
    /// </summary>
    static T LoadData<T>(string fileName)
    {
        Debug.Log(fileName);
        TextAsset ta = bundle.Load(fileName, typeof(TextAsset)) as TextAsset;
        return JSON.ToObject<T>(ta.text);
    }

    /// <summary>
    /// Set once the asset bundle has loaded in LoadDataFromFile and used by LoadData until that
    /// coroutine unloads it at the end.
    /// </summary>
    public static AssetBundle bundle;

    /// <summary>
    /// Coroutine that opens Data.unity3d from the local data path and fills every table field in
    /// order. It yields between groups so frames keep running and the progress callback can be
    /// redrawn.
    /// </summary>
    public static IEnumerator LoadDataFromFile(UpdateProgress up)
    {
        // The file is read into memory synchronously; only the bundle creation from those bytes is
        // asynchronous and awaited below.
        AssetBundleCreateRequest abcr = AssetBundle.CreateFromMemory(File.ReadAllBytes(Engine.local_datapath + "Data.unity3d"));
        Commom.Debug(Engine.local_datapath);
        Commom.Debug(Engine.local_datapath + "Data.unity3d");
        yield return abcr;
        Debug.Log("load finished");
        // The bundle must be assigned before any LoadData call, which reads from this field.
        bundle = abcr.assetBundle;
        up(0, "loading 0%");
        // Each yield return null lets one frame pass so the progress value just reported can be
        // shown.
        yield return null;
        tip = LoadData<List<config_tip>>("config_tip");
        super_evolution = LoadData<List<config_super_evolution>>("config_super_evolution");
        military_rank = LoadData<List<config_military_rank>>("config_military_rank");
        driver = LoadData<List<config_driver>>("config_driver");
        vip = LoadData<List<config_vip>>("config_vip");
        card = LoadData<List<config_card>>("config_card");
        up(0.05f, "loading 5%");
		yield return null;
        task = LoadData<List<config_task>>("config_task");
        up(0.1f, "loading 10%");
		yield return null;
		cardexp = LoadData<List<config_cardexp>>("config_cardexp");
        up(0.2f, "loading 20%");
		yield return null;
		commander = LoadData<List<config_commander>> ("config_commander");
        up(0.3f, "loading 30%");
		yield return null;
		equip = LoadData<List<config_equip>> ("config_equip");

        up(0.35f, "loading 35%");
		yield return null;
        // Platforms are re-keyed by their id; a repeated id keeps the last row.
        var pt_list = LoadData<List<config_platform>>("config_platform");
        platform = new Dictionary<int, config_platform>();
        for (int i = 0; i < pt_list.Count; i++)
        {
            platform[pt_list[i].id] = pt_list[i];
        }
        up(0.4f, "loading 40%");
        yield return null;
		item = LoadData<List<config_item>> ("config_item");
        up(0.5f, "loading 50%");
		yield return null;
		monster = LoadData<List<config_monster>> ("config_monster");
        up(0.55f, "loading 55%");
		yield return null;
		name = LoadData<List<config_name>> ("config_name");
        up(0.58f, "loading 58%");
		yield return null;
        skill = LoadData<List<config_skill>> ("config_skill");
        up(0.6f, "loading 60%");
		yield return null;
		state = LoadData<List<config_state>> ("config_state");
        up(0.65f, "loading 65%");
		yield return null;
		suit = LoadData<List<config_suit>> ("config_suit");
        up(0.7f, "loading 70%");
		yield return null;

        order = LoadData<List<config_order>>("config_order");
        up(0.72f, "loading 72%");
        yield return null;
        up(0.75f, "loading 75%");
        yield return null;
        
        
        level = LoadData<List<config_level>>("config_level");
        up(0.8f, "loading 80%");
		yield return null;
        effect = LoadData<List<config_effect>>("config_effect");
        up(0.9f, "loading 90%");
		yield return null;

		activity = LoadData<List<config_activity>> ("config_activity");
        buygold = LoadData<List<config_buygold>>("config_buygold");
		activity_levels = LoadData<List<config_activity_level>> ("config_activity_level");
        
        shop = LoadData<List<config_shop>>("config_shop");

        up(0.95f, "loading 95%");
		yield return null;
        arena = LoadData<List<config_arena>>("config_arena");
        up(0.98f, "loading 98%");
        yield return null;
        wk = LoadData<List<config_wk>>("config_wk");
        plane = LoadData<List<config_plane>>("config_plane");

        // The script table is stored inside a Project wrapper asset, so its scripts are copied
        // into a fresh list instead of deserializing a list directly.
        script = new List<config_script>();
		script.AddRange(LoadData<Project>("script").scripts);

        world = LoadData<config_world>("config_world");
		guide = LoadData<List<config_guide>>("config_guide");
		guide_detail = LoadData<List<config_guide_detail>>("config_guide_detail");
		mirror_level = LoadData<List<config_mirror_level>>("config_mirror_level");
		mirror_bless = LoadData<List<config_mirror_bless>>("config_mirror_bless");

		// Converted to a dictionary so that text() can look ids up directly; until this assignment
		// text() relies only on the built-in strings.
		var locs = LoadData<List<config_localization>>("config_localization");
        localization = new Dictionary<string, config_localization>();
        for (int i = 0; i < locs.Count; i++)
        {
            localization[locs[i].id] = locs[i];
        }

		// defense must be loaded before the map is built, since its ids become the map's keys.
		defense = LoadData<List<config_defense>>("config_defense");
		var def_level = LoadData<List<config_def_level>>("config_def_level");
		defLevelMap = new Dictionary<int, List<config_def_level>> ();
		// Every defense id first gets an empty list, so a defense without any levels still has an
		// entry.
		for(int i=0; i < defense.Count; i++)
		{
			defLevelMap [defense[i].id] = new List<config_def_level> ();
		}
		// Each level is appended under its defId; a defId with no matching defense id makes the
		// indexer throw KeyNotFoundException and stops the coroutine.
		for(int i=0; i < def_level.Count; i++)
		{
			defLevelMap [def_level[i].defId].Add(def_level[i]);
		}

		//读取所有套装物品
		equip_suits = new Dictionary<int, equip_suit>();

		// item and equip must already be loaded here. For equip-type items, arg1 is taken as the
		// equip id, and a suit_id of 0 means the equip is not part of a suit.
		foreach(config_item it in item){
			if (it.type == (int)ItemType.Equip) {
				config_equip itemEquip = GetEquip (it.arg1);
				// The ContainsKey check builds each suit only once, even though many items share
				// it.
				if (itemEquip.suit_id != 0 && !equip_suits.ContainsKey (itemEquip.suit_id)) {
					equip_suit eSuit = new equip_suit ();
					eSuit.suit = itemEquip.suit_id;
					eSuit.items = FindSuitEquip (itemEquip.suit_id);
					equip_suits [eSuit.suit] = eSuit;
				}
			}
		}

        // Unload(true) also frees the loaded text assets; LoadData cannot be used after this line.
        bundle.Unload(true);
    }

	//查找某个套装的所有部件
	static List<int> FindSuitEquip(int suitId){
		// Scans every item and collects the ids of equip-type items whose equip carries the given
		// suit id, in item table order. For example, if items 12 and 15 both point to equips with
		// suit_id 3, FindSuitEquip(3) returns [12, 15].
		List<int> items = new List<int> ();
		foreach (config_item it in item) {
			if (it.type == (int)ItemType.Equip)
			{
				config_equip itemEquip = GetEquip (it.arg1);
				if (itemEquip.suit_id == suitId) {
					items.Add (it.id);
				}
			}
		}
		return items;
	}

    /// <summary>
    /// Parses an XML document whose root element's children each carry name and md5 attributes into
    /// a map from name to md5; a repeated name keeps the last value.
    /// </summary>
    public static Dictionary<string, string> LoadFileHash(byte[] binaryData)
	{
        Dictionary<string, string> dic = new Dictionary<string, string>();

        XmlDocument doc = new XmlDocument();
        // With no resolver, the document loads without fetching any external resources it
        // references.
        doc.XmlResolver = null;
        doc.Load(new MemoryStream(binaryData));

        XmlElement root = doc.DocumentElement;
        // Each child of the root is cast to XmlElement, so every child must be an element; a
        // comment or text node there would throw InvalidCastException.
        for (XmlElement node = (XmlElement)root.FirstChild; node != null; node = (XmlElement)node.NextSibling)
        {
            dic[node.GetAttribute("name")] = node.GetAttribute("md5");
        }
        return dic;
    }

    /// <summary>
    /// Fetches the notice text for the current language, sent as its integer value, into the static
    /// notice field.
    /// </summary>
    public static IEnumerator UpdateNotice()
    {
        string url = Engine.server_rootpath + "GetNotice?type=" + ((int)Engine.Setting.langulage).ToString();
        Debug.Log("---请求公告" + url);
        WWW www = new WWW(url);
        yield return www;
        // On failure the warning is logged and notice keeps whatever value it had before.
        if (!string.IsNullOrEmpty(www.error))
        {
            Debug.LogWarning("Load Notice Failed " + www.error);
            www.Dispose();
            yield break;
        }
        notice = www.text;
        www.Dispose();
    }

    /// <summary>
    /// Coroutine that builds the server list and then works out which data files differ from the
    /// local copy. UpdateFileResult ends true only if both requests succeed.
    /// </summary>
    public static IEnumerator FileListFromServer(UpdateProgress up)
    {
        string server_datapath = Engine.server_datapath;
        string local_datapath = Engine.local_datapath;

        // With no Engine instance the version query parameter is sent empty.
        string version = Engine.Instance != null ? Engine.Instance.ClientVersion : string.Empty;

        using (WWW www = new WWW(Engine.server_rootpath + "GetServerList?version=" + version + "&platform=" + SDK.platformId))
        {
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogWarning("Load ServerList Failed " + www.error);
                UpdateFileResult = false;
                up(1, DataSet.text("client_engine_0"));
                yield break;
            }

            Debug.Log(www.text);
            config_server_list sl = Util.ToObject<config_server_list>(www.text);
            server = new List<config_server>();
            // Recommended servers are added before common ones. Outside test mode, servers flagged
            // test are skipped; in test mode all of them are kept.
            for (int i = 0; i < sl.recommend.Length; i++)
            {
                if (!Engine.Instance.test)
                {
                    if (sl.recommend[i].test == 0)
                    {
                        server.Add(sl.recommend[i]);
                    }
                }
                else
                {
                    server.Add(sl.recommend[i]);
                }
            }
            for (int i = 0; i < sl.common.Length; i++)
            {
                if (!Engine.Instance.test)
                {
                    if (sl.common[i].test == 0)
                    {
                        server.Add(sl.common[i]);
                    }
                }
                else
                {
                    server.Add(sl.common[i]);
                }
            }
        }
        byte[] server_crc_data = null;

        // The server map and the lists below are reset on every call, so results never build up
        // across runs.
        Dictionary<string, UpdateFileInfo> filehash_server = new Dictionary<string, UpdateFileInfo>();
        filehash_local = new Dictionary<string, UpdateFileInfo>();
        NeedUpdateFileList = new List<UpdateFileInfo>();
        NeedUpdateFileSize = 0;

		Debug.Log ("Load Server FileHash");

        using (WWW www = new WWW(server_datapath + "crc.txt"))
        {
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                UpdateFileResult = false;
                up(1, DataSet.text("client_engine_0"));
                yield break;
            }

            string strText = System.Text.Encoding.UTF8.GetString(www.bytes);

            ServerFileList serverFileInfos = Util.ToObject<ServerFileList>(strText);
            for (int i = 0; i < serverFileInfos.filehash.Length; i++)
			{
                filehash_server[serverFileInfos.filehash[i].name] = serverFileInfos.filehash[i];
            }
            server_crc_data = www.bytes;
        }
		
		Debug.Log ("Load Local FileHash");

        // A missing or unreadable local crc.txt is only logged. filehash_local then stays empty,
        // so every server file counts as needing an update.
        try
        {
	        ServerFileList localFileInfos = Util.ToObject<ServerFileList>(File.ReadAllText(local_datapath + "crc.txt"));
            for (int i = 0; i < localFileInfos.filehash.Length; i++)
            {
                filehash_local[localFileInfos.filehash[i].name] = localFileInfos.filehash[i];
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }

		Debug.Log ("Check FileHash");

        // A file is queued when it is absent locally or its crc differs. For example, server files
        // a (crc 5, size 100) and b (crc 7, size 40) against a local a with crc 5 queue only b,
        // leaving NeedUpdateFileSize at 40.
        foreach (KeyValuePair<string, UpdateFileInfo> data in filehash_server)
        {
            if (!filehash_local.ContainsKey(data.Key) ||
                filehash_local[data.Key].crc != data.Value.crc)
            {
                NeedUpdateFileList.Add(data.Value);
                NeedUpdateFileSize += data.Value.size;
            }
        }
        // Reached only if both downloads succeeded; the early exits above leave this false and
        // report progress 1 with the localized failure text.
        UpdateFileResult = true;
    }

    /// <summary>
    /// Writes every entry of filehash_local into the local crc.txt, replacing the old file. It is
    /// the record FileListFromServer compares against on the next run.
    /// </summary>
    private static void SaveLocalFileHash()
    {
        ServerFileList r = new ServerFileList();
        List<UpdateFileInfo> ufl = new List<UpdateFileInfo>();
        foreach (UpdateFileInfo ufi in filehash_local.Values)
        {
            ufl.Add(ufi);
        }
        r.filehash = ufl.ToArray();
        byte[] newCrcFileBytes = Util.ToBytes(r);
        FileStream fs = new FileStream(Engine.local_datapath + "crc.txt", FileMode.Create);
        fs.Write(newCrcFileBytes, 0, newCrcFileBytes.Length);
        fs.Flush();
        fs.Close();
    }

    /// <summary>
    /// Set by FileListFromServer: true after a complete comparison, false after a network failure.
    /// </summary>
    public static bool UpdateFileResult = false;
    public static int NeedUpdateFileSize = 0;
    /// <summary>
    /// Files whose crc differs from or is missing in the local record; UpdateDataFromServer walks
    /// this list in order.
    /// </summary>
    public static List<UpdateFileInfo> NeedUpdateFileList;
    /// <summary>
    /// Shared between the check and the download: UpdateDataFromServer adds each file here after
    /// writing it.
    /// </summary>
    public static Dictionary<string, UpdateFileInfo> filehash_local;
    private static ServerFileList localFileInfos = null;
    /// <summary>
    /// Coroutine that downloads each queued file into the local data path; FileListFromServer must
    /// have run first, since it fills the list and filehash_local.
    /// </summary>
    public static IEnumerator UpdateDataFromServer(UpdateProgress up)
    {
        string server_datapath = Engine.server_datapath;
        string local_datapath = Engine.local_datapath;

        for (int i = 0; i < NeedUpdateFileList.Count; i++)
        {
			Debug.Log("Load File " + NeedUpdateFileList[i].name);
            // Names that would resolve outside the local data path are logged and skipped without
            // being recorded, so they stay queued on the next check.
            if (!IsInsideDataPath(local_datapath, NeedUpdateFileList[i].name))
            {
                Debug.LogError("Invalid file name " + NeedUpdateFileList[i].name);
                continue;
            }
            using (WWW www = new WWW(server_datapath + NeedUpdateFileList[i].name))
            {
                yield return www;
                if (!string.IsNullOrEmpty(www.error))
                {
                    Debug.LogError(www.error + ":" + server_datapath + NeedUpdateFileList[i].name);
                    SaveLocalFileHash();
                    yield break;
                }
                byte[] bytes = www.bytes;
                // Progress counts files finished before this one. For example, i = 3 of 10 gives
                // 0.3 and "Loading 30%"; the last file reports 90%, not 100%.
                float percent = (float)i / NeedUpdateFileList.Count;
                up(percent, "Loading " + (int)(percent * 100) + "%");
                string path = local_datapath + NeedUpdateFileList[i].name;                
                // A '/' in the name means a subfolder, which is created under the local data path
                // before writing.
                int index = NeedUpdateFileList[i].name.LastIndexOf('/');
                if (index != -1)
                {
                    string dir = local_datapath + NeedUpdateFileList[i].name.Substring(0, index);
                    if (!Directory.Exists(dir))
                    {
                       Directory.CreateDirectory(dir);
                    }
                }

                FileStream fs = new FileStream(path, FileMode.Create);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
                // Recording and saving after every file means an interrupted update keeps the
                // files already written, and the next comparison skips them.
                filehash_local[NeedUpdateFileList[i].name] = NeedUpdateFileList[i];
                SaveLocalFileHash();
            }
        }

		Debug.Log ("Save FileHash");

        // Final save after the loop; on a download error the saving happens in the error branch
        // before exiting.
        SaveLocalFileHash();
    }

    /// <summary>
    /// Returns true only if basePath plus fileName resolves to a path strictly inside basePath.
    /// Empty names, paths that cannot be resolved, and names that climb out with ".." segments all
    /// return false.
    /// </summary>
    private static bool IsInsideDataPath(string basePath, string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;
        // The root is normalized to end in exactly one separator, so a sibling folder such as
        // "data2" cannot pass a prefix test against "data".
        string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full;
        try
        {
            // GetFullPath throws on malformed paths; those names are treated as outside the
            // folder.
            full = Path.GetFullPath((basePath ?? string.Empty) + fileName);
        }
        catch (Exception)
        {
            return false;
        }
        // The length check rejects a name that resolves to the root folder itself.
        return full.Length > root.Length && full.StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// Highest chapter number among all levels; 0 when the table is empty.
    /// </summary>
    public static int GetMaxChapters()
    {
        int maxChapter = 0;
        int chapter;
        for (int i = 0, iMax = level.Count; i < iMax; i++)
        {
            chapter = level[i].chapter;
            if (chapter > maxChapter)
            {
                maxChapter = chapter;
            }
        }

        return maxChapter;
    }
    /// <summary>
    /// Levels of one chapter at one difficulty, in table order, as config_level objects in an
    /// untyped ArrayList.
    /// </summary>
    public static ArrayList GetDifGatesList(int chapter, int difficulty)
    {
        ArrayList difLevelList = new ArrayList();
        for (int i = 0, iMax = level.Count; i < iMax; i++)
        {
            if (level[i].chapter == chapter && level[i].difficulty == difficulty)
            {
                difLevelList.Add(level[i]);
            }
        }
        return difLevelList;
    }

    /// <summary>
    /// Ids of levels whose open field is non-zero, in table order.
    /// </summary>
    public static List<int> UnionLandIDList()
    {
        List<int> landIDList = new List<int>();
        for (int i = 0, iMax = level.Count; i < iMax; i++)
        {
            if (level[i].open != 0)
            {
                landIDList.Add(level[i].id);
            }
        }
        return landIDList;
    }

    /// <summary>
    /// Reads the enemys string, '|'-separated entries each starting with an id before a ','. For
    /// example, "101,5|102,3" yields [101, 102]; a non-numeric id makes int.Parse throw.
    /// </summary>
    public static List<int> RelicsEnemiesID(config_wk f)
    {
        List<int> idList = new List<int>();
        string enemies = f.enemys;// between ',' and '|'

        string[] totalEnemies = enemies.Split('|');// 按照'|'分开每个敌人，
        for (int i = 0; i < totalEnemies.Length; i++)
        {
            string [] onlyEnemyLv = totalEnemies[i].Split(',');
            idList.Add(int.Parse(onlyEnemyLv[0]));
        }
        return idList;
    }

    /// <summary>
    /// Groups ids into chapters of 20 starting at 1: ids 1–20 give chapter 1, 21–40 chapter 2, and
    /// id 45 gives (44 / 20) + 1 = 3.
    /// </summary>
    public static int GetChapter(int id)
    {
        return ((id - 1) / 20) + 1;
    }
}

/// <summary>
/// One entry of crc.txt. Files are matched by name and compared only by crc, while size adds to
/// NeedUpdateFileSize.
/// </summary>
public class UpdateFileInfo
{
    public string name;
    public long crc;
    public int size;
    public UpdateFileInfo()
    {
    }
}

/// <summary>
/// Shape of crc.txt on both server and client: a single filehash array of file entries.
/// </summary>
public class ServerFileList
{
    public UpdateFileInfo[] filehash;
    public ServerFileList()
    {
    }
}

/// <summary>
/// Per-user preferences; the language chosen here drives text() and the notice request.
/// </summary>
public class UserSetting
{
    public enum GraphicQuality
    {
        Low,
        Mid,
        High
    }
    /// <summary>
    /// none (-1) is the initial value and is treated as simplified Chinese wherever a language must
    /// be chosen.
    /// </summary>
    public enum Langulage
    {
        none                = -1,
        simplified_chinese  = 0,
        traditional_chinese = 1,
        english             = 2,
    }
    
    public string user_name;
    public string user_psw;
    public string server_name;
    public int last_show_day;
    public bool hide_update_log_today;
    public string visitor_name;
    public Langulage langulage;
    public GraphicQuality quality;

    public bool sound = true;
    public bool music = true;

    /// <summary>
    /// Defaults: sound and music on, medium quality, language unset.
    /// </summary>
    public UserSetting()
    {
        this.sound = true;
        this.music = true;
        this.quality = GraphicQuality.Mid;
        this.langulage = Langulage.none;
    }
    
    /// <summary>
    /// Quality is applied only when forceQuality is true. Low, Mid and High map to quality levels
    /// 0, 2 and 5, and the second argument lets costly changes take effect as well.
    /// </summary>
    public void ApplySetting(bool forceQuality)
    {
        if (forceQuality)
        {
            switch (this.quality)
            {
                case GraphicQuality.Low:
                    QualitySettings.SetQualityLevel(0, true);
                    break;
                case GraphicQuality.Mid:
                    QualitySettings.SetQualityLevel(2, true);
                    break;
                case GraphicQuality.High:
                    QualitySettings.SetQualityLevel(5, true);
                    break;
            }
        }
        // The whole audio volume is muted if either sound or music is off; only with both on does
        // it return to 1.
        AudioListener.volume = this.sound == false || this.music == false ? 0 : 1;
    }
}
