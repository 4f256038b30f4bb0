/*
 * Describes the emoji effects through a catalog of effect entries, the effect and firework-pattern
 * enums and firework burst event data, and builds the blackhole animation. The catalog list is
 * rebuilt on every call. Lookup searches it and makes a placeholder entry when a type is missing.
 * Blackhole emojis share one static target point under a lock: the first emoji to start while none
 * are active picks a random X at the top edge of the primary screen, and later ones reuse it. Each
 * storyboard's Completed handler lowers the active count, and when it reaches zero the point is
 * cleared so the next round picks a new spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Helpers;
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Effects
{
    public partial class EmojiEffect
    {
        /// <summary>
        /// One static instance shared by every EmojiEffect, used both for per-emoji randomness and
        /// for choosing the shared blackhole target.
        /// </summary>
        private static readonly Random Random = new Random();
        
        // 黑洞对象的动态靶心坐标系统（黑洞动态追踪）
        private static double _blackholeScreenX = double.NaN;
        /// <summary>
        /// NaN in these coordinates means no target has been chosen yet. CreateBlackholeAnimation
        /// treats NaN in X as a signal to pick a new point.
        /// </summary>
        private static double _blackholeScreenY = double.NaN;
        /// <summary>
        /// Counts blackhole animations that have been built but whose storyboards have not yet
        /// raised Completed. It goes up when an animation is built and down only in the Completed
        /// handler.
        /// </summary>
        private static int _activeBlackholeEmojis = 0;
        /// <summary>
        /// Guards the counter and both target coordinates together, so reading the point and
        /// incrementing the count happen as one step.
        /// </summary>
        private static readonly object _blackholeLock = new object();
        
        // 烟花集群阻尼系统
        private static DateTime _lastBurstTime = DateTime.MinValue;

        /// <summary>
        /// Plain data carrier with settable properties; nothing here checks or fills them.
        /// </summary>
        public class FireworkBurstEventArgs : EventArgs
        {
            public Point BurstPosition { get; set; }
            public Point ScreenPosition { get; set; }
            public FrameworkElement Target { get; set; } // 炸开要移除的元素
            public EmojiEffect SourceEffect { get; set; } // 触发来源的表情特效
            public FireworkPattern Pattern { get; set; } // 神级烟花：指派花样
            public double RiseHeight { get; set; } // 神级烟花：指派扬升高度
        }

        public Color Color { get; set; } = Colors.White;
        public double FontSizeMin { get; set; } = 16;
        public double FontSizeMax { get; set; } = 32;
        public double ImageSizeMin { get; set; } = 32;
        public double ImageSizeMax { get; set; } = 80;
        /// <summary>
        /// Callers still using this property get a build warning pointing them to the min/max pair.
        /// </summary>
        [Obsolete("Use ImageSizeMin/ImageSizeMax instead")]
        public double MaxImageSize { get; set; } = 120;
        public EffectParams Params { get; set; } = new EffectParams();
        
        // 默认表情列表用于随机选取
        private static readonly string[] DefaultEmojis = new string[] 
        { "😀", "😃", "😄", "😁", "😆", "😅", "😂", "🤣", "😊", "😇", "🙂", "🙃", "😉", "😌", "😍", "🥰", "😘", "😗", "😙", "😚", "😋" , "😛" , "😝" , "😜" , "🤪" , "🤨" , "🧐" , "🤓" , "😎" , "🤩" , "🥳" , "😏" , "😒" , "😞" , "😔" , "😟" , "😕" , "🙁" , "☹️" , "😣" , "😖" , "😫" , "😩" , "🥺" , "😢" , "😭" , "😤" , "😠" , "😡" , "🤬" };

        // 获取所有特效信息
        public static List<EffectInfo> GetAllEffectInfos()
        {
            // A fresh list is built on every call, so a caller can change its copy without
            // affecting anyone else. Not every EffectType has an entry: RealBlackhole,
            // FireworkSphereBurst and FireworkRibbon are absent.
            return new List<EffectInfo>
            {
                new EffectInfo { Type = EffectType.Pop, Icon = "🎈", Name = "弹跳", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Float, Icon = "🎐", Name = "飘浮", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Spiral, Icon = "🌀", Name = "螺旋", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Firework, Icon = "🎆", Name = "烟花", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Heartbeat, Icon = "💗", Name = "心跳", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Bounce, Icon = "⚡", Name = "反弹", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Wave, Icon = "🌊", Name = "波浪", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Fade, Icon = "✨", Name = "渐隐", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Zoom, Icon = "🔍", Name = "缩放闪现", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Slide, Icon = "📤", Name = "滑入", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Danmaku, Icon = "📜", Name = "弹幕", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Tornado, Icon = "🌪️", Name = "龙卷风", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Flip3D, Icon = "🔄", Name = "3D翻转", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Vortex, Icon = "🌀", Name = "漩涡吸入", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.Blackhole, Icon = "🕳️", Name = "未知黑洞", Category = EffectCategory.Normal },
                
                // 特殊特效
                new EffectInfo { Type = EffectType.PhysicsPile, Icon = "🧱", Name = "物理堆积", Category = EffectCategory.Special },
                new EffectInfo { Type = EffectType.FullScreenDanmaku, Icon = "📺", Name = "全屏弹幕", Category = EffectCategory.Special },
                new EffectInfo { Type = EffectType.FallingLeaf, Icon = "🍂", Name = "落叶", Category = EffectCategory.Special },
                new EffectInfo { Type = EffectType.MeritWoodenFish, Icon = "+1", Name = "功德木鱼", Category = EffectCategory.Special },
                new EffectInfo { Type = EffectType.Starry, Icon = "⭐", Name = "闪烁星空", Category = EffectCategory.Normal },
                new EffectInfo { Type = EffectType.BouncingHop, Icon = "🐰", Name = "跳动", Category = EffectCategory.Special },
            };
        }

        // 根据类型获取特效信息
        public static EffectInfo GetEffectInfo(EffectType type)
        {
            // Linear search over a newly built list. Each listed type appears once, so the first
            // match is the only match.
            var info = GetAllEffectInfos().FirstOrDefault(e => e.Type == type);
            if (info == null)
            {
                // Fallback for types missing from the catalog. For example, RealBlackhole yields
                // Icon "🎈", Name "RealBlackhole", and Category left at its default value.
                info = new EffectInfo { Type = type, Icon = "🎈", Name = type.ToString() };
            }
            return info;
        }

        // 特效信息（用于列表显示）
        public class EffectInfo
        {
            public EffectType Type { get; set; }
            public string Icon { get; set; }
            public string Name { get; set; }
            public EffectCategory Category { get; set; }
            /// <summary>
            /// Casts the enum, so the value follows declaration order in EffectType: Pop is 0,
            /// Blackhole is 14, RealBlackhole is 15 and PhysicsPile is 16. Inserting or reordering
            /// members shifts every later Index.
            /// </summary>
            public int Index => (int)Type;
            /// <summary>
            /// Joins icon and name with one space, for example "🎈 弹跳"; ToString returns the same
            /// text so list controls show it.
            /// </summary>
            public string DisplayText => Icon + " " + Name;

            public override string ToString()
            {
                return DisplayText;
            }
        }

        // 黑洞效果：表情先向外弹出，再旋转着被吸入屏幕顶端的黑洞
        private void CreateBlackholeAnimation(Storyboard storyboard, FrameworkElement target)
        {
            // 获取动态黑洞靶心（实现黑洞动态追踪系统）
            double targetX;
            // Both are read inside the lock so this emoji aims at the same point as the other
            // active ones.
            double targetY;
            
            lock (_blackholeLock)
            {
                // 如果没有激活的特效，将新黑洞锁定在随机X，贴近屏幕最顶端
                if (_activeBlackholeEmojis == 0 || double.IsNaN(_blackholeScreenX))
                {
                    // The target X is drawn from zero up to the full primary screen width, and Y
                    // is pinned to the top edge.
                    double screenW = SystemParameters.PrimaryScreenWidth;
                    _blackholeScreenX = Random.NextDouble() * screenW;
                    _blackholeScreenY = 0;
                }
                targetX = _blackholeScreenX;
                targetY = _blackholeScreenY;
                // Paired with the decrement in the Completed handler below; until that handler
                // runs, this emoji keeps the shared point alive.
                _activeBlackholeEmojis++;
            }
            
            // Turns the shared point into an offset from this effect's Position, which the
            // translate transform animates toward. For example, a target of (500, 0) and a
            // Position of (300, 400) give (200, -400).
            double localTargetX = targetX - Position.X;
            double localTargetY = targetY - Position.Y;
            
            // 随机初始外部弹出位置（全方位随机弹出）
            double anglePop = Random.NextDouble() * Math.PI * 2;
            // Random.Next(80) adds 0 to 79 to the minimum, and the sum is scaled by 1.6. The pop
            // distance therefore ranges from 1.6 × min up to 1.6 × (min + 79).
            double distPop = (AnimationConstants.BLACKHOLE_POP_MIN + Random.Next(80)) * 1.6; // 提升弹射初始高度与外围偏移，拉开落点距离
            double popX = Math.Cos(anglePop) * distPop;
            // Polar-to-Cartesian conversion. WPF's y axis points down, so a positive sine pushes
            // the pop point downward.
            double popY = Math.Sin(anglePop) * distPop;
            
            // 吸入期间的最大缩小比例（随机变小程度）
            double maxPinch = 0.8 + Random.NextDouble() * 0.5; // 0.8~1.3 范围
            
            // 计算从弹出点指向黑洞的方向角
            double impactX = localTargetX - popX;
            // The vector from the pop point to the target; later easing moves the emoji along it.
            double impactY = localTargetY - popY;
            // Converts Atan2 to degrees and adds 90 so that a flight straight up gives 0. For
            // example, an impact of (0, -100) gives atan2 of -90°, plus 90, which is 0. A flight
            // to the right, (100, 0), gives 90.
            double catapultAngle = (Math.Atan2(impactY, impactX) * 180 / Math.PI) + 90;
            
            // 1. 基础变换容器
            // Transform 0: 按飞行方向的反向旋转
            // Transform 1: 吸入阶段的 ScaleX/ScaleY 拉伸
            // Transform 2: 按飞行方向旋转（Transform 0 的镜像）
            // Transform 3: 全程螺旋转动
            // Transform 4: 全局动态偏移 (X, Y)
            var transformGroup = new TransformGroup();
            // The rotations at index 0 and index 2 cancel each other and wrap the scale at index
            // 1. This aims the ScaleY stretch along the flight direction instead of the screen's
            // vertical axis. The spin at index 3 is applied after that stretch.
            transformGroup.Children.Add(new RotateTransform(-catapultAngle));
            // Starts at zero size, so the emoji is invisible until pinch1 and shock1 grow it.
            transformGroup.Children.Add(new ScaleTransform(0, 0));
            transformGroup.Children.Add(new RotateTransform(catapultAngle));
            transformGroup.Children.Add(new RotateTransform());
            transformGroup.Children.Add(new TranslateTransform());

            target.RenderTransform = transformGroup;
            // Centering the origin makes every rotation and scale in the group pivot on the
            // element's middle, since the transforms themselves carry no center.
            target.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            
            // 计算旋转圈数（随机1-3次，取偶数整轮）
            int rounds = (int)Math.Ceiling(1 + (Random.NextDouble() * 2)); 
            // 1 + NextDouble × 2 lies in [1, 3), and Ceiling gives 2 or 3 (1 only on an exact
            // zero). Odd counts are bumped up, so rounds ends as 2 or 4. For example, 0.3 gives
            // 1.6, which becomes 2 and then 720°; 0.7 gives 2.4, which becomes 3, then 4, then
            // 1440°.
            if (rounds % 2 != 0) rounds += 1; // 1次 -> 2次, 3次 -> 4次
            double finalWhirlAngle = rounds * 360; // 已经是 360 的倍数
            
            // 随机在正向（顺时针）或反向（逆时针）旋转
            int direction = Random.Next(2) == 0 ? 1 : -1;
            finalWhirlAngle *= direction;
            
            // 时间分配：弹出阶段（38%）、吸入阶段（62%）
            double popPhase     = Duration * 0.38;
            // The two phases add up to the full Duration, so the landing animations finish exactly
            // at its end. For a 2 s Duration, the pop takes 0.76 s and the approach 1.24 s.
            double approachPhase = Duration * 0.62;

            // ==========================================
            // 组合动画时间线
            // ==========================================

            // 动画阶段 A: 弹出，随后加速飞向黑洞
            var outX = new DoubleAnimation { Duration = TimeSpan.FromSeconds(popPhase), From = 0, To = popX, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            // From repeats the pop end value, so the hand-off at popPhase has no jump. EaseIn
            // speeds the emoji up as it nears the hole.
            var outXLand = new DoubleAnimation { Duration = TimeSpan.FromSeconds(approachPhase), BeginTime = TimeSpan.FromSeconds(popPhase), From = popX, To = localTargetX, EasingFunction = new PowerEase { Power = 2.5, EasingMode = EasingMode.EaseIn } };

            var outY = new DoubleAnimation { Duration = TimeSpan.FromSeconds(popPhase), From = 0, To = popY, EasingFunction = new PowerEase { Power = 1.5, EasingMode = EasingMode.EaseOut } };
            // Y uses power 3 while X uses 2.5, so the two axes accelerate at different rates and
            // the approach path curves instead of running straight.
            var outYLand = new DoubleAnimation { Duration = TimeSpan.FromSeconds(approachPhase), BeginTime = TimeSpan.FromSeconds(popPhase), From = popY, To = localTargetY, EasingFunction = new PowerEase { Power = 3, EasingMode = EasingMode.EaseIn } };
            
            // 全程螺旋转动：从0开始一气呵成贯穿弹出和吸入阶段
            var spinFull = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.9), 
                From = 0, 
                To = finalWhirlAngle, 
                EasingFunction = new PowerEase { Power = 4, EasingMode = EasingMode.EaseOut } 
            };
            
            // 宽度：出现时 0 -> maxPinch
            var pinch1 = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.08), 
                From = 0, 
                To = maxPinch, 
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } 
            };
            
            // 宽度维持 maxPinch
            var holdPinch = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.72), 
                BeginTime = TimeSpan.FromSeconds(Duration * 0.08), 
                From = maxPinch, 
                To = maxPinch, 
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } 
            };

            // 加速被卷入黑洞，宽度收缩为 0
            var enterPinch = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.2), 
                BeginTime = TimeSpan.FromSeconds(Duration * 0.8), 
                From = maxPinch, 
                To = 0, 
                EasingFunction = new PowerEase { Power = 2, EasingMode = EasingMode.EaseIn } 
            };
            
            // 高度：0 -> maxPinch -> maxPinch * 2.5 -> 0，被拉长后吸入
            var shock1 = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.08), 
                From = 0, 
                To = maxPinch, 
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } 
            };
            
            // ScaleY keeps growing from maxPinch to 2.5 × maxPinch while ScaleX holds steady,
            // stretching the emoji along the flight axis before it is swallowed. For example, with
            // maxPinch at 1.0 the peak is 2.5.
            var shock2 = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.72), 
                BeginTime = TimeSpan.FromSeconds(Duration * 0.08), 
                From = maxPinch, 
                To = maxPinch * 2.5, 
                EasingFunction = new PowerEase { Power = 3, EasingMode = EasingMode.EaseIn } 
            };
            
            // Starts at 0.8 × Duration, the same moment as enterPinch, so both axes collapse to
            // zero together at the end.
            var shock3 = new DoubleAnimation { 
                Duration = TimeSpan.FromSeconds(Duration * 0.2), 
                BeginTime = TimeSpan.FromSeconds(Duration * 0.8), 
                From = maxPinch * 2.5, 
                To = 0, 
                EasingFunction = new PowerEase { Power = 2, EasingMode = EasingMode.EaseIn } 
            };
            
            // 透明度：结尾0.25的时间内淡出消失
            var opacityOut = new DoubleAnimation 
            { 
                Duration = TimeSpan.FromSeconds(Duration * 0.25),
                BeginTime = TimeSpan.FromSeconds(Duration * 0.75),
                From = 1, 
                To = 0, 
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // 绑定动画属性
            Storyboard.SetTarget(outX, target); Storyboard.SetTargetProperty(outX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[4].(TranslateTransform.X)"));
            // Both X animations target the translate transform at index 4. Indices in these paths
            // must match the order children were added above.
            Storyboard.SetTarget(outXLand, target); Storyboard.SetTargetProperty(outXLand, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[4].(TranslateTransform.X)"));
            Storyboard.SetTarget(outY, target); Storyboard.SetTargetProperty(outY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[4].(TranslateTransform.Y)"));
            Storyboard.SetTarget(outYLand, target); Storyboard.SetTargetProperty(outYLand, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[4].(TranslateTransform.Y)"));
            Storyboard.SetTarget(spinFull, target); Storyboard.SetTargetProperty(spinFull, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            
            Storyboard.SetTarget(pinch1, target); Storyboard.SetTargetProperty(pinch1, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleX)"));
            Storyboard.SetTarget(holdPinch, target); Storyboard.SetTargetProperty(holdPinch, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleX)"));
            Storyboard.SetTarget(enterPinch, target); Storyboard.SetTargetProperty(enterPinch, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleX)"));
            
            Storyboard.SetTarget(shock1, target); Storyboard.SetTargetProperty(shock1, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleY)"));
            Storyboard.SetTarget(shock2, target); Storyboard.SetTargetProperty(shock2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleY)"));
            Storyboard.SetTarget(shock3, target); Storyboard.SetTargetProperty(shock3, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleY)"));
            
            // Opacity is untouched until 0.75 × Duration, so the element keeps its own value until
            // the fade starts.
            Storyboard.SetTarget(opacityOut, target); Storyboard.SetTargetProperty(opacityOut, new PropertyPath("Opacity"));

            // 本次动画完成后，释放靶心锁
            storyboard.Completed += (s, e) => {
                // Raised when the whole passed-in storyboard finishes, not only the timelines
                // added here.
                lock (_blackholeLock)
                {
                    _activeBlackholeEmojis--;
                    // When the last active emoji completes, both coordinates go back to NaN, so
                    // the next blackhole emoji chooses a fresh random X.
                    if (_activeBlackholeEmojis <= 0)
                    {
                        // 所有活动特效都结束，清空锁点，准备下一轮随机位置
                        _blackholeScreenX = double.NaN;
                        _blackholeScreenY = double.NaN;
                    }
                }
            };

            // 注入 storyboard
            storyboard.Children.Add(outX);
            // Each property's animations are added in phase order, and each one's From equals the
            // previous one's To.
            storyboard.Children.Add(outXLand);
            storyboard.Children.Add(outY);
            storyboard.Children.Add(outYLand);
            storyboard.Children.Add(spinFull);
            
            storyboard.Children.Add(pinch1);
            storyboard.Children.Add(holdPinch);
            storyboard.Children.Add(enterPinch);
            storyboard.Children.Add(shock1);
            storyboard.Children.Add(shock2);
            storyboard.Children.Add(shock3);
            storyboard.Children.Add(opacityOut);
        }

        // 特效类型枚举
        public enum EffectType
        {
            /// <summary>
            /// Declaration order drives EffectInfo.Index, so new members appended at the end keep
            /// existing indices stable.
            /// </summary>
            Pop,        // 弹跳
            Float,      // 飘浮
            Spiral,     // 螺旋
            Firework,   // 烟花
            Heartbeat,  // 心跳
            Bounce,     // 反弹
            Wave,       // 波浪
            Fade,       // 渐隐
            Zoom,       // 缩放闪现
            Slide,      // 滑入
            Danmaku,    // 弹幕
            Tornado,    // 龙卷风
            Flip3D,     // 3D翻转
            Vortex,     // 漩涡吸入
            Blackhole,  // 未知黑洞
            /// <summary>
            /// Has no entry in GetAllEffectInfos, so GetEffectInfo returns the placeholder for it.
            /// </summary>
            RealBlackhole,
            
            // 特殊特效
            PhysicsPile,      // 物理堆积
            FullScreenDanmaku,// 全屏弹幕
            FallingLeaf,      // 落叶
            MeritWoodenFish,  // 功德木鱼
            Starry,           // 闪烁星空
            
            /// <summary>
            /// These two have no catalog entry either and resolve to placeholders in GetEffectInfo.
            /// </summary>
            FireworkSphereBurst,
            FireworkRibbon,
            BouncingHop // 跳动
        }

        // 烟花花样类型枚举
        public enum FireworkPattern
        {
            /// <summary>
            /// Values of this enum are carried in FireworkBurstEventArgs.Pattern.
            /// </summary>
            Chrysanthemum, // 菊花
            Peony,         // 牡丹
            Willow,        // 柳树
            StarBurst,     // 星爆
            Ring,          // 环形
            Palm,          // 棕榈树
            Crossette,     // 十字裂开
        }
    }
}
