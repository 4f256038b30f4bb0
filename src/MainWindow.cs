/*
 * Builds three effect previews on the shared _previewCanvas: a hopping emoji trailed by smaller
 * copies, a still wooden-fish scene with a hammer and a "+1" label, and a firework emoji that
 * rises, swells and fades. The two animated previews add their text blocks to _previewEmojiTexts,
 * keep their single storyboard in _currentPreviewStoryboards and route its Completed event to
 * OnPreviewAnimationCompleted. The fish scene creates no storyboard and registers nothing in those
 * lists. Every method needs _previewCanvas to exist with explicit Width and Height, reads all
 * positions from them, and swallows any exception while keeping the elements it has already added.
 */
using Emoji.Wpf;
using EmojiTyping.Core.Constants;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management; // 添加Management命名空间用于WMI查询
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using WpfAnimatedGif;
using Clipboard = System.Windows.Clipboard;

namespace EmojiTyping
{
    public partial class MainWindow : Window
    {
        #region 弹跳跳跃预览动画

        /// <summary>
        /// 创建弹跳跳跃预览动画
        /// </summary>
        private void CreateBouncingHopPreviewAnimation(string emoji)
        {
            // Any exception, such as a null _previewCanvas, is caught and ignored; elements added
            // before the failure stay on the canvas and the storyboard is not started.
            try
            {
                // A new Random per call drives the z-order coin flips and the trail offsets, so
                // each preview differs from the last.
                var random = new Random();

                // 优化视觉效果的常量
                const double mainEmojiSize = PREVIEW_EMOJI_SIZE;
                const double trailEmojiSize = mainEmojiSize * 0.6; // 拖尾字符大小为主字符的60%
                const int trailCount = 4; // 拖尾字符数量
                // The main emoji's slide, hop and spin each take 70% of this duration, and its
                // fade and shrink begin at that 70% mark.
                const double duration = PREVIEW_DURATION;

                // 水平滑动的起始和结束位置
                double startX = PREVIEW_PADDING;
                // endX keeps the emoji's full width plus padding inside the right edge; on a
                // canvas narrower than the size plus twice the padding, endX falls left of startX
                // and the emoji slides leftwards.
                double endX = _previewCanvas!.Width - mainEmojiSize - PREVIEW_PADDING;
                // Canvas Y grows downward, so a ground line at 70% of the height leaves the upper
                // part for the hop; emojis are placed with their box centred on this line.
                double groundY = _previewCanvas.Height * 0.7; // 将地面稍微下移

                // 调整弹跳参数以实现更明显的抛物线效果
                double bounceHeight = 60; // 增加弹跳高度使抛物线更明显

                // 创建主Emoji
                var mainEmoji = new Emoji.Wpf.TextBlock
                {
                    Text = emoji,
                    FontSize = mainEmojiSize,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                // 创建变换组来处理位移、旋转和缩放
                var mainTransformGroup = new TransformGroup();
                // The order Scale, Rotate, Translate fixes the Children indices [0], [1] and [2]
                // that the property paths below address; reordering these lines would point the
                // scale and spin animations at the wrong transform.
                mainTransformGroup.Children.Add(new ScaleTransform(1, 1)); // 缩放变换
                mainTransformGroup.Children.Add(new RotateTransform(0)); // 旋转变换
                // The TranslateTransform is never animated here; movement is done through
                // Canvas.Left and Canvas.Top instead.
                mainTransformGroup.Children.Add(new TranslateTransform(0, 0)); // 位移变换
                mainEmoji.RenderTransform = mainTransformGroup;

                // 主Emoji初始位置
                Canvas.SetLeft(mainEmoji, startX);
                Canvas.SetTop(mainEmoji, groundY - mainEmojiSize / 2);
                // The main emoji sits at z-index 1000 so trail copies can be placed just above it
                // (1001 and up) or just below it (999 and down).
                Canvas.SetZIndex(mainEmoji, 1000); // 主字符置于最上层
                _previewCanvas!.Children.Add(mainEmoji);
                // Each text block goes both on the canvas and into _previewEmojiTexts, the list
                // the firework preview also fills with its emoji element.
                _previewEmojiTexts.Add(mainEmoji);

                // 创建拖尾字符列表，用于后续动画
                var trailEmojis = new List<Emoji.Wpf.TextBlock>();

                // 创建拖尾Emoji
                for (int i = 0; i < trailCount; i++)
                {
                    var trailEmoji = new Emoji.Wpf.TextBlock
                    {
                        Text = emoji,
                        FontSize = trailEmojiSize,
                        RenderTransformOrigin = new Point(0.5, 0.5)
                    };

                    // 为拖尾字符创建变换组
                    var trailTransformGroup = new TransformGroup();
                    // Same index order as the main emoji, since the trail animations use the same
                    // [0] scale path.
                    trailTransformGroup.Children.Add(new ScaleTransform(1, 1));
                    trailTransformGroup.Children.Add(new RotateTransform(0));
                    trailTransformGroup.Children.Add(new TranslateTransform(0, 0));
                    trailEmoji.RenderTransform = trailTransformGroup;

                    // 拖尾字符随机位于主字符的上层或下层
                    int zIndex = random.Next(2) == 0 ? 1001 + i : 999 - i;
                    // 将拖尾字符初始位置设置为起点
                    Canvas.SetLeft(trailEmoji, startX);
                    // Trails start at the main emoji's left, with their smaller box centred on the
                    // same ground line.
                    Canvas.SetTop(trailEmoji,
                        groundY - trailEmojiSize / 2);
                    // zIndex comes from a coin flip: heads gives 1001 + i, so trail 2 gets 1003
                    // above the main emoji; tails gives 999 − i, so trail 2 gets 997 below it. The
                    // four trails can never share a value.
                    Canvas.SetZIndex(trailEmoji, zIndex);
                    _previewCanvas.Children.Add(trailEmoji);
                    _previewEmojiTexts.Add(trailEmoji);
                    // trailEmojis keeps the copies in creation order, so the animation loop can
                    // use the same index i for delays and heights.
                    trailEmojis.Add(trailEmoji);
                }

                // 创建动画组
                var storyboard = new Storyboard();

                // 主Emoji：从左到右移动
                var mainXAnimation = new DoubleAnimation
                {
                    From = startX,
                    To = endX,
                    Duration = TimeSpan.FromSeconds(duration * 0.7)
                };
                // Canvas.Left is animated directly, so this slide and the Canvas.Top hop below
                // combine into one path.
                Storyboard.SetTarget(mainXAnimation, mainEmoji);
                Storyboard.SetTargetProperty(mainXAnimation, new PropertyPath("(Canvas.Left)"));
                storyboard.Children.Add(mainXAnimation);

                // 主Emoji抛物线动画 - 直接通过Y轴位置实现
                var mainYAnimation = new DoubleAnimationUsingKeyFrames();
                // The Y track lasts as long as the X slide, so the emoji lands exactly as it
                // reaches endX.
                mainYAnimation.Duration = TimeSpan.FromSeconds(duration * 0.7);

                // 起点和终点的Y坐标
                double startY = groundY - mainEmojiSize / 2;
                // Smaller Y is higher on the canvas, so the peak is bounceHeight (60) pixels above
                // the start.
                double peakY = startY - bounceHeight;

                // 单次抛物线动画
                mainYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(startY, KeyTime.FromPercent(0)));
                // With linear key frames the emoji rises at constant speed for the first half and
                // falls at constant speed for the second, tracing an inverted V rather than a
                // curve, and ends at its starting height.
                mainYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(peakY, KeyTime.FromPercent(0.5)));
                mainYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(startY, KeyTime.FromPercent(1)));

