using System;
using System.Collections.Generic;
using System.Linq;

namespace Fuse.Core.Sources;
/// <summary>
/// Maps popular Chinese-circulating mods to Chinese display names and lets a
/// modpack-author query typed in Chinese resolve to its English mod name.
///
/// Two directions:
/// - Slug to Chinese, used by the left pane to annotate an installed mod's
///   English title with the name the Chinese community actually uses.
/// - Chinese query to English term, used by the search box so an all-Chinese
///   query still finds mods on Modrinth. Modrinth's own search is English and
///   returns zero hits for any Chinese keyword, which looked like "Chinese
///   search is broken". Resolving 中文 to its English name fixes it.
///
/// Kept deliberately small: only mods that realistically go by a Chinese name
/// in modpack contexts are listed, and a miss simply falls back to the raw
/// Chinese query.
/// </summary>
public static class ModLocalization
{
    // slug, Chinese display name, English query term.
    private static readonly (string Slug, string Zh, string En)[] Table =
    {
        // rendering and performance
        ("sodium", "钠", "Sodium"),
        ("lithium", "锂", "Lithium"),
        ("phosphor", "磷", "Phosphor"),
        ("starlight", "星光", "Starlight"),
        ("indium", "铟", "Indium"),
        ("sodium-extra", "钠：附加选项", "Sodium Extra"),
        ("embeddium", "嵌入式渲染优化", "Embeddium"),
        ("oculus", "视觉之眼（光影）", "Oculus"),
        ("iris", "虹膜光影", "Iris Shaders"),
        ("entityculling", "实体剔除", "Entity Culling"),
        ("entity-culling", "实体剔除", "Entity Culling"),
        ("krypton", "氪（网络优化）", "Krypton"),
        ("ferritecore", "铁氧体核心（省内存）", "FerriteCore"),
        ("modernfix", "现代修复", "ModernFix"),
        ("memoryleakfix", "内存泄漏修复", "Memory Leak Fix"),
        ("bobby", "远景区块缓存", "Bobby"),
        ("distanthorizons", "遥远的地平线", "Distant Horizons"),
        ("c2me-fabric", "并发区块引擎", "C2ME"),
        ("vmp-fabric", "多线程优化", "Very Many Players"),
        ("noisium", "地形生成优化", "Noisium"),

        // maps and information overlays
        ("xaeros-minimap", "Xaero 小地图", "Xaero's Minimap"),
        ("xaeros-world-map", "Xaero 世界地图", "Xaero's World Map"),
        ("journeymap", "旅行地图", "JourneyMap"),
        ("minihud", "迷你 HUD", "MiniHUD"),
        ("jade", "Jade 方块信息", "Jade"),
        ("wthit", "WTHIT 方块信息", "WTHIT"),
        ("appleskin", "苹果皮（饱食度显示）", "AppleSkin"),
        ("modmenu", "模组菜单", "Mod Menu"),
        ("betterf3", "更好的调试屏幕", "BetterF3"),
        ("jei", "JEI 物品管理器", "Just Enough Items"),
        ("just-enough-items", "JEI 物品管理器", "Just Enough Items"),
        ("rei", "REI 物品管理器", "Roughly Enough Items"),
        ("roughly-enough-items", "REI 物品管理器", "Roughly Enough Items"),
        ("emi", "EMI 物品管理器", "EMI"),
        ("controlling", "按键冲突检索", "Controlling"),
        ("mouse-tweaks", "鼠标手势增强", "Mouse Tweaks"),
        ("inventory-profiles-next", "背包配置", "Inventory Profiles Next"),

        // libraries
        ("fabric-api", "Fabric API", "Fabric API"),
        ("cloth-config", "布料配置库", "Cloth Config API"),
        ("architectury-api", "架构 API", "Architectury API"),
        ("geckolib", "GeckoLib 动画库", "GeckoLib"),
        ("patchouli", "帕秋莉手册", "Patchouli"),
        ("balm", "Balm 前置库", "Balm"),
        ("bookshelf", "书架前置库", "Bookshelf"),
        ("placebo", "安慰剂前置库", "Placebo"),
        ("citadel", "堡垒前置库", "Citadel"),
        ("curios", "饰品栏", "Curios API"),
        ("trinkets", "饰品栏", "Trinkets"),
        ("kubejs", "KubeJS 脚本", "KubeJS"),
        ("crafttweaker", "合成修改器", "CraftTweaker"),

        // tech
        ("create", "机械动力", "Create"),
        ("createaddition", "机械动力：附加", "Create Crafts & Additions"),
        ("create-steam-n-rails", "机械动力：蒸汽与铁轨", "Create: Steam 'n' Rails"),
        ("create-fabric", "机械动力（Fabric 版）", "Create Fabric"),
        ("immersiveengineering", "沉浸工程", "Immersive Engineering"),
        ("mekanism", "通用机械", "Mekanism"),
        ("mekanism-generators", "通用机械：发电机", "Mekanism Generators"),
        ("thermal-foundation", "热力基础", "Thermal Foundation"),
        ("thermal-expansion", "热力膨胀", "Thermal Expansion"),
        ("thermal-dynamics", "热力动力学", "Thermal Dynamics"),
        ("appliedenergistics2", "应用能源 2", "Applied Energistics 2"),
        ("ae2", "应用能源 2", "Applied Energistics 2"),
        ("refinedstorage", "精致存储", "Refined Storage"),
        ("storagedrawers", "储物抽屉", "Storage Drawers"),
        ("iron-chests", "铁箱子", "Iron Chests"),
        ("sophisticatedbackpacks", "精致背包", "Sophisticated Backpacks"),
        ("sophisticated-storage", "精致存储", "Sophisticated Storage"),
        ("enderio", "末影接口", "Ender IO"),
        ("rftools", "RF 工具", "RFTools"),
        ("computercraft", "电脑", "ComputerCraft"),
        ("cc-tweaked", "电脑：改装版", "CC: Tweaked"),
        ("powah", "电力", "Powah"),
        ("draconicevolution", "龙之研究", "Draconic Evolution"),
        ("gregtechceu-modern", "格雷科技", "GregTech CEu Modern"),
        ("forestry", "林业", "Forestry"),
        ("railcraft", "铁路", "Railcraft"),
        ("buildcraft", "建筑", "BuildCraft"),

        // magic
        ("botania", "植物魔法", "Botania"),
        ("bloodmagic", "血魔法", "Blood Magic"),
        ("arsnouveau", "新生魔艺", "Ars Nouveau"),
        ("mysticalagriculture", "神秘农业", "Mystical Agriculture"),
        ("apotheosis", "神化", "Apotheosis"),
        ("ensorcellation", "附魔", "Ensorcellation"),
        ("tconstruct", "匠魂", "Tinkers' Construct"),
        ("tinkers-construct", "匠魂", "Tinkers' Construct"),

        // adventure and world
        ("quark", "夸克", "Quark"),
        ("supplementaries", "补充物", "Supplementaries"),
        ("alexsmobs", "亚历克斯的生物", "Alex's Mobs"),
        ("alexs-mobs", "亚历克斯的生物", "Alex's Mobs"),
        ("ice-and-fire", "冰与火", "Ice and Fire"),
        ("twilightforest", "暮色森林", "The Twilight Forest"),
        ("biomesoplenty", "超多生物群系", "Biomes O' Plenty"),
        ("terralith", "地形重构", "Terralith"),
        ("oh-the-biomes-youll-go", "你的群系", "Oh The Biomes You'll Go"),
        ("when-dungeons-arise", "地牢崛起", "When Dungeons Arise"),
        ("waystones", "传送石碑", "Waystones"),
        ("comforts", "舒适睡眠", "Comforts"),
        ("farmers-delight", "农夫乐事", "Farmer's Delight"),
        ("croptopia", "作物托邦", "Croptopia"),
        ("pams-harvestcraft", "潘马斯的农业", "Pam's HarvestCraft"),
        ("cooking-for-blockheads", "方块头的烹饪", "Cooking for Blockheads"),
        ("aquaculture", "水产养殖", "Aquaculture"),

        // utility and quality of life
        ("veinmining", "连锁挖矿", "Vein Mining"),
        ("right-click-harvest", "右键收获", "Right Click Harvest"),
        ("mob-grinding-utils", "刷怪塔工具", "Mob Grinding Utils"),
        ("epicfight", "史诗战斗", "Epic Fight"),
        ("bettercombat", "更好的战斗", "Better Combat"),
        ("pehkui", "尺寸变化", "Pehkui"),
        ("first-person-model", "第一人称模型", "First Person Model"),
        ("not-enough-animations", "更多动画", "Not Enough Animations"),
        ("falling-leaves", "落叶", "Falling Leaves"),
        ("presence-footsteps", "脚步回响", "Presence Footsteps"),
        ("ambientsounds", "环境音效", "Ambient Sounds"),
        ("simple-voice-chat", "简单语音", "Simple Voice Chat"),
        ("open-parties-and-claims", "队伍与领地", "Open Parties and Claims"),
        ("ftb-chunks", "FTB 区块认领", "FTB Chunks"),
        ("ftb-teams", "FTB 队伍", "FTB Teams"),
    };

