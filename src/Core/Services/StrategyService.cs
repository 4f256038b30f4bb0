/*
 * Keeps the user's list of emoji strategies and the id of the active one, and stores both as
 * indented JSON in Config/strategies.json under the application's base directory. The constructor
 * loads the file once. After that, every method that changes something edits the in-memory
 * StrategyConfig and writes the whole config back through SaveConfig. Built-in strategies come
 * from a static template list that draws on the static theme table; defaults and missing built-ins
 * are cloned from those templates, and resets copy their fields back. Lookups for display fall
 * back from a strategy's own content to a theme matched by name, and finally to the 可爱 theme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using EmojiTyping.Core.Effects;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services;

public class StrategyService
{
    /// <summary>
    /// Maps each theme name to a list of plain strings; some entries are multi-character sequences
    /// or short phrases, and repeats within a list are kept as written. GetStrategyEmojis and
    /// GetBuiltInThemeEmojis return these list instances directly, so callers receive the shared
    /// lists, not copies.
    /// </summary>
    private static readonly Dictionary<string, List<string>> BuiltInThemes = new()
    {
        ["可爱"] = new()
        {
            "🐱", "🐶", "🐰", "🐻", "🐼", "🐨", "🦊", "🐷", "🐮", "🐵",
            "🐥", "🐣", "🐸", "🦄", "🐧", "🦁", "🐯", "🐹", "🐭", "🦉" },
        ["食物"] = new()
        {
            "🍎", "🍌", "🍇", "🍓", "🍉", "🍑", "🍍", "🥝", "🍒", "🍈",
            "🍕", "🍔", "🍟", "🌭", "🥪", "🌮", "🌯", "🥗", "🍱", "🍣" },
        ["自然"] = new()
        {
            "🌸", "🌺", "🌹", "🌻", "🌼", "🌷", "🌱", "🌿", "☘️", "🍀",
            "🌲", "🌳", "🌴", "🌵", "🌾", "🌊", "☀️", "🌙", "⭐", "🌟" },
        ["庆祝"] = new()
        {
            "🎉", "🎊", "🎁", "🎈", "🎀", "✨", "🎆", "🎇", "🧨", "🎐",
            "🥳", "🤩", "🥰", "😍", "😊", "🤗", "🎂", "🍾" },
        ["爱心"] = new()
            {
               "💕","💖","💗","💓","💘","💝","💞","💟",
  "❤️","🧡","💛","💚","💙","💜","🖤","🤍","🤎","💌","💋","💏"
            },
        ["星空"] = new()
        {
            "⭐", "🌟", "✨", "💫", "☀️", "🌙", "🌞", "🌛",
            "🌜", "🌌", "🌠", "🌃", "🌄", "🌅", "🌆", "🌇",
            "🎆", "🎇", "🌉", "🌁" },
        ["颜文字"] = new()
        {
            "(◕‿◕)♡", "(≧◡≦)", "(๑>ڡ<)☆", "(ง ◕ω◕́)ง✧",
"(๑◕ㅂ◕́)و✧", "(๑°3°๑)", "(｡◕ᴗ-)✧", "(*/ω＼*)",
"(灬ºωº灬)", "(๑◕ω◕́๑)✧",  "(๑ơ ₃ ơ)♥",
"(๑◕́ ₃ ◕๑)", "(๑>﹏<)", "(๑◕ㅂ◕́)و", "(๑◕ㅁ◕́ฅ)",
"(๑òᆺó๑)", "(๑Ő௰Ő๑)",
"(◕‿◕)♡", "(≧◡≦)", "(๑>ڡ<)☆", "(ง ◕ω◕́)ง✧",
"(๑◕ㅂ◕́)و✧", "(๑°3°๑)", "(｡◕ᴗ-)✧", "(*/ω＼*)",
"(灬ºωº灬)", "(๑◕ω◕́๑)✧",  "(๑ơ ₃ ơ)♥",
"(๑◕́ ₃ ◕๑)", "(๑>﹏<)", "(๑◕ㅂ◕́)و", "(๑◕ㅁ◕́ฅ)",
"(๑òᆺó๑)", "(๑Ő௰Ő๑)",
"(◕‿◕)♡", "(≧◡≦)", "(๑>ڡ<)☆", "(ง ◕ω◕́)ง✧",
"(๑◕ㅂ◕́)و✧", "(๑°3°๑)", "(｡◕ᴗ-)✧", "(*/ω＼*)",
"(灬ºωº灬)", "(๑◕ω◕́๑)✧",  "(๑ơ ₃ ơ)♥",
"(๑◕́ ₃ ◕๑)", "(๑>﹏<)", "(๑◕ㅂ◕́)و", "(๑◕ㅁ◕́ฅ)",
"(๑òᆺó๑)", "(๑Ő௰Ő๑)",
"(◕‿◕)♡", "(≧◡≦)", "(๑>ڡ<)☆", "(ง ◕ω◕́)ง✧",
"(๑◕ㅂ◕́)و✧", "(๑°3°๑)", "(｡◕ᴗ-)✧", "(*/ω＼*)",
"(灬ºωº灬)", "(๑◕ω◕́๑)✧",  "(๑ơ ₃ ơ)♥",
"(๑◕́ ₃ ◕๑)", "(๑>﹏<)", "(๑◕ㅂ◕́)و", "(๑◕ㅁ◕́ฅ)",
"(๑òᆺó๑)", "(๑Ő௰Ő๑)",
"(◕‿◕)♡", "(≧◡≦)", "(๑>ڡ<)☆", "(ง ◕ω◕́)ง✧",
"(๑◕ㅂ◕́)و✧", "(๑°3°๑)", "(｡◕ᴗ-)✧", "(*/ω＼*)",
"(灬ºωº灬)", "(๑◕ω◕́๑)✧",  "(๑ơ ₃ ơ)♥",
"(๑◕́ ₃ ◕๑)", "(๑>﹏<)", "(๑◕ㅂ◕́)و", "(๑◕ㅁ◕́ฅ)",
"(๑òᆺó๑)", "(๑Ő௰Ő๑)"


        },
        ["粉红"] = new()
        {
            "💗","🌸","🎀","💖","💕","💓","💘","💝","🦄","🍬",
   "🍧","🍡","🍓","👛","🛍️","👙","🎠","🛁","🦢","🦩",
   "💗🌸","🎀💖","💕🦄","🍓💘","👛💝","🛍️","💓","🎠🍧","🛁🍡","🦢💞","🦩💗",
   "🌸🎀","💖🍬","💘👛","💝🛍️","🌸💖🦄","🎀💗🍓","💕🍬","🍧💘👛","💓🎠","🛍️💝🦢",
   "🛁🍡🦩","💞🌸🎀","🍓💖💕","👛💗🍧","💗🌸🎀🦄","🍓💖🍬💝","👛💕🛍️🎠","🦢🛁🍡","💘💓🌸","💞🍧🦩🍓",
   "🎀💗👛🛍️","🦄💖🍬💝","🌸🎀💕🦢🛁","🍓💘👛🎠","💗🍧🍡🦩","💝💓🛍️🌸🍬","🌸💕✨","💖🎀🦄🌟","🍓🍧🍬💝","👛💄💋🛍️",
   "🛁🌸🕯️💤","👰🤵💐","🎠🎪🎡🍭","🦩🌺🏝️🌴","💖💖💖","🌸🌸🌸🌸","🎀💗🎀💗🎀","🦄✨🦄✨","🍓🍬🍓🍬","💕💞💕💞💕",
   "💗💖💕","🌸🍓🍬🍧","👛🛍️🎀💝","🦢🦩🦄🐷","🎠🛁🛏️"



        },
        ["班味"] = new()
        {
            "班。","不想动。","困。","烦。","又一天。",
            "开会…","饿但不想吃。","只想消失。","啥也没干成。","微笑面对。",
            "明天，还来。","诗和远方","不想说话","坐麻了","水，凉了","眼，花了","听不见",
            "嗯，好的","随便吧","又周一","周五？还早","加班，正常","梦，算了",
            "脑雾弥漫中","眼神已死机","呼吸都在打工","灵魂请假中","在，但不在",
            "人形背景板","好的机器","正在扮演人类","勿扰，已格式化",
            "自动回复：嗯","生命体征平稳",
            "魂在茶水间","我在哪我是谁","本月，还行，没死","等下班的尸体","活着，但没完全",

"脑雾🌫️","魂在茶水间☕👻","自动回复：在💀","电量低...勿扰",
"好的机器🤖","呼吸都累💨","听不见🙉","饿但不想吃🥣➡️🚮","坐麻了","周五？还早📅😪",
"等下班的尸体🧟📥","本月，还行，没死📅✅","勿扰，已格式化🧠📴","活着，但没完全🌱","😐🔁","👻☕","📅💀"

        },
        ["夸夸"] = new()
        {
            "真棒", "👍", "🐮", "o(￣▽￣)ｄ good",

            "无敌", "太厉害了", "天才", "牛", "强", "绝",
            "稳", "绝了", "稳", "优秀", "佩服", "专业",
            "精彩", "楷模", "牛", "强", "太棒了", "好厉害",
            "天花板", "学到了", "美如画", "不愧是你",
            "王者级别", "堪称典范", "令人赞叹", "精准出色",

            // 主播弹幕：可爱卖萌
            "这就叫专业", "眼前一亮", "行云流水", "叹为观止",
            "无可挑剔", "心服口服", "哇塞！闪闪发光✨", "技能点拉满！🎯", "可爱又厉害！（疯狂打call）",
            "今天也是天赋溢出的一天🌼", "优秀到转圈圈～💫", "被惊艳到拍桌！(ﾟ∇ﾟ)",
            "超神发挥", "这是可以夸的吗？太强了", "宇宙级优秀！🚀", "人类高质量表现",
            "这操作，教科书都得更新", "夸夸弹幕已刷屏🎉", "今日份的榜样就是你",
            "优秀本秀！😄", "厉害到词穷", "疯狂为你打Call！📣", "这波操作，行云流水！☁️",
            "今天也是向你学习的一天！📚", "夸夸群群主之位今天属于你！👑",
             "你做得太好了", "为你骄傲！🌷", "每一步都算数，你真棒",
    "今天也闪闪发光呢！🌟", "你的能量超乎想象！💪", "这细节，太用心了",
    "简直是天赋加持", "令人惊艳的才华", "你怎么想到的？太妙了",
    "又一次突破了自己！🚀", "这水平，是来示范的吗", "赏心悦目，看你的成果是一种享受",
    "背后的努力，都被看见了", "不仅做得好，还做得充满创意",
    "你让这件事变得更有价值了", "你的热情，真的能感染人",
    "认真的人，果然会发光。🔆", "可靠如你，总能让人安心",
            "这也太强了", "夸不完，根本夸不完", "你就是奇迹本人"
        },
        ["功德"] = new()
        {
            "功德+1"
        }
    };
    /// <summary>
    /// Templates for the built-in strategies, matched to stored strategies by Id. Each
    /// PlatformEmojis is a ToList copy of its theme, so editing a strategy's list never alters
    /// BuiltInThemes. The order here sets the order of a fresh config and makes the first entry the
    /// default active strategy. Only CloneForEdit copies or copied fields leave this list, through
    /// CreateDefaultConfig, AddMissingBuiltInStrategies and ResetBuiltInStrategy.
    /// </summary>
    private static readonly List<EmojiStrategy> OriginalBuiltInStrategies = new()
    {
        new EmojiStrategy
        {
            // The Id links a stored strategy to its template. If a template's Id changes, saved
            // configs gain a second copy on the next load, and the old entry can no longer be
            // reset.
            Id = "builtin-cute-pets",
            Name = "🐱 可爱萌宠",
            Icon = "🐱",
            EffectType = EmojiEffect.EffectType.Pop,
            Intensity = 100,
            PlatformEmojis = BuiltInThemes["可爱"].ToList(),
            PlatformFolderName = "applemoji",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-sweet-heart",
            Name = "💕 甜蜜爱心",
            Icon = "💕",
            EffectType = EmojiEffect.EffectType.PhysicsPile,
            Intensity = 100,
            PlatformEmojis = BuiltInThemes["爱心"].ToList(),
            PlatformFolderName = "applemoji",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-gentle-fade",
            Name = "🌙 温柔渐隐",
            Icon = "🌙",
            EffectType = EmojiEffect.EffectType.Fade,
            Intensity = 50,
            PlatformEmojis = BuiltInThemes["星空"].ToList(),
            PlatformFolderName = "notoemoji",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-delicious-food",
            Name = "🍕 美食",
            Icon = "🍕",
            EffectType = EmojiEffect.EffectType.Pop,
            Intensity = 100,
            PlatformEmojis = BuiltInThemes["食物"].ToList(),
            PlatformFolderName = "notoemoji",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-pink-world",
            Name = "🦩 粉色火烈鸟",
            Icon = "🦩",
            EffectType = EmojiEffect.EffectType.Firework,
            Intensity = 60,
            PlatformEmojis = BuiltInThemes["粉红"].ToList(),
            PlatformFolderName = "applemoji",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-no-work",
            Name = "😐 不想上班",
            Icon = "😐",
            EffectType = EmojiEffect.EffectType.Pop,
            Intensity = 60,
            PlatformEmojis = BuiltInThemes["班味"].ToList(),
            PlatformFolderName = "applemoji",
            PlatformType = EmojiPlatformType.Apple,
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-praise",
            Name = "👍 夸夸",
            Icon = "👍",
            EffectType = EmojiEffect.EffectType.FullScreenDanmaku,
            Intensity = 100,
            PlatformEmojis = BuiltInThemes["夸夸"].ToList(),
            PlatformFolderName = "applemoji",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-gongde",
            Name = "🙏 功德+1",
            Icon = "🙏",
            EffectType = EmojiEffect.EffectType.MeritWoodenFish,
            Intensity = 100,
            PlatformEmojis = BuiltInThemes["功德"].ToList(),
            PlatformFolderName = "Windows",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-kaomoji",
            Name = "◕‿◕ 颜文字",
            Icon = "♡",
            EffectType = EmojiEffect.EffectType.Slide,
            Intensity = 80,
            PlatformEmojis = BuiltInThemes["颜文字"].ToList(),
            PlatformFolderName = "Windows",
            RenderStyleId = "soft-pink",
            IsBuiltIn = true
        },
        new EmojiStrategy
        {
            Id = "builtin-money",
            Name = "😍 钱雨",
            Icon = "😍",
            EffectType = EmojiEffect.EffectType.FallingLeaf,
            Intensity = 100,
            RenderStyleId = "default",
            ContentMode = EmojiContentMode.Mixed,
            ImageDisplayMode = ImageSizeDisplayMode.ActualSize,
            MaxImageSize = 120,
            EmojiItems = new List<EmojiItem>
            {
                EmojiItem.CreateImage(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageLibrary", "money", "￥.png"),
                    "￥",
                    "png"),
            },
            PlatformEmojis = new List<string>(),
            PlatformFolderName = "Windows",
            IsBuiltIn = true
        },
    };

    /// <summary>
    /// Full path of strategies.json, fixed in the constructor before LoadConfig uses it.
    /// </summary>
    private readonly string _configPath;
    /// <summary>
    /// The one in-memory copy of all strategies and the active id; every public instance method
    /// reads or edits it, and SaveConfig serializes it as a whole.
    /// </summary>
    private StrategyConfig _config;
    // Set when the file failed to load and could not be copied aside either; saves are then
    // skipped for this run so the defaults never overwrite the user's strategies.
    private bool _saveBlocked;

    /// <summary>
    /// Creates the Config folder if needed (CreateDirectory does nothing when it already exists),
    /// then loads, so _config is set before any other member runs.
    /// </summary>
    public StrategyService()
    {
        var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        Directory.CreateDirectory(configDir);
        _configPath = Path.Combine(configDir, "strategies.json");
        LoadConfig();
    }


    /// <summary>
    /// 获取所有策略
    /// </summary>
    public List<EmojiStrategy> GetAllStrategies()
    {
        // Returns the live list, not a copy; changes made to it or its items reach the file only
        // when a later call runs SaveConfig.
        return _config.Strategies;
    }

    /// <summary>
    /// 获取当前激活策略
    /// </summary>
    public EmojiStrategy GetActiveStrategy()
    {
        // An active id that matches nothing, such as one edited by hand in the file, falls back to
        // the first strategy. This needs a non-empty list, which DeleteStrategy protects by
        // refusing to remove the last entry.
        return _config.Strategies.Find(s => s.Id == _config.ActiveStrategyId)
               ?? _config.Strategies[0];
    }

    /// <summary>
    /// 设置激活策略
    /// </summary>
    public void SetActiveStrategy(string strategyId)
    {
        // An unknown id is ignored: the active id stays as it was and nothing is written.
        if (_config.Strategies.Exists(s => s.Id == strategyId))
        {
            _config.ActiveStrategyId = strategyId;
            SaveConfig();
        }
    }

    /// <summary>
    /// 添加新策略
    /// </summary>
    public void AddStrategy(EmojiStrategy strategy)
    {
        // Appended without a duplicate-Id check; the Find-based lookups would then always hit the
        // first of the duplicates.
        _config.Strategies.Add(strategy);
        SaveConfig();
    }

    /// <summary>
    /// 更新策略
    /// </summary>
    public void UpdateStrategy(EmojiStrategy strategy)
    {
        // Stores the caller's instance at the same position; an unknown Id changes nothing and
        // skips the save.
        var index = _config.Strategies.FindIndex(s => s.Id == strategy.Id);
        if (index >= 0)
        {
            _config.Strategies[index] = strategy;
            SaveConfig();
        }
    }

    /// <summary>
    /// 删除策略（禁止删除最后一个策略）
    /// </summary>
    public bool DeleteStrategy(string strategyId)
    {
        var strategy = _config.Strategies.Find(s => s.Id == strategyId);
        // Refuses unknown ids and refuses when only one strategy is left, so the list stays
        // non-empty. Built-ins can be deleted here, but AddMissingBuiltInStrategies appends them
        // again on the next load.
        if (strategy == null || _config.Strategies.Count <= 1)
            return false;

        _config.Strategies.Remove(strategy);

        // 如果删除的是当前激活策略，切换到第一个
        if (_config.ActiveStrategyId == strategyId)
        {
            // Example: with [A, B, C] and B active, deleting B leaves [A, C] and makes A active
            // before the save.
            _config.ActiveStrategyId = _config.Strategies[0].Id;
        }

        SaveConfig();
        return true;
    }

    /// <summary>
    /// 恢复内置策略到原始数据
    /// </summary>
    public void ResetBuiltInStrategy(string strategyId)
    {
        var strategy = _config.Strategies.Find(s => s.Id == strategyId);
        // Only strategies flagged IsBuiltIn can be reset; user strategies and unknown ids return
        // with no change.
        if (strategy == null || !strategy.IsBuiltIn) return;

        // 优先使用代码中的原始数据
        var original = OriginalBuiltInStrategies.FirstOrDefault(s => s.Id == strategy.Id);

        // A built-in whose Id has no matching template is left as it is, and nothing is saved.
        if (original != null)
        {
            // Fields are copied onto the existing object, so its Id, list position and any
            // references held to it stay valid. EmojiItems are cloned item by item and
            // PlatformEmojis is copied with ToList, so later edits do not reach the template.
            strategy.Name = original.Name;
            strategy.Icon = original.Icon;
            strategy.EffectType = original.EffectType;
            strategy.Intensity = original.Intensity;
            strategy.EffectParams = original.EffectParams;
            strategy.RenderStyleId = original.RenderStyleId;
            strategy.EmojiItems = original.EmojiItems.Select(item => item.Clone()).ToList();
            strategy.ContentMode = original.ContentMode;
            strategy.ImageDisplayMode = original.ImageDisplayMode;
            strategy.MaxImageSize = original.MaxImageSize;
            strategy.PlatformType = original.PlatformType;
            strategy.PlatformEmojis = original.PlatformEmojis.ToList();
            strategy.PlatformFolderName = original.PlatformFolderName;
            strategy.IsBuiltIn = true;
            SaveConfig();
        }
    }

    /// <summary>
    /// 修改策略顺序
    /// </summary>
    public void ReorderStrategies(List<EmojiStrategy> newOrder)
    {
        // Stores the caller's list itself. Nothing checks that it holds the same strategies or
        // that it is non-empty, yet GetActiveStrategy needs at least one entry.
        _config.Strategies = newOrder;
        SaveConfig();
    }

    /// <summary>
    /// 获取所有策略并更新IsActive标记
    /// </summary>
    public List<EmojiStrategy> GetStrategiesWithActiveState()
    {
        var activeId = _config.ActiveStrategyId;
        // Writes IsActive onto the stored objects, true only where Id equals the active id, so a
        // flag left over from an earlier call is cleared.
        foreach (var strategy in _config.Strategies) strategy.IsActive = strategy.Id == activeId;
        return _config.Strategies;
    }

    /// <summary>
    /// Text-only lookup. A non-empty own list wins, and a null list counts as empty. Otherwise the
    /// first theme key found in Name is used, and then the 可爱 theme. Example: the money strategy
    /// has an empty PlatformEmojis, and its name "😍 钱雨" contains no key, so it gets the 可爱 list.
    /// </summary>
    public List<string> GetStrategyEmojis(EmojiStrategy strategy)
    {
        // 策略有自己的 Emoji 列表就用
        if (strategy.PlatformEmojis?.Count > 0) return strategy.PlatformEmojis;

        // 否则根据策略名称匹配内置主题
        foreach (var kvp in BuiltInThemes)
            if (strategy.Name.Contains(kvp.Key))
                return kvp.Value;

        // 默认返回可爱萌宠
        return BuiltInThemes["可爱"];
    }

    /// <summary>
    /// Each PlatformEmojis string becomes a text item, followed by only the Image-type entries of
    /// EmojiItems; entries of any other type there are dropped. For the money strategy this gives
    /// just its single ￥.png image item.
    /// </summary>
    public List<EmojiItem> GetStrategyEmojiItems(EmojiStrategy strategy)
    {
        var items = new List<EmojiItem>();

        if (strategy.PlatformEmojis != null && strategy.PlatformEmojis.Count > 0)
            items.AddRange(strategy.PlatformEmojis.Select(text => EmojiItem.CreateText(text)));

        if (strategy.EmojiItems != null && strategy.EmojiItems.Count > 0)
            items.AddRange(strategy.EmojiItems.Where(item => item.Type == EmojiItemType.Image));

        // The name-matching fallback runs only when both sources gave nothing. Unlike
        // GetStrategyEmojis, it always builds new item lists.
        if (items.Count == 0)
        {
            foreach (var kvp in BuiltInThemes)
                if (strategy.Name.Contains(kvp.Key))
                    return kvp.Value.Select(text => EmojiItem.CreateText(text)).ToList();

            return BuiltInThemes["可爱"].Select(text => EmojiItem.CreateText(text)).ToList();
        }

        return items;
    }

    /// <summary>
    /// 获取内置主题名称列表
    /// </summary>
    public static List<string> GetBuiltInThemeNames()
    {
        // Returns a new list of the keys, so callers can change it without touching the table.
        return BuiltInThemes.Keys.ToList();
    }

    public static List<string> GetBuiltInThemeEmojis(string themeName)
    {
        // An unknown theme name gives the 可爱 list rather than null or an exception.
        if (!BuiltInThemes.TryGetValue(themeName, out var theme))
            return BuiltInThemes["可爱"];

        return theme;
    }

    /// <summary>
    /// Called once, from the constructor. Reading, deserializing and adding missing built-ins all
    /// sit inside the try, so an error in AddMissingBuiltInStrategies also ends in the defaults.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var json = File.ReadAllText(_configPath);
                // A file that deserializes to null falls back to the defaults. Any read or parse
                // error is handled by the catch below, which uses the defaults without writing
                // them and first keeps a copy of the file as strategies.json.bak; if even the copy
                // fails (e.g. the file is locked), nothing is saved this run, so the file survives.
                _config = JsonSerializer.Deserialize<StrategyConfig>(json, new JsonSerializerOptions { IncludeFields = true }) ?? CreateDefaultConfig();
                // 兼容旧版：为缺少新内置策略的用户补充
                AddMissingBuiltInStrategies();
            }
            else
            {
                // On first run the defaults are written at once, so the file exists for later
                // loads.
                _config = CreateDefaultConfig();
                SaveConfig();
            }
        }
        catch (Exception)
        {
            _config = CreateDefaultConfig();
            // Overwrites any earlier strategies.json.bak, so only the most recent unreadable file
            // is kept.
            try { File.Copy(_configPath, _configPath + ".bak", true); }
            catch (Exception) { _saveBlocked = true; }
        }
    }

    /// <summary>
    /// 如果用户配置中缺少某些新内置策略，则补充上去（只补缺少的）
    /// </summary>
    private void AddMissingBuiltInStrategies()
    {
        var changed = false;
        // Only strategies flagged IsBuiltIn count here; a user strategy that uses a built-in Id
        // does not stop that template from being appended beside it.
        var existingBuiltInIds = _config.Strategies
            .Where(s => s.IsBuiltIn)
            .Select(s => s.Id)
            .ToHashSet();

        // 补充缺少的内置策略
        foreach (var original in OriginalBuiltInStrategies)
        {
            if (!existingBuiltInIds.Contains(original.Id))
            {
                // Missing templates are appended at the end as clones, so the user's order is
                // kept; a single save after the loop covers all additions.
                var clone = original.CloneForEdit();
                clone.IsBuiltIn = true;
                _config.Strategies.Add(clone);
                changed = true;
            }
        }

        if (changed) SaveConfig();
    }

    private void SaveConfig()
    {
        // Every method that changes the config ends here; while saves are blocked, changes live
        // only in memory until the process ends.
        if (_saveBlocked) return;
        try
        {
            // IncludeFields matches the options used when loading. The relaxed encoder writes
            // emoji and Chinese text as they are rather than as escape sequences.
            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions
            {
                WriteIndented = true,
                IncludeFields = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            // Write errors are swallowed, so after a failed save memory and file disagree and the
            // caller is not told.
            File.WriteAllText(_configPath, json);
        }
        catch (Exception)
        {
        }
    }

    private StrategyConfig CreateDefaultConfig()
    {
        var config = new StrategyConfig();
        var builtInStrategies = new List<EmojiStrategy>();

        foreach (var s in OriginalBuiltInStrategies)
        {
            // Each template is cloned and flagged built-in; the first one, builtin-cute-pets,
            // becomes the active strategy.
            var clone = s.CloneForEdit();
            clone.IsBuiltIn = true;
            builtInStrategies.Add(clone);
        }

        config.Strategies = builtInStrategies;
        config.ActiveStrategyId = builtInStrategies[0].Id;
        return config;
    }
}
