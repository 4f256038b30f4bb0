/*
 * Maps typed pinyin or short English words to an emotion and picks an emoji for that emotion.
 * EmotionMapper keeps a forward table (emotion to words) and a reverse table (normalized word to
 * emotion) built once in its static constructor, plus static settings and per-emotion trigger
 * times that every caller shares. A caller turns input into an emotion with GetEmotionFromPinyin,
 * checks IsInCooldown, records the hit with RecordTrigger, and then asks EmotionEmojiSystem for an
 * emoji. Nothing happens until UpdateSettings turns Enabled on, because every entry point checks
 * it first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// Holds the nested EmotionType enum and EmotionMapper and has no members of its own;
    /// EmotionEmojiSystem below keys its emoji table by the same enum.
    /// </summary>
    public class EmotionMappingService
    {
        /// <summary>
        /// 情感类型枚举（英文存储，UI层显示中文）
        /// </summary>
        public enum EmotionType
        {
            #region 扩展情感
            Happy,          // 开心
            Sad,            // 悲伤
            Angry,          // 愤怒
            Surprised,      // 惊讶
            Love,           // 喜爱
            Fear,           // 害怕
            Tired,          // 疲惫
            Positive,       // 赞同
            #endregion

            /// <summary>
            /// Neutral is the fallback that every failed lookup returns, and it never takes part in
            /// the cooldown. It sits between the two groups, so its ordinal is 8.
            /// </summary>
            Neutral,
            #region 扩充情感
            Excited,        // 兴奋
            Calm,           // 平静
            /// <summary>
            /// The static tables give Confused and Nervous no pinyin and no emoji, so lookups
            /// return them only after AddPinyinMapping adds words, and GetEmoji gives the question
            /// mark for them.
            /// </summary>
            Confused,       // 困惑
            Nervous         // 紧张
            #endregion
        }

        /// <summary>
        /// 拼音情感映射器（作为情感检测器）
        /// </summary>
        public class EmotionMapper
        {
            /// <summary>
            /// 拼音情感映射字典
            /// Key: 情感类型, Value: 匹配的拼音列表
            /// </summary>
            public static readonly Dictionary<EmotionType, List<string>> EmotionPinyinMap = new()
            {
                [EmotionType.Happy] = ["kaixin", "gaoxing", "kuaile", "xingfu", "haha", "hehe", "xixi", "wawu", "yeah", "yex", "nice", "good", "happy", "joy", "le", "xi", "huanle", "yukuai", "meiman"],
                [EmotionType.Sad] = ["nanguo", "shangxin", "beishang", "tongku", "ku", "ai", "wu", "meng", "xinlei", "xin sui", "jue wang", "youshang", "sang"],
                [EmotionType.Angry] = ["shengqi", "fennu", "huo", "nu", "hen", "taoyan", "fankui", "ma", "cao", "shit", "wocao", "tamade", "fuck", "anger", "mad"],
                [EmotionType.Surprised] = ["jingya", "wa", "a", "o", "e", "yo", "tian", "mygod", "omg", "wow", "amazing", "unbelievable", "jingxi", "yihan"],
                [EmotionType.Love] = ["xihuan", "ai", "aini", "woaini", "love", "like", "loving", "honey", "darling", "baby", "sweet", "cute", "mua", "qin", "baobei"],
                [EmotionType.Fear] = ["haipa", "pa", "kongju", "danxin", "wei", "wei xian", "scary", "fear", "afraid", "horror"],
                [EmotionType.Tired] = ["lei", "kun", "pilao", "fatigue", "tired", "sleepy", "exhausted", "want sleep", "bu xing le"],
                [EmotionType.Positive] = ["bang", "lihai", "niu", "qiang", "zan", "hao", "excellent", "great", "awesome", "perfect", "cool", "nice", "jia you", "come on", "fighting"],
                [EmotionType.Excited] = ["xingfen", "j dong", "ci ji", "thrilled", "excited", "yay", "wow", "finally", "yes"],
                [EmotionType.Calm] = ["pingjing", "an jing", "calm", "peaceful", "relax", "chill", "easy", "wen", "wen ding"]
            };

            /// <summary>
            /// 反向查找表：拼音 → 情感
            /// </summary>
            private static Dictionary<string, EmotionType> _reverseMap = new();

            // 配置参数
            public static bool Enabled = false;
            /// <summary>
            /// When this is true, short input and long input alike get only an exact reverse-table
            /// lookup, and any miss is Neutral.
            /// </summary>
            public static bool UseExactMatchOnly = false;           // 是否只使用精确匹配
            /// <summary>
            /// Input shorter than this length skips the fuzzy and prefix passes. With 3, "ai" can
            /// only match exactly.
            /// </summary>
            public static int MinMatchLength = 3;                   // 最小匹配长度
            public static bool EnableFuzzyMatch = false;            // 是否启用模糊匹配
            public static bool EnablePrefixMatch = true;            // 是否启用前缀匹配
            /// <summary>
            /// Compared in IsInCooldown against the seconds elapsed since the last RecordTrigger
            /// for the same emotion.
            /// </summary>
            public static double CooldownSeconds = 5;               // 同一种情感冷却时间（秒）

            // 冷却时间记录
            private static readonly ConcurrentDictionary<EmotionType, DateTime> _lastTriggerTimes = new();

            /// <summary>
            /// 静态构造函数：初始化反向映射
            /// </summary>
            static EmotionMapper()
            {
                // Keys are stored without spaces so that "xin sui" is found as "xinsui". The
                // indexer overwrites, so a word listed under two emotions, such as "ai" under Sad
                // and Love or "wow" under Surprised and Excited, keeps only one of them.
                _reverseMap = new Dictionary<string, EmotionType>();
                foreach (var (emotion, pinyins) in EmotionPinyinMap)
                {
                    foreach (var pinyin in pinyins)
                    {
                        _reverseMap[pinyin.Replace(" ", "")] = emotion;
                    }
                }
            }

            /// <summary>
            /// 从配置服务更新设置
            /// </summary>
            public static void UpdateSettings(AppConfigService configService)
            {
                // Copies all six settings at once. Until the first call, Enabled stays false and
                // the mapper yields only Neutral.
                Enabled = configService.GetEmotionDetectionEnabled();
                CooldownSeconds = configService.GetEmotionCooldownSeconds();
                MinMatchLength = configService.GetEmotionMinMatchLength();
                EnableFuzzyMatch = configService.GetEmotionFuzzyMatchEnabled();
                EnablePrefixMatch = configService.GetEmotionPrefixMatchEnabled();
                UseExactMatchOnly = configService.GetEmotionExactMatchOnly();
            }

            /// <summary>
            /// 检查情感是否在冷却中
            /// </summary>
            public static bool IsInCooldown(EmotionType emotion)
            {
                // While detection is off, every emotion reports as cooling down, so callers that
                // gate on this never trigger.
                if (!Enabled) return true;
                if (emotion == EmotionType.Neutral) return false;

                if (!_lastTriggerTimes.TryGetValue(emotion, out var lastTrigger))
                    return false;

                // With CooldownSeconds 5 and the last trigger 3 s ago, 3 < 5 gives true; at 5 s or
                // more it gives false.
                return (DateTime.Now - lastTrigger).TotalSeconds < CooldownSeconds;
            }

            /// <summary>
            /// 记录情感触发时间
            /// </summary>
            public static void RecordTrigger(EmotionType emotion)
            {
                if (!Enabled || emotion == EmotionType.Neutral) return;
                // Overwrites any earlier time, so the cooldown always runs from the latest
                // trigger.
                _lastTriggerTimes.AddOrUpdate(emotion, DateTime.Now, (_, _) => DateTime.Now);
            }

            /// <summary>
            /// 从拼音尝试匹配情感
            /// </summary>
            public static EmotionType GetEmotionFromPinyin(string pinyin)
            {
                if (!Enabled) return EmotionType.Neutral;

                // Input must not be null, or ToLowerInvariant throws. Lowercasing and removing
                // spaces here matches the way keys were normalized, so "Kai Xin" finds "kaixin".
                var cleanPinyin = pinyin.ToLowerInvariant().Replace(" ", "");

                // 检查拼音长度是否符合要求
                if (cleanPinyin.Length < MinMatchLength && !UseExactMatchOnly)
                {
                    // 短拼音只允许精确匹配
                    if (_reverseMap.TryGetValue(cleanPinyin, out var shortEmotion))
                        return shortEmotion;
                    // With MinMatchLength 3, "xy" misses the exact lookup and ends here, even if
                    // some key starts with "xy".
                    return EmotionType.Neutral;
                }

                // 精确匹配
                if (_reverseMap.TryGetValue(cleanPinyin, out var emotion))
                    return emotion;

                // Exact-only mode stops here, so the fuzzy and prefix passes below never run in
                // that mode.
                if (UseExactMatchOnly)
                    return EmotionType.Neutral;

                // 模糊匹配
                if (EnableFuzzyMatch)
                {
                    // The hit with the longest overlap wins, so "shangxinle" finds "shangxin"
                    // (Sad) rather than the short Happy key "xi" inside it; dictionary order only
                    // breaks ties.
                    EmotionType? best = null;
                    var bestLength = -1;
                    foreach (var kvp in _reverseMap)
                    {
                        // Containment counts in both directions, and the overlap is the shorter
                        // length. For example, input "kai" is contained in "kaixin", and
                        // Math.Min(6, 3) gives 3.
                        if ((cleanPinyin.Contains(kvp.Key) || kvp.Key.Contains(cleanPinyin))
                            && Math.Min(kvp.Key.Length, cleanPinyin.Length) > bestLength)
                        {
                            best = kvp.Value;
                            bestLength = Math.Min(kvp.Key.Length, cleanPinyin.Length);
                        }
                    }
                    // If nothing overlaps, the method falls through to the prefix pass when that
                    // pass is enabled.
                    if (best != null)
                        return best.Value;
                }

                // 前缀匹配
                if (EnablePrefixMatch)
                {
                    foreach (var kvp in _reverseMap)
                    {
                        // Here the input must be a prefix of a key, so "kaix" finds "kaixin"
                        // (Happy). The first key in enumeration order that qualifies wins.
                        if (kvp.Key.StartsWith(cleanPinyin))
                            return kvp.Value;
                    }
                }

                return EmotionType.Neutral;
            }

            /// <summary>
            /// 添加自定义拼音映射
            /// </summary>
            public static void AddPinyinMapping(EmotionType emotion, params string[] pinyins)
            {
                // Creates a list for emotions the static table leaves out, such as Neutral,
                // Confused or Nervous.
                if (!EmotionPinyinMap.ContainsKey(emotion))
                {
                    EmotionPinyinMap[emotion] = new List<string>();
                }

                foreach (var pinyin in pinyins)
                {
                    // Unlike the initial entries, new words go into the forward list already
                    // lowercased and without spaces. A word that is already mapped is moved to the
                    // new emotion, because the indexer overwrites. A null entry throws.
                    var cleanPinyin = pinyin.ToLowerInvariant().Replace(" ", "");
                    EmotionPinyinMap[emotion].Add(cleanPinyin);
                    _reverseMap[cleanPinyin] = emotion;
                }
            }

            /// <summary>
            /// 从JSON文件加载映射
            /// </summary>
            public static void LoadFromJson(string jsonPath)
            {
            }
        }
    }

    /// <summary>
    /// 情感Emoji系统（用于表情包触发）
    /// </summary>
    public class EmotionEmojiSystem
    {
        /// <summary>
        /// One shared generator used by GetEmoji whenever the intensity falls outside the list.
        /// </summary>
        private static readonly Random _random = new();

        public static readonly Dictionary<EmotionMappingService.EmotionType, List<string>> EmotionEmojiMap = new()
        {
            [EmotionMappingService.EmotionType.Happy] = ["😊", "😄", "😁", "😂", "🤣", "😆", "🙂"],
            [EmotionMappingService.EmotionType.Sad] = ["😢", "😭", "😔", "😞", "😩", "🥺", "😣"],
            [EmotionMappingService.EmotionType.Angry] = ["😠", "😡", "🤬", "👿", "💢", "😤", "😾"],
            [EmotionMappingService.EmotionType.Surprised] = ["😲", "😯", "🤯", "😱", "😨", "‼️", "⁉️"],
            [EmotionMappingService.EmotionType.Love] = ["❤️", "😍", "🥰", "💕", "😘", "💖", "💘"],
            [EmotionMappingService.EmotionType.Fear] = ["😨", "😰", "😥", "😓", "🙀", "😟", "😬"],
            [EmotionMappingService.EmotionType.Tired] = ["😴", "🥱", "😪", "💤", "🛌", "😫", "😮‍💨"],
            [EmotionMappingService.EmotionType.Positive] = ["👍", "👌", "💪", "🎉", "✨", "⭐", "🏆"],
            [EmotionMappingService.EmotionType.Excited] = ["🤩", "🥳", "🎊", "🔥", "🚀", "⚡", "🌟"],
            [EmotionMappingService.EmotionType.Calm] = ["😌", "🧘", "🌊", "🍃", "🌸", "🕊️", "☮️"],
            [EmotionMappingService.EmotionType.Neutral] = ["😐", "🤔", "👀", "💭", "⚪", "🔘", "▪️"]
        };

        /// <summary>
        /// Intensity is a plain index into the emotion's list. With 7 Happy emoji, 2 returns the
        /// third one, while 7 or -1 returns a random one. Emotions with no entry get the question
        /// mark.
        /// </summary>
        public static string GetEmoji(EmotionMappingService.EmotionType emotion, int intensity = 0)
        {
            if (EmotionEmojiMap.TryGetValue(emotion, out var emojis))
            {
                if (emojis.Count == 0) return "❓";
                if (intensity >= 0 && intensity < emojis.Count)
                    return emojis[intensity];
                return emojis[_random.Next(emojis.Count)];
            }
            return "❓";
        }

        public static string GetEmojiSet(EmotionMappingService.EmotionType emotion)
        {
            if (EmotionEmojiMap.TryGetValue(emotion, out var emojis))
                return string.Join(" ", emojis);
            return "❓";
        }
    }
}
