/*
 * Rich text box derived from Emoji.Wpf.RichTextBox that builds its own plain-text copy of the
 * selection, so emoji held as embedded UI elements come out as text. ExtractSelectedContent serves
 * the Copy command, the DataObject copying event and Ctrl+Delete. It walks the document's blocks,
 * reads paragraphs inline by inline through ExtractInlinesContent, and reads other blocks with the
 * context-position scan in ExtractContentByTextPointer, falling back to that scan and then to
 * Selection.Text. Embedded elements become text through ExtractFromUIContainer and
 * ExtractFromElement, which read a Text property by reflection or a string Tag on an Image. The
 * mouse, selection and text-change overrides swallow argument and invalid-operation exceptions
 * whose message mentions TextPointer or TextTree.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace EmojiTyping.UI.Controls
{
    /// <summary>
    /// 安全的 EmojiRichTextBox 包装器
    /// 用于保护原版 EmojiRichTextBox 免受 TextPointer 异常影响
    /// 同时处理 emoji 和文字混合内容的复制
    /// </summary>
    public class SafeEmojiRichTextBox : Emoji.Wpf.RichTextBox
    {
        /// <summary>
        /// Both a Copy command binding and a copying handler are registered on the instance, so the
        /// custom extraction is tried whether copying arrives as the command or as the DataObject
        /// copying event.
        /// </summary>
        public SafeEmojiRichTextBox() : base()
        {
            // 添加复制事件处理
            DataObject.AddCopyingHandler(this, OnCopying);

            // 添加复制命令绑定
            var copyCommandBinding = new CommandBinding(ApplicationCommands.Copy, OnCopyCommand, CanCopyCommand);
            this.CommandBindings.Add(copyCommandBinding);

            // 添加 Ctrl+Delete 支持
            this.PreviewKeyDown += SafeEmojiRichTextBox_PreviewKeyDown;
        }

        /// <summary>
        /// Enables Copy only for a non-empty selection; marking the query handled keeps it from
        /// routing further.
        /// </summary>
        private void CanCopyCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !Selection.IsEmpty;
            e.Handled = true;
        }

        private void SafeEmojiRichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Delete with a selection copies the selection to the clipboard. When something
            // was extracted, the key is marked handled and the selection is not deleted; when
            // nothing was extracted, or extraction throws, the key is left to the default
            // handling.
            if (e.Key == Key.Delete && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !Selection.IsEmpty)
            {
                try
                {
                    string content = ExtractSelectedContent();

                    if (!string.IsNullOrEmpty(content))
                    {
                        var dataObject = new DataObject();
                        // Both the Unicode and ANSI text formats are set, so readers asking for
                        // either one find the text.
                        dataObject.SetText(content, TextDataFormat.UnicodeText);
                        dataObject.SetText(content, TextDataFormat.Text);
                        // Passing true asks the clipboard to keep the data after the application
                        // exits.
                        Clipboard.SetDataObject(dataObject, true);
                        e.Handled = true; // Prevent default deletion
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 提取选中的内容，包括emoji和文字
        /// </summary>
        private string ExtractSelectedContent()
        {
            try
            {
                if (Selection.IsEmpty)
                    return string.Empty;

                var result = new StringBuilder();
                var selStart = Selection.Start;
                var selEnd = Selection.End;

                // Tracks whether a separator is needed: a newline goes before every intersecting
                // block except the first, so three selected paragraphs give text, newline, text,
                // newline, text.
                bool isFirstParagraph = true;

                // 遍历所有段落
                foreach (var block in Document.Blocks)
                {
                    if (block is Paragraph paragraph)
                    {
                        // 检查段落是否与选区相交
                        var pStart = paragraph.ContentStart;
                        var pEnd = paragraph.ContentEnd;

                        // 简单的相交检查：段落结束位置在选区开始之后，且段落开始位置在选区结束之前
                        if (pEnd.CompareTo(selStart) > 0 && pStart.CompareTo(selEnd) < 0)
                        {
                            // The intersection test is strict, so a paragraph that ends exactly
                            // where the selection starts, or starts where it ends, adds neither
                            // text nor a newline.
                            if (!isFirstParagraph) result.Append(Environment.NewLine);
                            isFirstParagraph = false;

                            ExtractInlinesContent(paragraph.Inlines, selStart, selEnd, result);
                        }
                    }
                    else if (block.ContentEnd.CompareTo(selStart) > 0 && block.ContentStart.CompareTo(selEnd) < 0)
                    {
                        // 列表、表格等其他块：取其与选区的交集，按 TextPointer 扫描提取
                        if (!isFirstParagraph) result.Append(Environment.NewLine);
                        isFirstParagraph = false;

                        // The block is clipped to the selection using the later of the two starts
                        // and the earlier of the two ends. Example: a list that begins before the
                        // selection contributes only from the selection start onward.
                        var bStart = selStart.CompareTo(block.ContentStart) > 0 ? selStart : block.ContentStart;
                        var bEnd = selEnd.CompareTo(block.ContentEnd) < 0 ? selEnd : block.ContentEnd;
                        result.Append(ExtractContentByTextPointer(bStart, bEnd));
                    }
                }

                string content = result.ToString();
                // When the block walk yields nothing, the content is read with a pointer scan
                // over the whole selection instead.
                if (string.IsNullOrEmpty(content))
                {
                    content = ExtractContentByTextPointer(selStart, selEnd);
                }
                return content;
            }
            catch (Exception)
            {
                // 如果出现异常，回退到基本文本选择
                return Selection.Text;
            }
        }

        /// <summary>
        /// 递归提取内联容器中的内容
        /// </summary>
        private void ExtractInlinesContent(InlineCollection inlines, TextPointer start, TextPointer end, StringBuilder sb)
        {
            // The same strict intersection test skips inlines wholly outside start to end. A
            // failure on one inline is swallowed and the loop moves on, so one bad element does
            // not lose the rest of the paragraph.
            foreach (var inline in inlines)
            {
                try
                {
                    var iStart = inline.ContentStart;
                    var iEnd = inline.ContentEnd;

                    // Check intersection with selection
                    if (iEnd.CompareTo(start) <= 0 || iStart.CompareTo(end) >= 0)
                        continue; // No intersection

                    if (inline is Run run)
                    {
                        // Use TextRange to extract text properly, handling partial selection using intersection
                        // TextPointer.CompareTo check already done above for overall intersection

                        var intersectStart = start.CompareTo(iStart) > 0 ? start : iStart;
                        var intersectEnd = end.CompareTo(iEnd) < 0 ? end : iEnd;

                        // Only a Run is clipped to the selection, from the later start to the
                        // earlier end; selecting "llo w" inside a Run "hello world" yields just
                        // that text.
                        var range = new TextRange(intersectStart, intersectEnd);
                        sb.Append(range.Text);
                    }
                    else if (inline is InlineUIContainer container)
                    {
                        // An InlineUIContainer without a child contributes nothing.
                        if (container.Child != null)
                        {
                            ExtractFromUIContainer(container, sb);
                        }
                    }
                    else if (inline is Span span)
                    {
                        // Span subclasses such as Bold, Italic and Hyperlink are walked
                        // recursively with the same selection bounds, so nested Runs are clipped
                        // too.
                        ExtractInlinesContent(span.Inlines, start, end, sb);
                    }
                    else
                    {
                        // 其他类型的inline元素
                        // 尝试通过反射获取Text属性
                        var textProperty = inline.GetType().GetProperty("Text");
                        // A Text property found by reflection is taken whole, without clipping to
                        // the selection.
                        if (textProperty != null)
                        {
                            var textValue = textProperty.GetValue(inline) as string;
                            if (!string.IsNullOrEmpty(textValue))
                            {
                                sb.Append(textValue);
                            }
                        }
                        else
                        {
                            // 最后尝试使用TextRange（取元素的外边界，软换行等空元素才能得到换行）
                            var fallbackRange = new TextRange(inline.ElementStart, inline.ElementEnd);
                            sb.Append(fallbackRange.Text);
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// 从UI容器中提取内容（用于emoji等）
        /// </summary>
        private void ExtractFromUIContainer(InlineUIContainer container, StringBuilder sb)
        {
            // Reading order: a non-empty public Text property found by reflection wins. The type
            // checks below are reached only when there is no such property or it yields null or
            // empty, and a child matching none of them adds nothing.
            if (container.Child == null) return;

            var child = container.Child;

            // 处理emoji控件
            var textProperty = child.GetType().GetProperty("Text");
            if (textProperty != null)
            {
                var textValue = textProperty.GetValue(child) as string;
                if (!string.IsNullOrEmpty(textValue))
                {
                    sb.Append(textValue);
                    return;
                }
            }

            // 尝试作为Emoji.Wpf.TextBlock处理
            if (child is Emoji.Wpf.TextBlock emojiTextBlock)
            {
                sb.Append(emojiTextBlock.Text);
                return;
            }

            // 尝试作为普通TextBlock处理
            if (child is TextBlock textBlock)
            {
                sb.Append(textBlock.Text);
                return;
            }

            // 处理图片类emoji
            if (child is Image image && image.Tag is string imageTag)
            {
                // An Image counts only when its Tag holds a string, which is appended as the
                // emoji's text.
                sb.Append(imageTag);
                return;
            }
        }

        /// <summary>
        /// 通过TextPointer范围提取内容（基于EmojiRichTextBox.Text属性的实现原理）
        /// </summary>
        private string ExtractContentByTextPointer(TextPointer start, TextPointer end)
        {
            // Steps through start to end one context position at a time, dispatching on what lies
            // just ahead of the pointer. processedElements remembers elements already read, so an
            // element met again in another case is not added twice.
            var result = new StringBuilder();

            // 使用TextPointer.GetNextContextPosition方法遍历内容
            var current = start;
            var processedElements = new System.Collections.Generic.HashSet<object>();

            while (current != null && current.CompareTo(end) < 0)
            {
                // 根据上下文类型处理内容
                var context = current.GetPointerContext(LogicalDirection.Forward);

                switch (context)
                {
                    case TextPointerContext.Text:
                        // 纯文本内容
                        var nextPosition = current.GetNextContextPosition(LogicalDirection.Forward);
                        // A text run that extends past end is cut at end, so only the selected
                        // part is read.
                        if (nextPosition != null && nextPosition.CompareTo(end) > 0)
                            nextPosition = end;

                        if (nextPosition != null)
                        {
                            var textRange = new TextRange(current, nextPosition);
                            result.Append(textRange.Text);
                        }
                        break;

                    // The Paragraph test requires earlier output, so the first paragraph of the
                    // range gets no leading newline while a later one does; two list items give
                    // item, newline, item.
                    case TextPointerContext.ElementStart:
                        // 检查是否是emoji或其他内容元素
                        var adjacentForElement = current.GetAdjacentElement(LogicalDirection.Forward);
                        // 软换行处，以及选区内后续段落（列表项、单元格中的段落）之前，补上换行
                        if (adjacentForElement is LineBreak || (adjacentForElement is Paragraph && result.Length > 0))
                            result.Append(Environment.NewLine);
                        // A Run is skipped: its text is read by the Text case below, clipped to
                        // the selection, so it is neither doubled nor taken beyond the selection.
                        if (adjacentForElement != null && !(adjacentForElement is Run) && !processedElements.Contains(adjacentForElement))
                        {
                            processedElements.Add(adjacentForElement);
                            // An element with a Text property contributes all of it.
                            ExtractFromElement(adjacentForElement, result);
                        }
                        break;

                    case TextPointerContext.EmbeddedElement:
                        // InlineUIContainer (emoji通常是这种类型)
                        var adjacent = current.GetAdjacentElement(LogicalDirection.Forward);
                        // Because the set is shared, a container already read at its ElementStart
                        // is not read again here.
                        if (adjacent != null && !processedElements.Contains(adjacent))
                        {
                            if (adjacent is InlineUIContainer container)
                            {
                                processedElements.Add(adjacent);
                                ExtractFromUIContainer(container, result);
                            }
                        }
                        break;
                }

                // Advancing by context position visits each element boundary and text run once;
                // past the last position this returns null and ends the loop.
                current = current.GetNextContextPosition(LogicalDirection.Forward);
            }

            return result.ToString();
        }

        /// <summary>
        /// 从文档元素中提取文本（包括UIElement和InlineUIContainer）
        /// </summary>
        private void ExtractFromElement(object element, StringBuilder sb)
        {
            // Elements with neither a non-empty Text property nor the InlineUIContainer type, such
            // as Paragraph or Span, add nothing here; their text is read from the Text contexts
            // inside them.
            if (element == null) return;

            // 首先尝试获取Text属性（Emoji.Wpf.TextBlock等）
            var textProperty = element.GetType().GetProperty("Text");
            if (textProperty != null)
            {
                var textValue = textProperty.GetValue(element) as string;
                if (!string.IsNullOrEmpty(textValue))
                {
                    sb.Append(textValue);
                    return;
                }
            }

            // 如果是InlineUIContainer，递归处理其Child
            if (element is InlineUIContainer container)
            {
                ExtractFromUIContainer(container, sb);
                return;
            }
        }

        /// <summary>
        /// 处理 Ctrl+C 复制命令
        /// </summary>
        private void OnCopyCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (!Selection.IsEmpty)
                {
                    var selectedContent = ExtractSelectedContent();
                    if (!string.IsNullOrEmpty(selectedContent))
                    {
                        // 手动设置剪贴板，确保emoji内容正确复制
                        Clipboard.SetText(selectedContent);
                    }
                }
                // The command is marked handled whenever extraction runs without throwing, even if
                // it produced no text, and in that case the clipboard is left unchanged.
                e.Handled = true;
            }
            catch (Exception)
            {
                // 如果出现异常，让默认复制行为继续
            }
        }

        /// <summary>
        /// 处理通过右键菜单或其他方式的复制操作
        /// </summary>
        private void OnCopying(object sender, DataObjectCopyingEventArgs e)
        {
            try
            {
                if (!Selection.IsEmpty)
                {
                    // 使用自定义提取方法替代基本文本选择
                    string emojiAwareContent = ExtractSelectedContent();

                    // With an empty extraction the copying event is left alone, so the built-in
                    // copy goes ahead.
                    if (!string.IsNullOrEmpty(emojiAwareContent))
                    {
                        // 创建包含正确内容的数据对象，使用多种格式确保兼容性
                        var dataObject = new DataObject();

                        // 设置文本内容 - 确保emoji等字符正确处理
                        dataObject.SetText(emojiAwareContent, TextDataFormat.UnicodeText);
                        dataObject.SetText(emojiAwareContent, TextDataFormat.Text);

                        // 使用 Clipboard API 来确保兼容性
                        Clipboard.SetDataObject(dataObject, true);

                        // The built-in copy is cancelled only once the clipboard is written here;
                        // if the write throws, it goes ahead as the handler below says.
                        e.CancelCommand(); // 取消默认的复制行为
                    }
                }
            }
            catch (Exception)
            {
                // 如果出现异常，让默认复制行为继续
            }
        }

        /// <summary>
        /// 安全的鼠标点击事件处理
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            try
            {
                // Only exceptions whose message contains TextPointer or TextTree are caught, and a
                // caught one marks the mouse event handled. Because the match is on message text,
                // any other exception, or one with different wording, propagates.
                base.OnMouseDown(e);
            }
            catch (ArgumentException ex) when (ex.Message.Contains("TextPointer") || ex.Message.Contains("TextTree"))
            {
                // 忽略 TextPointer 在更改树中的异常
                e.Handled = true;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("TextPointer") || ex.Message.Contains("TextTree"))
            {
                // 忽略 TextPointer 相关的操作异常
                e.Handled = true;
            }
        }

        /// <summary>
        /// 安全的选择变化事件处理
        /// </summary>
        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            try
            {
                // Uses the same message filter as OnMouseDown; a caught exception ends the base
                // handling early and is otherwise ignored, and the event is not marked handled.
                base.OnSelectionChanged(e);
            }
            catch (ArgumentException ex) when (ex.Message.Contains("TextPointer") || ex.Message.Contains("TextTree"))
            {
                // 忽略 TextPointer 异常
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("TextPointer") || ex.Message.Contains("TextTree"))
            {
                // 忽略 TextPointer 相关异常
            }
        }

        /// <summary>
        /// 安全的文本变化事件处理
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            try
            {
                // Uses the same filter again; if the base handler throws a matching exception,
                // whatever it had left to do is skipped and the control carries on.
                base.OnTextChanged(e);
            }
            catch (ArgumentException ex) when (ex.Message.Contains("TextPointer") || ex.Message.Contains("TextTree"))
            {
                // 忽略 TextPointer 异常
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("TextPointer") || ex.Message.Contains("TextTree"))
            {
                // 忽略 TextPointer 相关异常
            }
        }
    }
}
