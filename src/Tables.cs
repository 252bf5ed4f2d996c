// The config tables that DataSet loads from the data bundle. Ids are 1-based; only the fields
// that the scripts read are declared.
public enum ItemType
{
    Equip = 1,
}

public class config_tip { public int id; }
public class config_super_evolution { public int id; }
public class config_military_rank { public int id; }
public class config_driver { public int id; }
public class config_card { public int id; }
public class config_cardexp { public int id; }
public class config_commander { public int id; }
public class config_monster { public int id; }
public class config_skill { public int id; }
public class config_state { public int id; }
public class config_suit { public int id; }
public class config_effect { public int id; }
public class config_shop { public int id; }
public class config_name { public int id; }
public class config_task { public int id; }
public class config_script { public int id; }
public class config_arena { public int id; }
public class config_plane { public int id; }
public class config_world { public int id; }
public class config_activity { public int id; }
public class config_buygold { public int id; }
public class config_activity_level { public int id; }
public class config_vip { public int id; }
public class config_guide { public int id; }
public class config_guide_detail { public int id; }
public class config_order { public int id; }
public class config_mirror_level { public int id; }
public class config_mirror_bless { public int id; }
public class config_platform { public int id; }
public class config_defense { public int id; }

public class config_def_level
{
    public int id;
    public int defId;
}

public class config_equip
{
    public int id;
    /// <summary>0 when the equip belongs to no suit.</summary>
    public int suit_id;
}

public class config_item
{
    public int id;
    public int type;
    /// <summary>For an equip item, the config_equip id.</summary>
    public int arg1;
}

public class config_level
{
    public int id;
    public int chapter;
    public int difficulty;
    public int open;
}

public class config_wk
{
    public int id;
    /// <summary>"id,level|id,level".</summary>
    public string enemys;
}

public class config_localization
{
    public string id;
    public string simplified_chinese;
    public string traditional_chinese;
    public string english;
}

/// <summary>The equip items of one suit.</summary>
public class equip_suit
{
    public int suit;
    public System.Collections.Generic.List<int> items;
}

/// <summary>A game server, as the update server lists it.</summary>
public class config_server
{
    public string name;
    public string ip;
    public int port;
    public int test;
}

public class config_server_list
{
    public config_server[] recommend;
    public config_server[] common;
}

/// <summary>The "script" asset.</summary>
public class Project
{
    public config_script[] scripts;
}