    private static readonly Dictionary<string, string> ZhBySlug;
    private static readonly (string Slug, string Zh, string En)[] SortedByZhLength;

    /// <summary>
    /// The Table is built from a field initializer, so it is filled before this body runs.
    /// </summary>
    static ModLocalization()
    {
        // Slug lookup ignores case, so "JEI" and "jei" both resolve. The indexer overwrites rather
        // than throwing on a duplicate slug, so a repeated row can never fail this static
        // constructor, which would leave the whole type unusable.
        ZhBySlug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in Table)
        {
            // On a repeated slug the later row's name wins.
            ZhBySlug[row.Slug] = row.Zh;
        }

        // Shortest Chinese name first; in each lookup pass the first
        // matching row wins.
        SortedByZhLength = Table.OrderBy(r => r.Zh.Length).ToArray();
    }

    /// <summary>Chinese display name for a Modrinth project, or null if unlisted.</summary>
    public static string? ChineseName(string? slug)
    {
        // Dictionary lookup throws on a null key, so null and empty must return here first.
        if (string.IsNullOrEmpty(slug))
        {
            return null;
        }
        return ZhBySlug.TryGetValue(slug, out var zh) ? zh : null;
    }

    /// <summary>True when the text contains at least one CJK ideograph.</summary>
    public static bool HasChinese(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        foreach (var c in text)
        {
            // Only the basic CJK Unified Ideographs block counts. Extension A, ideographs stored
            // as surrogate pairs, and full-width punctuation such as "（" are ignored, so a query
            // of only "（）" is not treated as Chinese.
            if (c >= '\u4E00' && c <= '\u9FFF')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// English query term for a Chinese query. Null when the query has no
    /// Chinese or no known mapping, so the caller falls back to the raw
    /// query rather than searching for a blank string.
    /// </summary>
    public static string? ToEnglishQuery(string? chineseQuery)
    {
        if (!HasChinese(chineseQuery))
        {
            return null;
        }
        // The null-forgiving operator is sound because HasChinese returned false for null.
        var trimmed = chineseQuery!.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Exact hit first.
        foreach (var row in SortedByZhLength)
        {
            if (string.Equals(row.Zh, trimmed, StringComparison.Ordinal))
            {
                return row.En;
            }
        }

        // Containment either way: user typed a longer phrase containing the
        // mod name, or typed a shorter fragment of it. Shortest name wins.
        foreach (var row in SortedByZhLength)
        {
            // This pass runs before the phrase pass, so a fragment match always beats a
            // contained-name match.
            if (row.Zh.IndexOf(trimmed, StringComparison.Ordinal) >= 0)
            {
                return row.En;
            }
        }
        // This pass matches a name inside a longer phrase. "钠附加" contains "钠", so it gives
        // "Sodium". A phrase holding several names takes the shortest, so "机械动力：附加教程" gives
        // "Create", not the add-on.
        foreach (var row in SortedByZhLength)
        {
            if (trimmed.IndexOf(row.Zh, StringComparison.Ordinal) >= 0)
            {
                return row.En;
            }
        }

        // Null tells the caller to search with the raw query.
        return null;
    }
}
