/*
 * Splits a stream of typed letters into short segments and raises an event for each one, using a
 * heuristic check of whether the buffered letters look like pinyin. Segmenter keeps lowercase
 * letters in a buffer. It ends a segment on a non-letter key, at eight letters, after two idle
 * seconds or on ForceComplete. It also ends one as soon as the buffer looks like pinyin and
 * EmotionMappingService.EmotionMapper maps it to a non-Neutral emotion. PinyinDetector is
 * stateless and checks only the ending and a few forbidden substrings, not full syllable
 * structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 智能拼音检测与分词系统
    /// </summary>
    public class SmartPinyinSegmenter
    {
        /// <summary>
        /// 拼音检测器 - 实时检测当前输入是否满足拼音规则
        /// </summary>
        public class PinyinDetector
        {
            // 所有有效的拼音声母
            private static readonly HashSet<string> ValidInitials = new HashSet<string>
            {
                "b", "p", "m", "f", "d", "t", "n", "l", "g", "k", "h",
                "j", "q", "x", "zh", "ch", "sh", "r", "z", "c", "s", "y", "w"
            };

            // 所有有效的拼音韵母
            private static readonly HashSet<string> ValidFinals = new HashSet<string>
            {
                "a", "o", "e", "i", "u", "v", "ai", "ei", "ao", "ou", "an", "en", "in", "un",
                "ang", "eng", "ing", "ong", "ia", "ie", "iao", "iu", "ian", "iang", "iong",
                "ua", "uo", "uai", "ui", "uan", "uang", "ueng", "ve", "van", "vn"
            };

            /// <summary>
            /// 判断当前缓冲文本是否可能构成有效拼音
            /// </summary>
            public static bool IsLikelyPinyin(string text)
            {
                // Example: "shuang" passes the length and pattern checks and ends with "uang", so
                // it is accepted. Any text longer than six letters is rejected, whatever it
                // contains.
                if (string.IsNullOrEmpty(text))
                    return false;

                // 拼音最大长度约6个字符（如"shuang"）
                if (text.Length > 6)
                    return false;

                // 快速排除：包含明显不可能的组合
                if (HasInvalidCombination(text))
                    return false;

                // 检查是否以有效韵母结尾
                return EndsWithValidFinal(text);
            }

            /// <summary>
            /// Only the suffix is tested, so "hello" passes because it ends with "o", while "abc"
            /// fails because no final ends in c. Matching is case-sensitive against lowercase
            /// finals, and Segmenter lowercases input before calling.
            /// </summary>
            private static bool EndsWithValidFinal(string text)
            {
                // 按长度排序，优先匹配长韵母
                var sortedFinals = ValidFinals.OrderByDescending(f => f.Length);
                foreach (var final in sortedFinals)
                {
                    if (text.EndsWith(final))
                        return true;
                }
                return false;
            }

            private static bool HasInvalidCombination(string text)
            {
                // 这些组合在英文中常见，但拼音中不存在
                string[] invalidPatterns = { "bbb", "ppp", "mmm", "fff", "aaa", "eee", "iii", "ooo", "uuu", "vvv",
                                             "cg", "gc", "qk", "kq", "zv", "vz", "jq", "qj" };
                // A match anywhere in the text rejects it; for example, "jqa" contains "jq".
                return invalidPatterns.Any(p => text.Contains(p));
            }
        }

        /// <summary>
        /// 智能分词器 - 将连续输入分割为有意义的情绪词组
        /// </summary>
        public class Segmenter
        {
            private StringBuilder _buffer = new StringBuilder();
            private DispatcherTimer _timeoutTimer;
            /// <summary>
            /// The minimum only gates emission in CompleteSegment. Because PinyinDetector rejects
            /// anything over six letters, a seven-letter buffer can end only through the
            /// eight-letter limit, a timeout or a non-letter.
            /// </summary>
            private int _minSegmentLength = 2; // 最小拼音长度（如qi, nu, kl等）
            private int _maxSegmentLength = 8; // 最大拼音长度

            /// <summary>
            /// 当分词完成时触发
            /// </summary>
            public event Action<string> OnSegmentComplete;

            public Segmenter()
            {
                // DispatcherTimer ticks on the dispatcher of the thread that constructs the
                // Segmenter, so OnTimeout and the event it raises run on that thread.
                _timeoutTimer = new DispatcherTimer();
                _timeoutTimer.Interval = TimeSpan.FromMilliseconds(2000); // 2秒超时
                _timeoutTimer.Tick += OnTimeout;
            }

            /// <summary>
            /// 添加新字符到缓冲区
            /// </summary>
            public void AddChar(char c)
            {
                c = char.ToLower(c);

                // Non-letters such as space or punctuation are never buffered; they only close the
                // current segment.
                if (!char.IsLetter(c))
                {
                    // 非字母字符，立即分词
                    CompleteSegment();
                    return;
                }

                _buffer.Append(c);
                // Stop followed by Start restarts the two-second countdown, so the timeout
                // measures idle time since the last letter.
                _timeoutTimer.Stop();
                _timeoutTimer.Start();

                // 实时检测：当前输入是否构成完整的有效拼音
                string current = _buffer.ToString();

                // 情况1：长度达到最大值
                if (current.Length >= _maxSegmentLength)
                {
                    // 超过最大长度，强制分词
                    CompleteSegment();
                    return;
                }

                // 情况2：检测到完整的有效拼音且长度达到最小值
                if (current.Length >= EmotionMappingService.EmotionMapper.MinMatchLength &&
                    SmartPinyinSegmenter.PinyinDetector.IsLikelyPinyin(current) &&
                    EmotionMappingService.EmotionMapper.GetEmotionFromPinyin(current) != EmotionMappingService.EmotionType.Neutral)
                {
                    // 立即触发分词
                    CompleteSegment();
                }
            }

            /// <summary>
            /// 处理退格
            /// </summary>
            public void DeleteChar()
            {
                // Backspace on an empty buffer is ignored and does not restart the timer. A
                // deletion does not re-run the pinyin check.
                if (_buffer.Length > 0)
                {
                    _buffer.Remove(_buffer.Length - 1, 1);
                    _timeoutTimer.Stop();
                    _timeoutTimer.Start();
                }
            }

            /// <summary>
            /// 超时处理
            /// </summary>
            private void OnTimeout(object sender, EventArgs e)
            {
                CompleteSegment();
            }

            /// <summary>
            /// 完成当前段落的分词
            /// </summary>
            private void CompleteSegment()
            {
                // A one-letter buffer is dropped without raising the event. In every case the
                // buffer is cleared and the timer stopped, so the next letter starts a fresh
                // segment.
                if (_buffer.Length >= _minSegmentLength)
                {
                    string segment = _buffer.ToString();
                    OnSegmentComplete?.Invoke(segment);
                }

                _buffer.Clear();
                _timeoutTimer.Stop();
            }

            /// <summary>
            /// 强制完成当前分词
            /// </summary>
            public void ForceComplete()
            {
                CompleteSegment();
            }
        }
    }
}
