/*
 * Builds two storyboard effects for an emoji element: a falling leaf and a twinkling star. Each
 * method installs a fresh TransformGroup on the target and appends key-frame animations to the
 * caller's storyboard. The animations address the group's children by index, so the order in which
 * transforms are added must match the property paths. The leaf path is computed up front by
 * stepping a small physics simulation. The simulation combines random wind segments with forces
 * from WindManager events for a 20-second window, and each step becomes one linear key frame. The
 * star schedules eased scale and opacity peaks across the effect's Duration.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;

namespace EmojiTyping.Core.Effects;

public partial class EmojiEffect
{
    // 创建落叶动画
    private void CreateFallingLeafAnimation(Storyboard storyboard, FrameworkElement target)
    {
        // 🚀 设置变换
        var transformGroup = new TransformGroup();
        
        // 缩放
        var scaleTransform = new ScaleTransform(1, 1);
        // Child order is fixed: scale at index 0, rotate at 1, translate at 2. The PropertyPath
        // strings at the end of the method index into this order.
        transformGroup.Children.Add(scaleTransform);
        
        // 旋转
        var rotateTransform = new RotateTransform(0);
        transformGroup.Children.Add(rotateTransform);
        
        // 平移 - 用于实现下落和摆动
        var translateTransform = new TranslateTransform(0, 0);
        transformGroup.Children.Add(translateTransform);
        
        // This replaces whatever RenderTransform the target had. The centre origin makes the scale
        // and rotation pivot about the element's middle.
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // Non-positive screen sizes fall back to 1920x1080, so the divisions and clamps below
        // never see zero.
        double screenHeight = SystemParameters.VirtualScreenHeight;
        if (screenHeight <= 0) screenHeight = 1080;
        double screenWidth = SystemParameters.VirtualScreenWidth;
        if (screenWidth <= 0) screenWidth = 1920;
        // currentY、offsetX 是相对起点的位移，所以到屏幕底部和左边界的距离要从起点算起
        double fallHeight = SystemParameters.VirtualScreenTop + screenHeight - Position.Y;
        double minOffsetX = SystemParameters.VirtualScreenLeft - Position.X;
        
        // 记录原始位置
        double normalizedX = Position.X / screenWidth;
        
        // 确保初始位置在有效范围内
        if (normalizedX < 0) normalizedX = 0;
        // The clamped fraction in [0, 1] is only used as the horizontal coordinate for sampling
        // wind event forces.
        if (normalizedX > 1) normalizedX = 1;
        
        // 模拟参数
        double currentGlobalTime = WindManager.GetGlobalTime();
        // Wind events are fetched once for [now, now + 20 s], and each step samples them at now +
        // t. Events that begin after this call cannot affect the leaf.
        double simulationDuration = 20.0; // 最大下落时间
        List<WindEvent> windEventsToSimulate = WindManager.Instance.GetWindEventsForPeriod(
            currentGlobalTime, 
            simulationDuration);
        
        // 🚀 增强的随机风段模拟 - 创建更有变化的风力模式
        // 生成4-7个随机风段，按时长比例划分
        int windSegmentCount = 4 + Random.Next(4); // 4到7个风段
        // Field use below: bias is added to horizontal speed in px/s, and gustFactor scales the
        // fall speed and the flip rate. verticalBias is added to the rotation angle per second,
        // and rotationBias is the target that drives the scale pulse.
        var windSegments = new List<(double duration, double bias, double gustFactor, double verticalBias, double rotationBias)>();
        double totalRatio = 0;
        
        // 生成每个风段的参数
        for (int i = 0; i < windSegmentCount; i++)
        {
            // 风段时长 - 使用不均等分布
            double duration = 0.3 + Random.NextDouble() * 2.0; // 每段0.3-2.3秒
            
            // 水平风偏
            double bias = (Random.NextDouble() - 0.5) * 200; // -100到100之间
            // 30%概率减弱
            if (Random.NextDouble() < 0.3) bias *= 0.1;
            // 增加20%概率出现强风
            if (Random.NextDouble() < 0.2) bias *= 1.8;
            
            // 风阵概率和强度 - 更多不规律变化
            double gustFactor = 0.2 + Random.NextDouble() * 1.4; // 0.2到1.6之间
            
            // 突发强风可能
            if (Random.NextDouble() < 0.08) gustFactor = 1.4 + Random.NextDouble() * 0.6;
            
            // 垂直偏向
            double verticalBias = (Random.NextDouble() - 0.5) * 150; // -75到75之间
            
            // 旋转偏移
            double rotationBias = (Random.NextDouble() - 0.5) * 0.4; // -0.2到0.2之间
            
            // The two random multipliers can stack, so |bias| ranges from 0 to 180 px/s. A sudden
            // gust replaces gustFactor with 1.4 to 2.0.
            windSegments.Add((duration, bias, gustFactor, verticalBias, rotationBias));
            totalRatio += duration;
        }
        
        // 归一化时长比例并计算每段的百分比范围
        var segmentPercentages = new List<(double start, double end)>();
        double currentPercentage = 0;
        
        foreach (var segment in windSegments)
        {
            // Segment durations become cumulative fractions. For durations 1, 2 and 1 the total is
            // 4, giving ranges [0, 0.25), [0.25, 0.75) and [0.75, 1.0]. Segments are timed by
            // proportion, not by their raw durations.
            double startRatio = currentPercentage / totalRatio;
            currentPercentage += segment.duration;
            double endRatio = currentPercentage / totalRatio;
            segmentPercentages.Add((startRatio, endRatio));
        }
        
        // 随机初始化速度和方向，增加多样性
        double vy = 100 + Random.NextDouble() * 60;   // 垂直速度随机，有些更快有些更慢
        // offsetX and currentY are pixel displacements from the start point, which is also where
        // the translate key frames are measured from.
        double offsetX = 0;      // 水平位移(像素)
        double currentY = 0;     // 垂直位移(像素)
        double windVelX = 0;     // 水平风速
        double windVelY = 0;     // 垂直风速
        double angle = Random.NextDouble() * 60 - 30;       // 初始角度随机
        double scaleMod = 0.7 + Random.NextDouble() * 0.6;  // 初始缩放随机化
        double scaleVel = 0;     // 缩放变化速度
        
        // 翻转参数
        double spinPhase = Random.NextDouble() * Math.PI * 2; // 翻转相位
        double spinFreq = 1.5 + Random.NextDouble() * 2.5;    // 翻转频率
        
        // 摆动参数，让轨迹更丰富
        double swingPhase = Random.NextDouble() * Math.PI * 2; // 摆动相位
        double swingFreq = 0.3 + Random.NextDouble() * 0.4;    // 摆动频率
        double swingAmplitude = 15 + Random.NextDouble() * 25; // 摆动幅度
        
        // 使用原始位置作为当前归一化位置
        double currentNormalizedX = normalizedX; 
        
        // 收集关键帧数据
        var timePoints = new List<double>();
        var xTranslations = new List<double>();
        var yTranslations = new List<double>();
        var angles = new List<double>();
        var rotXCenters = new List<double>();
        var rotYCenters = new List<double>();
        var scalesX = new List<double>(); 
        var scalesY = new List<double>();
        var opacities = new List<double>();
        
        // Each step is about 1/15 s, so a 20-second run produces at most about 300 key frames per
        // animation.
        double dt = 0.067;       // 模拟时间步长
        
        // 模拟循环
        bool settled = false;
        double t = 0;
        // The loop stops once the leaf passes the screen bottom or 20 simulated seconds have
        // elapsed, whichever comes first.
        while (!settled && t < simulationDuration)
        {
            // 🚀 根据当前时间找到属于哪个风段 - 以10秒归一化
            double normalizedTime = Math.Min(t / 10.0, 1.0);
            // Segments span the first 10 simulated seconds. From t = 10 on, normalizedTime is 1.0,
            // which no half-open range contains. The else-if branch then leaves the last segment
            // selected, so it persists to the end.
            int currentSegmentIndex = 0;
            
            // 查找当前时间点所在的风段
            for (int i = 0; i < segmentPercentages.Count; i++)
            {
                if (normalizedTime >= segmentPercentages[i].start && 
                    normalizedTime < segmentPercentages[i].end)
                {
                    currentSegmentIndex = i;
                    break;
                }
                else if (normalizedTime >= segmentPercentages[i].end)
                {
                    // 如果大于当前段结束时间，继续查找下一段
                    currentSegmentIndex = i;
                }
            }
            
            var currentSegment = windSegments[currentSegmentIndex];
            
            // 叠加全局风（来自WindManager的事件）
            double totalWindForceX = 0, totalWindForceY = 0, totalWindForceRotation = 0;
            foreach (var windEvent in windEventsToSimulate)
            {
                // Forces from all events are summed at the leaf's current horizontal fraction. The
                // position after this step's movement is what the next step samples.
                var (fx, fy, fr) = windEvent.GetForceAt(currentGlobalTime + t, currentNormalizedX);
                totalWindForceX += fx;
                totalWindForceY += fy;
                totalWindForceRotation += fr;
            }
            
            // 应用加速度
            windVelX += totalWindForceX * dt;
            windVelY += totalWindForceY * dt;
            
            // 应用阻力
            windVelX *= 0.985;
            windVelY *= 0.99;
            
            // 计算最终水平速度 - 风段偏向加风速
            double finalVx = currentSegment.bias + windVelX;
            
            // 更新平移坐标 - 水平方向 (使用绝对像素)
            offsetX += finalVx * dt; 
            
            // 添加随机水平摆动成分
            offsetX += (Random.NextDouble() - 0.5) * 3;
            
            // 转换回归一化坐标
            currentNormalizedX = normalizedX + offsetX / screenWidth;
            
            // 🚀 边界约束 - 确保在屏幕内
            currentNormalizedX = Math.Max(0, Math.Min(1, currentNormalizedX));
            // offsetX is kept so the leaf's start point plus its offset stays inside the virtual
            // screen's horizontal span.
            offsetX = Math.Max(minOffsetX, Math.Min(minOffsetX + screenWidth, offsetX));
            
            // 更新位置 - 垂直方向 (使用绝对像素)
            double finalVy = vy * currentSegment.gustFactor + windVelY;
            
            currentY += finalVy * dt;
            currentY += (Random.NextDouble() - 0.5) * 2; // 微扰动
            
            // 停止条件检查
            if (currentY >= fallHeight)
            {
                settled = true;
            }
            
            // 旋转角度随时间变化 - 旋转可以根据风的变化受到影响
            double rotationEffect = totalWindForceX * 0.1;
            // verticalBias of ±75 turns up to 75 degrees per second. Horizontal wind adds a tenth
            // of its force on top.
            angle += (currentSegment.verticalBias + rotationEffect) * dt; 
            angle += (Random.NextDouble() - 0.5) * 2; // 旋转微扰动
            
            // 复合摆动
            swingPhase += swingFreq * dt;
            
            // The swing values are not added to the translation. They animate the RotateTransform
            // centre, so the leaf sways by moving its pivot while it rotates.
            double horizontalSwing = Math.Sin(swingPhase) * swingAmplitude + 
                                     Math.Sin(swingPhase * 1.7 + 0.5) * swingAmplitude * 0.3;
            
            double verticalSwing = Math.Cos(swingPhase * 0.8 + 1.2) * swingAmplitude * 0.7 + 
                                   Math.Cos(swingPhase * 2.1) * swingAmplitude * 0.2;
            
            // 叶片脉动 - 随风变化调整缩放
            double targetScaleMod = currentSegment.rotationBias + totalWindForceRotation;
            // scaleVel is a low-pass filter (92% old, 8% new) toward the target. Its integral is
            // clamped to 0.5–1.4, so the pulse never collapses or balloons.
            scaleVel = scaleVel * 0.92 + targetScaleMod * 0.08;
            scaleMod += scaleVel * dt * 2.0;
            
            // 限制缩放变化范围 - 视觉上更自然
            scaleMod = Math.Max(0.5, Math.Min(1.4, scaleMod));
            
            // 翻转频率根据风力大小动态调整
            double windIntensityFactor = 0.6 + currentSegment.gustFactor * 0.4 + Math.Abs(totalWindForceX) * 0.002;
            
            // 应用动态翻转频率
            spinPhase += spinFreq * windIntensityFactor * Math.PI * 2 * dt / 6.0;
            double flipFactor = Math.Cos(spinPhase);
            
            // 防止完全变为0造成单一平面问题
            if (Math.Abs(flipFactor) < 0.1) 
            {
                // The magnitude is floored at 0.1 with its sign kept, so ScaleX never reaches
                // zero. Negative values mirror the leaf to show its other side. Math.Sign(0) is
                // avoided by treating 0 as positive.
                flipFactor = 0.1 * Math.Sign(flipFactor == 0 ? 1 : flipFactor);
            }
            
            // 计算最终扁平度
            double finalScaleX = scaleMod * flipFactor;
            double finalScaleY = scaleMod;
            
            // 渐变消失动画
            double opacity = 1.0;
            // Opacity ramps up over the first 0.5 s. It also fades over the last 100 px; for
            // example, currentY = fallHeight − 40 gives edgeFactor 0.6 and opacity 0.4. A settled
            // frame is forced to 0.
            if (t < 0.5)
            {
                // 开始时渐变
                opacity = t / 0.5;
            }
            if (settled)
            {
                // 结束时消失
                opacity = 0;
            }
            else if (currentY > fallHeight - 100)
            {
                // 边缘渐变消失
                double edgeFactor = (currentY - (fallHeight - 100)) / 100.0;
                opacity *= (1 - edgeFactor);
            }

            timePoints.Add(t); 
            xTranslations.Add(offsetX);
            // Y is capped at the fall height so the final frame does not overshoot the bottom.
            yTranslations.Add(Math.Min(currentY, fallHeight));
            angles.Add(angle);
            rotXCenters.Add(horizontalSwing);
            rotYCenters.Add(verticalSwing);
            scalesX.Add(finalScaleX);
            scalesY.Add(finalScaleY);
            opacities.Add(opacity);
            
            t += dt;
        }
        
        // 确保至少有一个时间点
        if (timePoints.Count == 0)
        {
            // If no step was recorded, a single invisible identity frame keeps the lists non-empty
            // so Last() and the key-frame loop have data.
            timePoints.Add(0);
            xTranslations.Add(0);
            yTranslations.Add(0);
            angles.Add(0);
            rotXCenters.Add(0);
            rotYCenters.Add(0);
            scalesX.Add(1);
            scalesY.Add(1);
            opacities.Add(0);
        }
        
        // 计算最终动画时长
        double animDuration = timePoints.Last() + 0.1;
        
        // 创建动画时间轴
        var translateXAnim = new DoubleAnimationUsingKeyFrames();
        translateXAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var translateYAnim = new DoubleAnimationUsingKeyFrames();
        translateYAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var rotationAnim = new DoubleAnimationUsingKeyFrames();
        rotationAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var rotCenterXAnim = new DoubleAnimationUsingKeyFrames();
        rotCenterXAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var rotCenterYAnim = new DoubleAnimationUsingKeyFrames();
        rotCenterYAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var scaleXAnim = new DoubleAnimationUsingKeyFrames();
        scaleXAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var scaleYAnim = new DoubleAnimationUsingKeyFrames();
        scaleYAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        var opacityAnim = new DoubleAnimationUsingKeyFrames();
        opacityAnim.Duration = TimeSpan.FromSeconds(animDuration);
        
        // 添加关键帧
        for (int i = 0; i < timePoints.Count; i++)
        {
            // Sample times become fractions of the shared duration, so all eight timelines stay in
            // step frame for frame.
            double percentTime = timePoints[i] / animDuration;
            
            // 确保时间不超过1
            if (percentTime > 1) percentTime = 1;
            
            // 🚀 使用线性插值
            var xFrame = new LinearDoubleKeyFrame(xTranslations[i], KeyTime.FromPercent(percentTime));
            var yFrame = new LinearDoubleKeyFrame(yTranslations[i], KeyTime.FromPercent(percentTime));
            var angleFrame = new LinearDoubleKeyFrame(angles[i], KeyTime.FromPercent(percentTime));
            var rotCenterXFrame = new LinearDoubleKeyFrame(rotXCenters[i], KeyTime.FromPercent(percentTime));
            var rotCenterYFrame = new LinearDoubleKeyFrame(rotYCenters[i], KeyTime.FromPercent(percentTime));
            var scaleXFrame = new LinearDoubleKeyFrame(scalesX[i], KeyTime.FromPercent(percentTime));
            var scaleYFrame = new LinearDoubleKeyFrame(scalesY[i], KeyTime.FromPercent(percentTime));
            var opacityFrame = new LinearDoubleKeyFrame(opacities[i], KeyTime.FromPercent(percentTime));
            
            translateXAnim.KeyFrames.Add(xFrame);
            translateYAnim.KeyFrames.Add(yFrame);
            rotationAnim.KeyFrames.Add(angleFrame);
            rotCenterXAnim.KeyFrames.Add(rotCenterXFrame);
            rotCenterYAnim.KeyFrames.Add(rotCenterYFrame);
            scaleXAnim.KeyFrames.Add(scaleXFrame);
            scaleYAnim.KeyFrames.Add(scaleYFrame);
            opacityAnim.KeyFrames.Add(opacityFrame);
        }
        
        // 设置动画目标和属性
        Storyboard.SetTarget(translateXAnim, target);
        Storyboard.SetTarget(translateYAnim, target);
        Storyboard.SetTarget(rotationAnim, target);
        Storyboard.SetTarget(rotCenterXAnim, target);
        Storyboard.SetTarget(rotCenterYAnim, target);
        Storyboard.SetTarget(scaleXAnim, target);
        Storyboard.SetTarget(scaleYAnim, target);
        Storyboard.SetTarget(opacityAnim, target);
        
        // Indices 2, 1 and 0 must match the order in which the transforms were added to the group.
        // Reordering them would make these paths hit the wrong transform or fail to resolve.
        Storyboard.SetTargetProperty(translateXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)"));
        Storyboard.SetTargetProperty(translateYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
        Storyboard.SetTargetProperty(rotationAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));
        Storyboard.SetTargetProperty(rotCenterXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.CenterX)"));
        Storyboard.SetTargetProperty(rotCenterYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.CenterY)"));
        Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
        Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
        // Opacity targets the element itself, not a transform, so it fades all of the element's
        // rendering.
        Storyboard.SetTargetProperty(opacityAnim, new PropertyPath("Opacity"));
        
        storyboard.Children.Add(translateXAnim);
        storyboard.Children.Add(translateYAnim);
        storyboard.Children.Add(rotationAnim);
        storyboard.Children.Add(rotCenterXAnim);
        storyboard.Children.Add(rotCenterYAnim);
        storyboard.Children.Add(scaleXAnim);
        storyboard.Children.Add(scaleYAnim);
        storyboard.Children.Add(opacityAnim);
    }

    /// <summary>
    /// Builds a twinkle: the element grows from nothing, flashes one to three times with each flash
    /// usually weaker, and shrinks and fades to zero at Duration (in seconds). It only scales and
    /// rotates, with no translation, so it stays where it is placed.
    /// </summary>
    private void CreateStarryAnimation(Storyboard storyboard, FrameworkElement target)
    {
        // 组合变换
        var transformGroup = new TransformGroup();

        // 只使用缩放和旋转变换
        var scaleTransform = new ScaleTransform(0, 0);
        transformGroup.Children.Add(scaleTransform);
        var rotateTransform = new RotateTransform(0);
        transformGroup.Children.Add(rotateTransform);

        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // 更复杂的闪烁模式 - 快速爆发后逐渐变暗，伴随缩放
        int numSparkles = 1 + Random.Next(3); // 随机1-3闪一下
        // Each flash gets two intervals, a rise and a dim. Example: Duration 2 with two flashes
        // gives an interval of 0.5 s.
        double sparkleInterval = Duration / (numSparkles * 2);

        // 创建缩放动画
        var scaleAnimX = new DoubleAnimationUsingKeyFrames();
        var scaleAnimY = new DoubleAnimationUsingKeyFrames();
        var fadeAnim = new DoubleAnimationUsingKeyFrames();

        // 开始时大小为零且透明
        scaleAnimX.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
        scaleAnimY.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
        fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
        
        // 为每次闪烁创建一系列变化
        scaleAnimX.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sparkleInterval * 0.3))));
        scaleAnimY.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sparkleInterval * 0.3))));
        fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sparkleInterval * 0.3))));
        
        // Example with Duration 2, two flashes and delayFactor 0.8 each: key times are 0.15 (first
        // pop), 0.55 peak, 0.95 dim, 1.35 peak, 1.75 dim, then zero at 2.0.
        double totalDelay = sparkleInterval * 0.3;
        
        // 添加多次闪烁效果，每次略有不同
        for (int i = 0; i < numSparkles; i++)
        {
            // 随机化闪强度和时间
            double delayFactor = 0.7 + Random.NextDouble() * 0.6; // 0.7-1.3倍的间隔时间
            double sizeFactor = 0.6 + Random.NextDouble() * 0.5; // 0.6-1.1的大小因子
            double sparkleFactor = (1 - (i * 0.15)) * sizeFactor; // 每次闪烁减弱一些，但加入随机
            // Example: the first flash with sizeFactor 0.8 gives 0.8. The third flash with
            // sizeFactor 0.6 gives 0.85 × 0.6 = 0.51. The clamp keeps the result in [0.2, 1.0].
            sparkleFactor = Math.Max(0.2, Math.Min(1.0, sparkleFactor)); // 限制范围
            
            // 峰值亮度和大小
            double peakFactor = 1.0 + 0.3 * sparkleFactor;
            // peakFactor therefore falls in 1.06–1.3 and midFactor in 0.74–0.9, so each flash
            // overshoots full size and then settles below it.
            double midFactor = 0.7 + 0.2 * sparkleFactor;
            
            // 增加闪间延迟（可变的）
            totalDelay += sparkleInterval * delayFactor;
            
            // 爆发式闪烁 - 大小变化
            scaleAnimX.KeyFrames.Add(new EasingDoubleKeyFrame(peakFactor, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDelay)), new SineEase { EasingMode = EasingMode.EaseOut }));
            scaleAnimY.KeyFrames.Add(new EasingDoubleKeyFrame(peakFactor, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDelay)), new SineEase { EasingMode = EasingMode.EaseOut }));
            fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0 * sparkleFactor, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDelay))));
            
            // 消散阶段
            totalDelay += sparkleInterval * delayFactor;
            scaleAnimX.KeyFrames.Add(new EasingDoubleKeyFrame(midFactor, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDelay)), new SineEase { EasingMode = EasingMode.EaseIn }));
            scaleAnimY.KeyFrames.Add(new EasingDoubleKeyFrame(midFactor, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDelay)), new SineEase { EasingMode = EasingMode.EaseIn }));
            fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0.3 * sparkleFactor, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDelay))));
        }
        
        // 最终消失
        scaleAnimX.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(Duration))));
        scaleAnimY.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(Duration))));
        fadeAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(Duration))));
        
        scaleAnimX.Duration = TimeSpan.FromSeconds(Duration);
        scaleAnimY.Duration = TimeSpan.FromSeconds(Duration);
        fadeAnim.Duration = TimeSpan.FromSeconds(Duration);
        
        // 设置动画目标
        Storyboard.SetTarget(scaleAnimX, target);
        // Index 0 is the ScaleTransform added first. The RotateTransform at index 1 is installed
        // but never animated here.
        Storyboard.SetTargetProperty(scaleAnimX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
        
        Storyboard.SetTarget(scaleAnimY, target);
        Storyboard.SetTargetProperty(scaleAnimY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

        Storyboard.SetTarget(fadeAnim, target);
        Storyboard.SetTargetProperty(fadeAnim, new PropertyPath("Opacity"));
        
        storyboard.Children.Add(scaleAnimX);
        storyboard.Children.Add(scaleAnimY);
        storyboard.Children.Add(fadeAnim);
    }
}
