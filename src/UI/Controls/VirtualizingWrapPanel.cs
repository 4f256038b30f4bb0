/*
 * Lays out the items of an owning ItemsControl as a grid of fixed-size cells filled row by row,
 * creating containers only for rows near the visible area. Measure derives the cells per row and
 * the row count, clamps the vertical offset, drops containers outside the visible rows plus a
 * two-row margin on each side, and generates and measures the rest through the
 * ItemContainerGenerator. Arrange positions each realized container from its item index, centering
 * the row block horizontally and shifting it up by the vertical offset. The IScrollInfo members
 * expose extent, viewport and offset to the owning ScrollViewer; every offset change forces a new
 * measure, so scrolling reuses the same realize-and-clean pass.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EmojiTyping.UI.Controls
{
    /// <summary>
    /// 一个支持虚拟化的自动换行面板 (类似 WrapPanel + VirtualizingStackPanel，但高度优化)
    /// </summary>
    public class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// These are cached copies of the ItemWidth and ItemHeight dependency properties, refreshed
        /// in OnItemSizeChanged and read by layout and scrolling instead of GetValue. Their
        /// defaults match the registered 96.0, so they agree before any change.
        /// </summary>
        double _itemWidth = 96;
        double _itemHeight = 96;
        /// <summary>
        /// Both MeasureOverride and ArrangeOverride recompute this from the width each one
        /// receives. MakeVisible uses whichever value was set last to turn an index into a row.
        /// </summary>
        int _itemsPerRow = 1;

        private ScrollViewer _owner;
        private bool _canHorizontallyScroll = false;
        private bool _canVerticallyScroll = false;
        private int _totalRows = 0;

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register("ItemWidth", typeof(double), typeof(VirtualizingWrapPanel),
                new PropertyMetadata(96.0, OnItemSizeChanged));

        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double), typeof(VirtualizingWrapPanel),
                new PropertyMetadata(96.0, OnItemSizeChanged));

        private static void OnItemSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VirtualizingWrapPanel panel)
            {
                panel._itemWidth = panel.ItemWidth;
                panel._itemHeight = panel.ItemHeight;
                panel.InvalidateMeasure();
            }
        }

        /// <summary>
        /// _extent is the full scrollable size. _viewport is the raw availableSize from the last
        /// measure, so it can be infinite, unlike the fallback sizes used in the layout math.
        /// </summary>
        private Size _extent = new Size(0, 0);
        private Size _viewport = new Size(0, 0);
        private Point _offset = new Point(0, 0);

        public VirtualizingWrapPanel()
        {
            RenderTransform = new TranslateTransform();
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            // The generator has already dropped the containers of removed and moved items, and
            // holds a new container for a replaced one; the old containers leave InternalChildren
            // here (a replaced item is unrealized too, so the next measure inserts its container).
            if (args.ItemUICount > 0)
            {
                switch (args.Action)
                {
                    case NotifyCollectionChangedAction.Remove:
                        RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        GetGenerator().Remove(args.Position, args.ItemUICount);
                        RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                        break;
                    case NotifyCollectionChangedAction.Move:
                        // A move uses OldPosition because the stale containers still sit where the
                        // items were before the move.
                        RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                        break;
                }
            }
            // Every change, including Add and Reset, leads to a new measure, which generates
            // containers for newly visible items.
            InvalidateMeasure();
            InvalidateArrange();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded or non-positive size falls back to 600 high and 400 wide so that the
            // row count and visible range stay finite. The extent width and the scroll viewport
            // still use the real availableSize.
            double viewportHeight = double.IsInfinity(availableSize.Height) ? 600 : availableSize.Height;
            double viewportWidth = double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width;

            if (viewportHeight <= 0) viewportHeight = 600;
            if (viewportWidth <= 0) viewportWidth = 400;

            IItemContainerGenerator generator = this.GetGenerator();
            // Returning here leaves the extent and viewport from the previous pass untouched.
            if (generator == null) return new Size(viewportWidth, 0);
            int itemCount = GetItemCount();

            if (itemCount == 0)
            {
                _extent = new Size(0, 0);
                UpdateScrollInfo(availableSize);
                return new Size(0, 0);
            }

            // For example, a width of 400 with 96-wide items gives (int)4.16 = 4 per row, and 10
            // items then need Ceiling(10/4) = 3 rows. Max(1, …) keeps one item per row when the
            // viewport is narrower than an item, which also avoids dividing by zero.
            _itemsPerRow = Math.Max(1, (int)(viewportWidth / _itemWidth));
            _totalRows = (int)Math.Ceiling((double)itemCount / _itemsPerRow);
            // After the item count shrinks, the old offset may lie past the new extent; it is
            // pulled back into range so that the visible rows are still generated.
            _offset.Y = Math.Max(0, Math.Min(_offset.Y, _totalRows * _itemHeight - viewportHeight));

            // 确定可见行范围
            int firstVisibleRow = (int)Math.Floor(_offset.Y / _itemHeight);
            // With offset 200, viewport 600 and height 96, the first row is Floor(200/96) = 2 and
            // the last is Ceiling(800/96) = 9. The buffer widens this to rows 0 through 11, capped
            // at _totalRows - 1.
            int lastVisibleRow = (int)Math.Ceiling((_offset.Y + viewportHeight) / _itemHeight);

            // 额外多生成几行作为缓冲，确保滚动流畅
            firstVisibleRow = Math.Max(0, firstVisibleRow - 2);
            lastVisibleRow = Math.Min(_totalRows - 1, lastVisibleRow + 2);

            int firstVisibleIndex = firstVisibleRow * _itemsPerRow;
            // Rows become item indices; for example, rows 0 to 2 with 4 per row give indices 0 to
            // 11. The cap at itemCount - 1 stops at the end of a partly filled last row.
            int lastVisibleIndex = Math.Min(itemCount - 1, ((lastVisibleRow + 1) * _itemsPerRow) - 1);

            // 清理不可见项
            CleanUpItems(firstVisibleIndex, lastVisibleIndex);

            // 开始生成/测量项
            GeneratorPosition startPosition = generator.GeneratorPositionFromIndex(firstVisibleIndex);
            // An Offset of 0 means the item is already realized and its container sits at Index.
            // Otherwise Index names the nearest realized container before it, or -1 if there is
            // none, so a new container goes in at Index + 1.
            int childIndex = (startPosition.Offset == 0) ? startPosition.Index : startPosition.Index + 1;

            // Passing true lets generation start on an already realized container; GenerateNext
            // then returns that container with newlyRealized false, so it is only measured again.
            using (generator.StartAt(startPosition, GeneratorDirection.Forward, true))
            {
                for (int i = firstVisibleIndex; i <= lastVisibleIndex; i++)
                {
                    bool newlyRealized;
                    UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;
                    if (newlyRealized)
                    {
                        // Inserting at childIndex keeps InternalChildren in the same order as the
                        // generator's realized items, which CleanUpItems, ArrangeOverride and
                        // MakeVisible rely on when mapping a child position back to an item index.
                        if (childIndex >= InternalChildren.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(childIndex, child);
                        }
                        generator.PrepareItemContainer(child);
                    }
                    // Every cell is measured at exactly ItemWidth by ItemHeight, whatever its
                    // content would prefer.
                    child?.Measure(new Size(_itemWidth, _itemHeight));
                    childIndex++;
                }
            }

            // The extent width uses the full row width only when the available width is unbounded.
            // The height covers every row, so 3 rows of 96 give 288.
            _extent = new Size(
                double.IsInfinity(availableSize.Width) ? (_itemsPerRow * _itemWidth) : availableSize.Width,
                _totalRows * _itemHeight);
            UpdateScrollInfo(availableSize);

            // 返回一个合理的测量大小，而不是盲目地返回 availableSize.Width
            return new Size(Math.Min(availableSize.Width, _extent.Width), Math.Min(availableSize.Height, _extent.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            IItemContainerGenerator generator = this.GetGenerator();
            if (generator == null) return finalSize;

            // This is recomputed from the final width, which can differ from the one used in
            // measure, for instance when measure saw an infinite width and used 400.
            _itemsPerRow = Math.Max(1, (int)(finalSize.Width / _itemWidth));
            double totalItemsWidth = _itemsPerRow * _itemWidth;
            // Leftover width is split evenly on both sides: a width of 400 with 4 × 96 = 384
            // leaves 16, so each row starts at x = 8.
            double leftOffset = Math.Max(0, (finalSize.Width - totalItemsWidth) / 2.0);

            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];

                // GeneratorPosition(i, 0) names the i-th realized container; a negative result
                // means no item matches, and that child is not arranged this pass.
                int globalIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));

                if (globalIndex >= 0)
                {
                    int row = globalIndex / _itemsPerRow;
                    int col = globalIndex % _itemsPerRow;
                    double x = leftOffset + (col * _itemWidth);
                    // Rows are placed at their absolute position minus the offset, so rows
                    // scrolled past get a negative y. Index 9 with 4 per row sits in row 2, column
                    // 1, at x = 8 + 96 = 104 and y = 192 - offset.
                    double y = (row * _itemHeight) - _offset.Y;

                    child.Arrange(new Rect(x, y, _itemWidth, _itemHeight));
                }
            }
            return finalSize;
        }

        private IItemContainerGenerator GetGenerator()
        {
            // 标准 VirtualizingPanel 自带的 ItemContainerGenerator 始终指向外置 ItemsControl 即：ItemsOwner
            var generator = this.ItemContainerGenerator;
            if (generator != null) return generator;
            
            // 寻找 ItemsOwner (兜底)
            var itemsControl = ItemsControl.GetItemsOwner(this);
            if (itemsControl != null)
            {
                generator = itemsControl.ItemContainerGenerator;
            }
            return generator;
        }

        private int GetItemCount()
        {
            var itemsControl = ItemsControl.GetItemsOwner(this);
            // Counts every item, realized or not; with no owning ItemsControl the count is 0 and
            // measure produces an empty panel.
            return itemsControl?.Items.Count ?? 0;
        }

        /// <summary>
        /// Children are walked from last to first so that removing one does not shift the positions
        /// still to be visited. Each out-of-range container is removed from the generator and from
        /// InternalChildren at the same position, keeping the two aligned.
        /// </summary>
        private void CleanUpItems(int firstVisibleIndex, int lastVisibleIndex)
        {
            IItemContainerGenerator generator = this.GetGenerator();
            if (generator == null) return;

            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                GeneratorPosition pos = new GeneratorPosition(i, 0);
                int index = generator.IndexFromGeneratorPosition(pos);

                if (index < firstVisibleIndex || index > lastVisibleIndex)
                {
                    generator.Remove(pos, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        // 滚动接口实现
        void UpdateScrollInfo(Size availableSize)
        {
            // InvalidateScrollInfo makes the ScrollViewer read the extent, viewport and offsets
            // again after each measure.
            _viewport = availableSize;
            if (_owner != null) _owner.InvalidateScrollInfo();
        }

        public bool CanVerticallyScroll { set { _canVerticallyScroll = value; } get { return _canVerticallyScroll; } }
        public bool CanHorizontallyScroll { set { _canHorizontallyScroll = value; } get { return _canHorizontallyScroll; } }

        public double ExtentWidth => _extent.Width;
        public double ExtentHeight => _extent.Height;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => _offset.X;
        public double VerticalOffset => _offset.Y;

        /// <summary>
        /// The ScrollViewer assigns itself here; until it does, offset changes and measures notify
        /// no one.
        /// </summary>
        public ScrollViewer ScrollOwner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// Line steps move one row or column, page steps move one viewport, and wheel steps move
        /// three rows or columns; every step goes through the clamping setters below.
        /// </summary>
        public void LineUp() => SetVerticalOffset(_offset.Y - _itemHeight);
        public void LineDown() => SetVerticalOffset(_offset.Y + _itemHeight);
        public void LineLeft() => SetHorizontalOffset(_offset.X - _itemWidth);
        public void LineRight() => SetHorizontalOffset(_offset.X + _itemWidth);

        public void PageUp() => SetVerticalOffset(_offset.Y - _viewport.Height);
        public void PageDown() => SetVerticalOffset(_offset.Y + _viewport.Height);
        public void PageLeft() => SetHorizontalOffset(_offset.X - _viewport.Width);
        public void PageRight() => SetHorizontalOffset(_offset.X + _viewport.Width);

        public void MouseWheelUp() => SetVerticalOffset(_offset.Y - (_itemHeight * 3));
        public void MouseWheelDown() => SetVerticalOffset(_offset.Y + (_itemHeight * 3));
        public void MouseWheelLeft() => SetHorizontalOffset(_offset.X - (_itemWidth * 3));
        public void MouseWheelRight() => SetHorizontalOffset(_offset.X + (_itemWidth * 3));

        public void SetHorizontalOffset(double offset)
        {
            // When the content fits within the viewport, the upper bound is at or below 0, and Max
            // pins the offset to 0.
            offset = Math.Max(0, Math.Min(offset, this.ExtentWidth - this.ViewportWidth));
            if (offset != _offset.X)
            {
                _offset.X = offset;
                InvalidateMeasure();
                _owner?.InvalidateScrollInfo();
            }
        }

        public void SetVerticalOffset(double offset)
        {
            // For example, an extent of 288 with a viewport of 200 allows at most 88, so a request
            // for 150 becomes 88. An infinite viewport makes the bound negative infinity, which
            // pins the offset to 0.
            offset = Math.Max(0, Math.Min(offset, this.ExtentHeight - this.ViewportHeight));
            // An unchanged value skips the remeasure and the ScrollViewer notification.
            if (offset != _offset.Y)
            {
                _offset.Y = offset;
                InvalidateMeasure();
                _owner?.InvalidateScrollInfo();
            }
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            // 简单的确保可见处理：获取目标元素的位置并滚动到该位置
            if (visual == null) return Rect.Empty;
            // Unlike the layout methods, this reads ItemContainerGenerator directly, without the
            // owner lookup in GetGenerator.
            var generator = this.ItemContainerGenerator;
            if (generator == null) return Rect.Empty;

            int index = -1;
            // Only realized children are searched; a visual not among them leaves index at -1, and
            // nothing scrolls.
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                if (InternalChildren[i] == visual)
                {
                    index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                    break;
                }
            }

            if (index >= 0)
            {
                // Integer division gives the row: index 9 with 4 per row is row 2, with top 192
                // and bottom 288. The offset moves just enough to bring that row's top or bottom
                // to the matching viewport edge, and a fully visible row causes no scroll.
                double targetTop = (index / _itemsPerRow) * _itemHeight;
                double targetBottom = targetTop + _itemHeight;

                if (targetTop < _offset.Y)
                {
                    SetVerticalOffset(targetTop);
                }
                else if (targetBottom > _offset.Y + _viewport.Height)
                {
                    SetVerticalOffset(targetBottom - _viewport.Height);
                }
            }
            // The rectangle passed in is returned unchanged, whether or not a scroll happened.
            return rectangle;
        }
    }
}
