/*
 * Two-thumb slider that lets the user pick a sub-range from MinValue to MaxValue inside Minimum to
 * Maximum. On Loaded it looks up the named parts from its XAML and hooks the thumbs' drag events.
 * From then on, every property change, drag step and size change goes through UpdateVisuals, which
 * turns values into pixel offsets along the track's rendered width. A drag converts pixel movement
 * into a value change and writes it through the clamping MinValue and MaxValue setters.
 * RangeChanged is raised for value, format and unit changes made outside a drag, and once when a
 * drag ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EmojiTyping.UI.Controls
{
    public partial class RangeSlider : UserControl
    {
        /// <summary>
        /// Changing either bound only redraws: it does not re-clamp MinValue or MaxValue and does
        /// not raise RangeChanged.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider),
                new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider),
                new PropertyMetadata(100.0, OnRangeChanged));

        /// <summary>
        /// MinValue, MaxValue, ValueFormat and Unit share OnValueChanged, so a change to any of
        /// them redraws and, outside a drag, raises RangeChanged.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(RangeSlider),
                new PropertyMetadata(0.0, OnValueChanged));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(RangeSlider),
                new PropertyMetadata(100.0, OnValueChanged));

        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register("ValueFormat", typeof(string), typeof(RangeSlider),
                new PropertyMetadata("{0:F0}", OnValueChanged));

        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register("Unit", typeof(string), typeof(RangeSlider),
                new PropertyMetadata("", OnValueChanged));

        /// <summary>
        /// Named parts are resolved in RangeSlider_Loaded; any of them may stay null, and
        /// UpdateVisuals then does nothing.
        /// </summary>
        private Thumb? _minThumb;
        private Thumb? _maxThumb;
        private Border? _selectionRange;
        private Border? _trackBackground;
        private TextBlock? _minValueText;
        private TextBlock? _maxValueText;
        /// <summary>
        /// True between a thumb's DragStarted and DragCompleted; it suppresses the per-step
        /// RangeChanged so listeners get one event per drag.
        /// </summary>
        private bool _isDragging;

        public RangeSlider()
        {
            // 必须首先调用 InitializeComponent() 以加载 XAML 中定义的控件
            InitializeComponent();

            // 当UserControl加载完成后再查找并连接控件
            Loaded += RangeSlider_Loaded;
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            // The clamp runs only through this wrapper. Bindings, styles and direct SetValue calls
            // bypass it, so MinValue can still leave the range by those routes.
            // When Minimum has been raised above MaxValue, the value is pinned to Minimum instead of
            // handing Math.Clamp an inverted range, which throws.
            set { SetValue(MinValueProperty, Math.Clamp(value, Minimum, Math.Max(Minimum, MaxValue))); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            // Mirrors the MinValue clamp: the lower bound is MinValue unless Maximum has dropped
            // below it, in which case the value is pinned to Maximum. Example: with MinValue 30
            // and Maximum 100, setting 20 stores 30.
            set { SetValue(MaxValueProperty, Math.Clamp(value, Math.Min(MinValue, Maximum), Maximum)); }
        }

        public string ValueFormat
        {
            get { return (string)GetValue(ValueFormatProperty); }
            set { SetValue(ValueFormatProperty, value); }
        }

        public string Unit
        {
            get { return (string)GetValue(UnitProperty); }
            set { SetValue(UnitProperty, value); }
        }

        public event EventHandler? RangeChanged;

        /// <summary>
        /// Each part is first sought in the control template's name scope and, if not found there,
        /// in the name scope of the XAML content loaded by InitializeComponent.
        /// </summary>
        private void RangeSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // 使用UserControl的Template来FindName
            _minThumb = ((FrameworkTemplate?)this?.Template)?.FindName("PART_MinThumb", this) as Thumb ?? FindName("PART_MinThumb") as Thumb;
            _maxThumb = ((FrameworkTemplate?)this?.Template)?.FindName("PART_MaxThumb", this) as Thumb ?? FindName("PART_MaxThumb") as Thumb;
            _selectionRange = ((FrameworkTemplate?)this?.Template)?.FindName("PART_SelectionRange", this) as Border ?? FindName("PART_SelectionRange") as Border;
            _trackBackground = ((FrameworkTemplate?)this?.Template)?.FindName("PART_TrackBackground", this) as Border ?? FindName("PART_TrackBackground") as Border;
            _minValueText = ((FrameworkTemplate?)this?.Template)?.FindName("PART_MinValueText", this) as TextBlock ?? FindName("PART_MinValueText") as TextBlock;
            _maxValueText = ((FrameworkTemplate?)this?.Template)?.FindName("PART_MaxValueText", this) as TextBlock ?? FindName("PART_MaxValueText") as TextBlock;

            // 绑定拖拽事件
            if (_minThumb != null)
            {
                _minThumb.DragDelta += MinThumb_DragDelta;
                _minThumb.DragStarted += Thumb_DragStarted;
                _minThumb.DragCompleted += Thumb_DragCompleted;
            }

            if (_maxThumb != null)
            {
                _maxThumb.DragDelta += MaxThumb_DragDelta;
                _maxThumb.DragStarted += Thumb_DragStarted;
                _maxThumb.DragCompleted += Thumb_DragCompleted;
            }

            // 强制更新布局
            UpdateLayout();

            // 更新视觉效果
            UpdateVisuals();
        }

        private void Thumb_DragStarted(object? sender, DragStartedEventArgs e)
        {
            _isDragging = true;
        }

        private void Thumb_DragCompleted(object? sender, DragCompletedEventArgs e)
        {
            _isDragging = false;
            // Raised after the flag is cleared, so a completed drag reports the final range once
            // even though the steps inside it were silent.
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void MinThumb_DragDelta(object? sender, DragDeltaEventArgs e)
        {
            // Without the track, or before it has a width, there is no pixel scale, so drag
            // movement is ignored.
            if (_trackBackground == null) return;

            // 使用实际渲染宽度而不是容器宽度
            double actualWidth = _trackBackground.ActualWidth;
            if (actualWidth <= 0) return;

            double valueRange = Maximum - Minimum;
            // Converts pixels to value units: with Minimum 0, Maximum 100 and a 200 px track, a
            // HorizontalChange of 10 gives 10 × (100 / 200) = 5.
            double deltaValue = e.HorizontalChange * (valueRange / actualWidth);

            // The MinValue thumb cannot pass MaxValue or go below Minimum; the setter then clamps
            // once more.
            double newMinValue = Math.Clamp(MinValue + deltaValue, Minimum, MaxValue);
            MinValue = newMinValue;
        }

        private void MaxThumb_DragDelta(object? sender, DragDeltaEventArgs e)
        {
            if (_trackBackground == null) return;

            // 使用实际渲染宽度而不是容器宽度
            double actualWidth = _trackBackground.ActualWidth;
            if (actualWidth <= 0) return;

            double valueRange = Maximum - Minimum;
            double deltaValue = e.HorizontalChange * (valueRange / actualWidth);

            // The MaxValue thumb is held between MinValue and Maximum, so the two thumbs can meet
            // but not cross.
            double newMaxValue = Math.Clamp(MaxValue + deltaValue, MinValue, Maximum);
            MaxValue = newMaxValue;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RangeSlider slider)
            {
                slider.UpdateVisuals();
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RangeSlider slider)
            {
                slider.UpdateVisuals();
                if (!slider._isDragging)
                {
                    slider.RangeChanged?.Invoke(slider, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Maps each value linearly onto the track: position = (value − Minimum) / (Maximum −
        /// Minimum) × track width. Example: Minimum 0, Maximum 100, width 200, MinValue 25 and
        /// MaxValue 75 give positions 50 and 150.
        /// </summary>
        private void UpdateVisuals()
        {
            // Property callbacks can run before Loaded has found the parts, so this returns until
            // all six exist.
            if (_trackBackground == null || _minThumb == null || _maxThumb == null || _selectionRange == null || _minValueText == null || _maxValueText == null)
                return;

            // 使用实际渲染宽度
            double actualWidth = _trackBackground.ActualWidth;
            if (actualWidth <= 0) return;

            double valueRange = Maximum - Minimum;
            // A zero or inverted range would divide by zero or flip the positions, so the layout
            // is left as it was.
            if (valueRange <= 0) return;

            // 计算位置
            double minPosition = (MinValue - Minimum) / valueRange * actualWidth;
            double maxPosition = (MaxValue - Minimum) / valueRange * actualWidth;

            // 更新滑块位置
            Canvas.SetLeft(_minThumb, minPosition - _minThumb.ActualWidth / 2);
            Canvas.SetLeft(_maxThumb, maxPosition - _maxThumb.ActualWidth / 2);

            // 更新选择范围
            _selectionRange.Width = maxPosition - minPosition;
            _selectionRange.Margin = new Thickness(minPosition, 0, 0, 0);

            // 更新数值显示
            _minValueText.Text = string.Format(ValueFormat, MinValue) + Unit;
            _maxValueText.Text = string.Format(ValueFormat, MaxValue) + Unit;
        }

        /// <summary>
        /// Positions depend on the track's ActualWidth, so they are recomputed whenever the
        /// control's rendered size changes.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateVisuals();
        }
    }
}