                Storyboard.SetTarget(mainYAnimation, mainEmoji);
                Storyboard.SetTargetProperty(mainYAnimation, new PropertyPath("(Canvas.Top)"));
                storyboard.Children.Add(mainYAnimation);

                // 主Emoji旋转动画：顺时针旋转一周
                var mainRotateAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360, // 顺时针旋转360度
                    Duration = TimeSpan.FromSeconds(duration * 0.7)
                };
                Storyboard.SetTarget(mainRotateAnimation, mainEmoji);
                // Index [1] is the RotateTransform; since RenderTransformOrigin is the centre, the
                // emoji spins about its middle while it hops.
                Storyboard.SetTargetProperty(mainRotateAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));
                storyboard.Children.Add(mainRotateAnimation);

                // 添加淡出效果
                var mainOpacityAnimation = new DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.3),
                    BeginTime = TimeSpan.FromSeconds(duration * 0.7)
                };
                // With no From, the fade starts from the current Opacity of 1 and runs 0.3 s from
                // the moment the hop ends.
                Storyboard.SetTarget(mainOpacityAnimation, mainEmoji);
                Storyboard.SetTargetProperty(mainOpacityAnimation, new PropertyPath("Opacity"));
                storyboard.Children.Add(mainOpacityAnimation);

                // 主Emoji缩小动画（与淡出同步）
                var mainScaleWidthAnimation = new DoubleAnimation
                {
                    To = 0.3, // 缩小到30%
                    Duration = TimeSpan.FromSeconds(0.3),
                    BeginTime = TimeSpan.FromSeconds(duration * 0.7)
                };
                Storyboard.SetTarget(mainScaleWidthAnimation, mainEmoji);
                Storyboard.SetTargetProperty(mainScaleWidthAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                storyboard.Children.Add(mainScaleWidthAnimation);

                // Clone copies To, Duration and BeginTime; the clone is then pointed at ScaleY so
                // both axes shrink together to 30% around the centre.
                var mainScaleHeightAnimation = mainScaleWidthAnimation.Clone();
                Storyboard.SetTarget(mainScaleHeightAnimation, mainEmoji);
                Storyboard.SetTargetProperty(mainScaleHeightAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                storyboard.Children.Add(mainScaleHeightAnimation);

                // 为每个拖尾字符创建连贯的动画
                for (int i = 0; i < trailEmojis.Count; i++)
                {
                    // For trails i = 0..3 the start delay is 0.06, 0.12, 0.18 and 0.24 s and the
                    // move time is duration × 0.7 times 1.1, 1.15, 1.2 and 1.25, so each later
                    // copy starts later and travels slower than the main emoji.
                    var trailEmoji = trailEmojis[i];

                    // 确保每个拖尾字符有小的初始延迟，但不要太大以保持紧密跟随效果
                    double trailDelay = 0.06 * (i + 1);

                    // 拖尾字符的移动时间，逐个略微延长
                    double trailMoveDuration = duration * 0.7 * (1.1 + i * 0.05);

                    // 拖尾字符的X方向随机偏移
                    double randomXOffset = (random.NextDouble() - 0.5) * mainEmojiSize;

                    // Y方向随机偏移
                    double randomYOffset = (random.NextDouble() - 0.5) * mainEmojiSize *
                                           0.4; // 降低垂直偏移幅度以增加集中度

                    // 拖尾字符水平移动动画
                    var trailXAnimation = new DoubleAnimation
                    {
                        From = startX,
                        To = endX + randomXOffset,
                        Duration = TimeSpan.FromSeconds(trailMoveDuration),
                        BeginTime = TimeSpan.FromSeconds(trailDelay)
                    };
                    // Each trail lands at endX shifted by a random offset of up to half the main
                    // emoji size either way, scattering the copies around the main landing spot.
                    Storyboard.SetTarget(trailXAnimation, trailEmoji);
                    Storyboard.SetTargetProperty(trailXAnimation, new PropertyPath("(Canvas.Left)"));
                    storyboard.Children.Add(trailXAnimation);

                    // 拖尾字符的弹跳高度 - 逐个递减，形成明显的阶梯状
                    double trailJumpHeight = bounceHeight * (0.85 - i * 0.05);
                    // Trail jump heights are bounceHeight × (0.85 − 0.05 i), that is 51, 48, 45
                    // and 42 pixels, lower for each later copy.
                    double trailStartY = groundY - trailEmojiSize / 2;
                    // The landing Y is half a trail size higher than the start line (groundY −
                    // size instead of groundY − size/2), moved by a random amount within ±20% of
                    // the main size.
                    double trailEndY = groundY - trailEmojiSize +
                                       randomYOffset; // 登陆位置稍微随机化
                    // Taking the smaller of start and landing keeps the peak above both; for
                    // example, with start 200, landing 190 and jump 51 the peak is 139.
                    double trailPeakHeight = Math.Min(trailStartY, trailEndY) -
                                             trailJumpHeight; // 弹跳最高点高于起点和落点

                    var trailYAnimation = new DoubleAnimationUsingKeyFrames();
                    // Duration and BeginTime match the trail's X animation, so the vertical path
                    // spans exactly its horizontal travel.
                    trailYAnimation.Duration = TimeSpan.FromSeconds(trailMoveDuration);
                    trailYAnimation.BeginTime = TimeSpan.FromSeconds(trailDelay);

                    // 拖尾字符独立抛物线动画时间线
                    trailYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(trailStartY, KeyTime.FromPercent(0)));
                    // As with the main emoji, linear frames give a straight rise to the midpoint
                    // and a straight fall to the landing point.
                    trailYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(trailPeakHeight, KeyTime.FromPercent(0.5)));
                    trailYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(trailEndY, KeyTime.FromPercent(1)));

                    Storyboard.SetTarget(trailYAnimation, trailEmoji);
                    Storyboard.SetTargetProperty(trailYAnimation, new PropertyPath("(Canvas.Top)"));
                    storyboard.Children.Add(trailYAnimation);

                    // 拖尾字符淡出 - 逐个延迟开始
                    var trailOpacityAnimation = new DoubleAnimation
                    {
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.25),
                        BeginTime = TimeSpan.FromSeconds(duration * 0.7 + 0.04 * (i + 1))
                    };
                    // Trail fades start 0.04, 0.08, 0.12 and 0.16 s after the main fade and last
                    // 0.25 s; since a trail moves until its delay plus 0.77 to 0.875 × duration, a
                    // copy can still be travelling when it fades.
                    Storyboard.SetTarget(trailOpacityAnimation, trailEmoji);
                    Storyboard.SetTargetProperty(trailOpacityAnimation, new PropertyPath("Opacity"));
                    storyboard.Children.Add(trailOpacityAnimation);

                    // 拖尾字符缩小动画（与淡出同步）
                    var trailScaleWidthAnimation = new DoubleAnimation
                    {
                        To = 0.3, // 缩小到30%
                        Duration = TimeSpan.FromSeconds(0.25),
                        BeginTime = TimeSpan.FromSeconds(duration * 0.7 + 0.04 * (i + 1))
                    };
                    Storyboard.SetTarget(trailScaleWidthAnimation, trailEmoji);
                    Storyboard.SetTargetProperty(trailScaleWidthAnimation,
                        new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                    storyboard.Children.Add(trailScaleWidthAnimation);

                    // As for the main emoji, the clone shares the width animation's timing and
                    // shrinks ScaleY in step.
                    var trailScaleHeightAnimation = trailScaleWidthAnimation.Clone();
                    Storyboard.SetTarget(trailScaleHeightAnimation, trailEmoji);
                    Storyboard.SetTargetProperty(trailScaleHeightAnimation,
                        new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                    storyboard.Children.Add(trailScaleHeightAnimation);
                }

                // Completed fires once after the longest child timeline ends; the last trail's
                // fade outlasts the main fade by 0.11 s, so the end always comes from a trail
                // track.
                storyboard.Completed += OnPreviewAnimationCompleted;
                // The storyboard is recorded in _currentPreviewStoryboards before it starts, so it
                // is listed for its whole run.
                _currentPreviewStoryboards.Add(storyboard);
                storyboard.Begin();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 功德木鱼预览动画

        /// <summary>
        /// 创建功德木鱼预览动画
        /// </summary>
        private void CreateMeritWoodenFishPreviewAnimation()
        {
            // Unlike the other previews this builds a still scene: no storyboard runs and nothing
            // is added to _previewEmojiTexts or _currentPreviewStoryboards. Any exception is
            // swallowed, keeping whatever was already placed.
            try
            {
                // Image paths resolve under the application's base directory, in a
                // Resources/Images/mokugyo folder.
                var imagesPath = AppDomain.CurrentDomain.BaseDirectory;
                var mokugyoFishPath = System.IO.Path.Combine(imagesPath, "Resources", "Images", "mokugyo", "木鱼.png");
                var mokugyoHammerPath = System.IO.Path.Combine(imagesPath, "Resources", "Images", "mokugyo", "木槌.png");

                // File.Exists picks between the bitmap and a fish emoji, so a missing image file
                // still yields a preview.
                if (File.Exists(mokugyoFishPath))
                {
                    var mokugyoFishImage = new BitmapImage();
                    mokugyoFishImage.BeginInit();
                    mokugyoFishImage.UriSource = new Uri(mokugyoFishPath, UriKind.Absolute);
                    // OnLoad reads the whole file at EndInit, so the file is not held open
                    // afterwards.
                    mokugyoFishImage.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the decode width is set, so the height follows the aspect ratio and the
                    // bitmap is kept small for a picture shown at MUGYO_SIZE.
                    mokugyoFishImage.DecodePixelWidth = 240;
                    mokugyoFishImage.EndInit();
                    // Freezing makes the bitmap read-only, which lets WPF share it and use it
                    // across threads.
                    mokugyoFishImage.Freeze();

                    var fishImg = new System.Windows.Controls.Image
                    {
                        Source = mokugyoFishImage,
                        Width = AnimationConstants.MUGYO_SIZE,
                        Height = AnimationConstants.MUGYO_SIZE,
                        Stretch = Stretch.Uniform
                    };

                    // Left = (canvas width − MUGYO_SIZE) / 2 and top likewise, so the fish's
                    // middle is the canvas middle.
                    Canvas.SetLeft(fishImg, (_previewCanvas!.Width - AnimationConstants.MUGYO_SIZE) / 2);
                    Canvas.SetTop(fishImg, (_previewCanvas.Height - AnimationConstants.MUGYO_SIZE) / 2);
                    _previewCanvas.Children.Add(fishImg);
                }
                else
                {
                    // The fallback emoji is centred using PREVIEW_EMOJI_SIZE, while the "+1" label
                    // below is placed from MUGYO_SIZE either way.
                    var emoji = new Emoji.Wpf.TextBlock
                    {
                        Text = "🐟",
                        FontSize = PREVIEW_EMOJI_SIZE,
                        RenderTransformOrigin = new Point(0.5, 0.5)
                    };

                    Canvas.SetLeft(emoji, (_previewCanvas!.Width - PREVIEW_EMOJI_SIZE) / 2);
                    Canvas.SetTop(emoji, (_previewCanvas.Height - PREVIEW_EMOJI_SIZE) / 2);
                    _previewCanvas.Children.Add(emoji);
                }

                // The hammer image, loaded like the fish, stands at the fish's upper right; when the
                // file is absent a hammer emoji is drawn instead.
                if (File.Exists(mokugyoHammerPath))
                {
                    var mokugyoHammerImage = new BitmapImage();
                    mokugyoHammerImage.BeginInit();
                    mokugyoHammerImage.UriSource = new Uri(mokugyoHammerPath, UriKind.Absolute);
                    mokugyoHammerImage.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the decode height is set here, so the width follows the hammer image's
                    // aspect ratio.
                    mokugyoHammerImage.DecodePixelHeight = 240;
                    mokugyoHammerImage.EndInit();
                    mokugyoHammerImage.Freeze();

                    // The same 40×120 size as the mallet in the overlay effect.
                    var hammerImg = new System.Windows.Controls.Image
                    {
                        Source = mokugyoHammerImage,
                        Width = AnimationConstants.MALLET_WIDTH,
                        Height = AnimationConstants.MALLET_HEIGHT,
                        Stretch = Stretch.Uniform
                    };

                    // (width + MUGYO_SIZE) / 2 is the fish's right edge; the hammer starts 20
                    // pixels inside it and 30 pixels above the fish's top edge.
                    Canvas.SetLeft(hammerImg, (_previewCanvas!.Width + AnimationConstants.MUGYO_SIZE) / 2 - 20);
                    Canvas.SetTop(hammerImg, (_previewCanvas.Height - AnimationConstants.MUGYO_SIZE) / 2 - 30);
                    _previewCanvas.Children.Add(hammerImg);
                }
                else
                {
                    var emoji = new Emoji.Wpf.TextBlock
                    {
                        Text = "🔨",
                        FontSize = PREVIEW_EMOJI_SIZE * 0.7, // 稍微缩小emoji以适应预览
                        RenderTransformOrigin = new Point(0.5, 0.5)
                    };

                    // Offsets come from the box of a centred preview emoji: 0.8 of the emoji size
                    // to the right and 0.3 down, placing the hammer near that box's right side.
                    double baseX = (_previewCanvas!.Width - PREVIEW_EMOJI_SIZE) / 2;
                    double baseY = (_previewCanvas.Height - PREVIEW_EMOJI_SIZE) / 2;

                    Canvas.SetLeft(emoji, baseX + PREVIEW_EMOJI_SIZE * 0.8);
                    Canvas.SetTop(emoji, baseY + PREVIEW_EMOJI_SIZE * 0.3);
                    _previewCanvas.Children.Add(emoji);
                }

                // The "+1" label is bold red (255, 100, 100) and stays still like the rest of the
                // scene.
                var plusText = new System.Windows.Controls.TextBlock
                {
                    Text = "+1",
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 100, 100)),
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                Canvas.SetLeft(plusText, _previewCanvas.Width / 2 - PREVIEW_SHADOW_BLUR);
                // The top is 25 pixels above the fish image's top edge, computed from MUGYO_SIZE
                // even when the emoji fallback is shown.
                Canvas.SetTop(plusText, (_previewCanvas.Height - AnimationConstants.MUGYO_SIZE) / 2 - 25);
                _previewCanvas.Children.Add(plusText);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 烟花预览动画

        /// <summary>
        /// 创建烟花预览动画
        /// </summary>
        private void CreateFireworkPreviewAnimation(string emoji)
        {
            // Any exception is ignored and leaves partly built elements on the canvas; the
            // storyboard runs only if every step before Begin succeeds.
            try
            {
                var emojiText = new Emoji.Wpf.TextBlock
                {
                    Text = emoji,
                    FontSize = PREVIEW_EMOJI_SIZE,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                // 获取预览框的尺寸
                var previewWidth = _previewCanvas!.Width;
                var previewHeight = _previewCanvas.Height;

                // 计算水平居中的X位置
                var centerX = (previewWidth - PREVIEW_EMOJI_SIZE) / 2;

                // Y位置：距离底部10px
                var launchY = previewHeight - PREVIEW_EMOJI_SIZE - 10;

                // 设置发射位置为底部水平居中
                Canvas.SetLeft(emojiText, centerX);
                // The launch point is horizontally centred, with the emoji's bottom about 10
                // pixels above the canvas bottom when its box is PREVIEW_EMOJI_SIZE tall.
                Canvas.SetTop(emojiText, launchY);
                _previewCanvas.Children.Add(emojiText);

                // Registered in _previewEmojiTexts like the hop preview's text blocks.
                _previewEmojiTexts.Add(emojiText);

                // 添加变换组
                var transformGroup = new TransformGroup();
                // Scale is index [0] and Translate index [1]; the property paths below depend on
                // this two-item order, which differs from the hop preview's three-transform group.
                transformGroup.Children.Add(new ScaleTransform(1, 1));
                transformGroup.Children.Add(new TranslateTransform());
                emojiText.RenderTransform = transformGroup;

                var storyboard = new Storyboard();

                // 飞行参数
                var random = new Random();
                // Random.Next(60) returns 0 to 59, so the rise is 100 to 159 pixels.
                double flightHeight = 100 + random.Next(60); // 适中的飞行高度，确保在预览框内可见
                double flightDuration = 0.8; // 飞行到最高点的时间
                double hoverDuration = 0.5; // 在最高点悬停的时间
                // The rise lasts 0.8 s and the hover runs until 1.3 s; every track below ends at
                // 1.3 s, so the storyboard lasts 1.3 s.
                double totalFlightTime = flightDuration + hoverDuration;
                // NextDouble is in [0, 1), so the swing ranges from −20 to just under +20 pixels.
                double horizontalSwing = (random.NextDouble() - 0.5) * 40; // 适度的左右摆动

                // 主动画 - 向上飞行，到达高点后悬停
                var ascendAnimation = new DoubleAnimationUsingKeyFrames();

                // 起始位置偏移为0
                ascendAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));

                // 到达最高点的位置
                ascendAnimation.KeyFrames.Add(
                    new EasingDoubleKeyFrame(-flightHeight,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(flightDuration)),
                        new QuadraticEase { EasingMode = EasingMode.EaseOut }));

                // 在最高点悬停一小段时间
                ascendAnimation.KeyFrames.Add(
                    new EasingDoubleKeyFrame(-flightHeight - 5,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalFlightTime)),
                        new QuadraticEase { EasingMode = EasingMode.EaseOut }));

                // 设置上升动画参数
                Storyboard.SetTarget(ascendAnimation, emojiText);
                // Negative TranslateTransform.Y moves up from the Canvas.Top launch point: with a
                // rise of 130 the emoji is 130 pixels up at 0.8 s, slowing under the QuadraticEase
                // ease-out, then drifts 5 more to 135 by 1.3 s.
                Storyboard.SetTargetProperty(ascendAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

                // 水平摆动动画
                var spreadAnimation = new DoubleAnimationUsingKeyFrames();

                // 起始位置偏移为0
                spreadAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));

                // 飞行过程中水平移动
                spreadAnimation.KeyFrames.Add(
                    new EasingDoubleKeyFrame(horizontalSwing,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(flightDuration)),
                        new SineEase { EasingMode = EasingMode.EaseOut }));

                // 悬停时保持水平偏移
                spreadAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(horizontalSwing,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalFlightTime))));

                // 设置水平方向的动画参数
                Storyboard.SetTarget(spreadAnimation, emojiText);
                // The sideways swing eases out on a sine curve over the same 0.8 s and then holds,
                // so the offset stays fixed during the hover.
                Storyboard.SetTargetProperty(spreadAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

                // 放大动画 - 适度的放大效果，调整放大时机
                var scaleAnimation = new DoubleAnimationUsingKeyFrames();
                // Scale stays 1 until 0.8 s, grows to 2.5 by 0.95 s (0.8 + 0.5 × 0.3) with a
                // BackEase overshoot of amplitude 0.3, then falls linearly to 0 at 1.3 s, all
                // about the centre.
                scaleAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                scaleAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(1,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(flightDuration)))); // 保持到开花时刻
                scaleAnimation.KeyFrames.Add(
                    new EasingDoubleKeyFrame(2.5,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(flightDuration + hoverDuration * 0.3)),
                        new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }));
                scaleAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(0,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalFlightTime))));

                Storyboard.SetTarget(scaleAnimation, emojiText);
                Storyboard.SetTargetProperty(scaleAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                // The clone copies the key frames and is retargeted to ScaleY, so the emoji grows
                // and shrinks evenly.
                var scaleHeightAnimation = scaleAnimation.Clone();
                Storyboard.SetTarget(scaleHeightAnimation, emojiText);
                Storyboard.SetTargetProperty(scaleHeightAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

                // 淡出动画
                var opacityAnimation = new DoubleAnimationUsingKeyFrames();
                // Opacity holds at 1 until 1.05 s (0.8 + 0.5 × 0.5), after the scale peak, then
                // falls linearly to 0 at 1.3 s while the emoji shrinks.
                opacityAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                opacityAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(1,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(flightDuration + hoverDuration * 0.5)))); // 延迟淡出，让用户看到放大效果
                opacityAnimation.KeyFrames.Add(
                    new LinearDoubleKeyFrame(0,
                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalFlightTime))));

                Storyboard.SetTarget(opacityAnimation, emojiText);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

                // 将所有动画添加到故事板
                storyboard.Children.Add(ascendAnimation);
                // Child order does not matter here; all five tracks start together at time zero.
                storyboard.Children.Add(spreadAnimation);
                storyboard.Children.Add(scaleAnimation);
                storyboard.Children.Add(scaleHeightAnimation);
                storyboard.Children.Add(opacityAnimation);

                // Completed fires at 1.3 s, when the last tracks end, and goes to the same handler
                // as the hop preview.
                storyboard.Completed += OnPreviewAnimationCompleted;
                _currentPreviewStoryboards.Add(storyboard);
                storyboard.Begin();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
