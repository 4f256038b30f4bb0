/*
 * Edits a multi-colour scheme, made of a name and a list of colour strings, with one row per
 * colour in ColorsPanel. The constructor works on a clone of the given scheme, or on a new one,
 * builds the rows and then draws a preview. Every add, delete or text edit re-reads the colours
 * from the row text boxes and redraws the preview with randomly chosen colours. The rows are the
 * live state, and _scheme gets nothing from them until save. Save copies the name and 2 to 20
 * non-blank colour texts into _scheme, exposes it through EditedScheme and sets IsSaved and
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using EmojiTyping.Models;
using Forms = System.Windows.Forms;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// 自定义多色方案编辑器窗口
    /// </summary>
    public partial class CustomColorSchemeEditorWindow : Window
    {
        /// <summary>
        /// Working copy, built by Clone in edit mode or new in create mode; it reaches the caller
        /// only through EditedScheme after a successful save.
        /// </summary>
        private CustomColorScheme _scheme;
        /// <summary>
        /// True when a scheme was passed in; here it only chooses the title text.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Shared by UpdatePreview, which picks a colour per character, and by
        /// AddColorButton_Click, which picks a default colour for a new row.
        /// </summary>
        private Random _random = new Random();

        /// <summary>
        /// Stays null unless SaveButton_Click succeeds, because the cancel and close handlers never
        /// set it.
        /// </summary>
        public CustomColorScheme? EditedScheme { get; private set; }
        public bool IsSaved { get; private set; }

        public CustomColorSchemeEditorWindow(CustomColorScheme? scheme = null)
        {
            InitializeComponent();
            
            _isEditMode = scheme != null;
            _scheme = scheme != null ? scheme.Clone(true) : new CustomColorScheme();
            
            // The rows must exist before UpdatePreview runs, because the preview reads its colours
            // from the row text boxes and not from _scheme.
            LoadSchemeToUI();
            UpdatePreview();
            
            TitleTextBlock.Text = _isEditMode ? "编辑多色方案" : "自定义多色方案";
        }

        /// <summary>
        /// An empty colour list gets two defaults written into _scheme itself, so the editor always
        /// opens with the two-row minimum that DeleteColorRow and Save enforce.
        /// </summary>
        private void LoadSchemeToUI()
        {
            SchemeNameTextBox.Text = _scheme.Name;
            
            // Clearing first matters because AddColorRow numbers each new row from the panel's
            // child count, so numbering starts again at 1.
            ColorsPanel.Children.Clear();
            
            if (_scheme.Colors.Count == 0)
            {
                _scheme.Colors.Add("#FFFF0000");
                _scheme.Colors.Add("#FF0000FF");
            }
            
            foreach (var color in _scheme.Colors)
            {
                AddColorRow(color);
            }

            UpdateAddButtonState();
        }

        /// <summary>
        /// Builds a four-column row of number, colour text box, swatch button and delete button,
        /// and appends it to ColorsPanel. Other methods find the parts by position: the swatch is
        /// the Button in column 2, the number is the TextBlock in column 0, and the colour is the
        /// first TextBox. Changing the column layout or the child order would break those lookups.
        /// </summary>
        private void AddColorRow(string colorHex)
        {
            var row = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

            // The number is taken before the row is added, so with two rows present the new row
            // shows "3.". After a deletion, UpdateColorIndexes renumbers the rows.
            var indexText = new TextBlock
            {
                Text = $"{ColorsPanel.Children.Count + 1}.",
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(indexText, 0);

            var colorTextBox = new TextBox
            {
                Text = colorHex,
                FontSize = 12,
                Padding = new Thickness(8, 6, 8, 6),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EAEAEA")),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // The handler is attached after the initializer has set Text, so building a row does
            // not fire a preview redraw.
            colorTextBox.TextChanged += ColorTextBox_TextChanged;
            Grid.SetColumn(colorTextBox, 1);

            // A stored colour text that does not parse (Save keeps text as typed) gets a black
            // swatch, as in the preview, instead of stopping the editor from opening.
            Color swatchColor;
            try
            {
                swatchColor = (Color)ColorConverter.ConvertFromString(colorHex);
            }
            catch
            {
                swatchColor = Colors.Black;
            }

            var colorButton = new Button
            {
                Width = 32,
                Height = 32,
                Background = new SolidColorBrush(swatchColor),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0")),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                Style = null
            };
            // The lambdas capture this row's text box and buttons, so the picker and the delete
            // button act only on their own row.
            colorButton.Click += (s, e) => ColorButton_Click(colorTextBox, colorButton);
            Grid.SetColumn(colorButton, 2);

            var deleteButton = new Button
            {
                Content = "删除",
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999")),
                FontSize = 11,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Style = null
            };
            deleteButton.Click += (s, e) => DeleteColorRow(row);
            Grid.SetColumn(deleteButton, 3);

            row.Children.Add(indexText);
            row.Children.Add(colorTextBox);
            row.Children.Add(colorButton);
            row.Children.Add(deleteButton);

            ColorsPanel.Children.Add(row);
        }

        /// <summary>
        /// Keeps the swatch and the preview in step with typed text. Text that does not parse
        /// leaves the swatch at its last valid colour, while the preview draws that entry black.
        /// </summary>
        private void ColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                var row = textBox.Parent as Grid;
                if (row != null)
                {
                    // Column 2 tells the swatch apart from the delete button, which is also a
                    // Button, in column 3.
                    var colorButton = row.Children.OfType<Button>().FirstOrDefault(b => Grid.GetColumn(b) == 2);
                    if (colorButton != null)
                    {
                        try
                        {
                            var color = (Color)ColorConverter.ConvertFromString(textBox.Text);
                            colorButton.Background = new SolidColorBrush(color);
                        }
                        catch { }
                    }
                }
                // Runs outside the parse attempt, so the preview also redraws for text that is not
                // a valid colour.
                UpdatePreview();
            }
        }

        /// <summary>
        /// Seeds the Windows Forms colour dialog with the row's colour when its text parses,
        /// otherwise leaving the dialog's default. A confirmed choice is written back as text, and
        /// ColorTextBox_TextChanged then repaints the swatch and the preview.
        /// </summary>
        private void ColorButton_Click(TextBox textBox, Button button)
        {
            var colorDialog = new Forms.ColorDialog();
            
            try
            {
                var currentColor = (Color)ColorConverter.ConvertFromString(textBox.Text);
                colorDialog.Color = System.Drawing.Color.FromArgb(currentColor.A, currentColor.R, currentColor.G, currentColor.B);
            }
            catch { }
            
            if (colorDialog.ShowDialog() == Forms.DialogResult.OK)
            {
                var color = colorDialog.Color;
                // The alpha is always written as FF: RGB(255, 128, 0) becomes "#FFFF8000".
                var hex = $"#FF{color.R:X2}{color.G:X2}{color.B:X2}";
                textBox.Text = hex;
            }
        }

        /// <summary>
        /// Counts rows, not valid colours, so this check passes with two rows even when one of them
        /// is blank; SaveButton_Click's own count catches that case.
        /// </summary>
        private void DeleteColorRow(Grid row)
        {
            if (ColorsPanel.Children.Count <= 2)
            {
                MessageBox.Show("至少需要保皙2个颜色！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            ColorsPanel.Children.Remove(row);
            // Each row's number was fixed when the row was created, so deleting row 2 of 4 would
            // otherwise leave 1, 3, 4 on screen.
            UpdateColorIndexes();
            UpdateAddButtonState();
            UpdatePreview();
        }

        private void UpdateColorIndexes()
        {
            for (int i = 0; i < ColorsPanel.Children.Count; i++)
            {
                if (ColorsPanel.Children[i] is Grid row)
                {
                    var indexText = row.Children.OfType<TextBlock>().FirstOrDefault(t => Grid.GetColumn(t) == 0);
                    if (indexText != null)
                    {
                        indexText.Text = $"{i + 1}.";
                    }
                }
            }
        }

        private void UpdateAddButtonState()
        {
            // The limit of 20 is checked again in AddColorButton_Click and in SaveButton_Click.
            AddColorButton.IsEnabled = ColorsPanel.Children.Count < 20;
        }

        /// <summary>
        /// Rebuilds the preview as one Run per character of the sample text, spaces included. Each
        /// Run gets a colour drawn at random from the current entries, so every redraw looks
        /// different even when the colours are unchanged. With no non-blank entries it returns
        /// early and leaves the previous preview in place.
        /// </summary>
        private void UpdatePreview()
        {
            var colors = GetColorsFromUI();
            if (colors.Count == 0) return;

            const string previewText = "文 字 示 例 文 字 示 例";
            var runs = new List<Run>();

            foreach (char c in previewText)
            {
                // Next(colors.Count) returns 0 to Count-1; with 3 colours, each character takes
                // index 0, 1 or 2.
                var colorHex = colors[_random.Next(colors.Count)];
                Color color;
                try
                {
                    color = (Color)ColorConverter.ConvertFromString(colorHex);
                }
                catch
                {
                    color = Colors.Black;
                }

                var run = new Run(c.ToString())
                {
                    Foreground = new SolidColorBrush(color)
                };
                runs.Add(run);
            }

            // All runs are built before the old inlines are cleared, so a failure while building
            // them would leave the old preview in place.
            PreviewTextBlock.Inlines.Clear();
            foreach (var run in runs)
            {
                PreviewTextBlock.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Returns each row's raw text in panel order and skips blank rows. The text is not trimmed
        /// or parsed, so an invalid entry such as "xyz" comes back as it is.
        /// </summary>
        private List<string> GetColorsFromUI()
        {
            var colors = new List<string>();
            
            foreach (var child in ColorsPanel.Children)
            {
                if (child is Grid row)
                {
                    var textBox = row.Children.OfType<TextBox>().FirstOrDefault();
                    if (textBox != null && !string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        colors.Add(textBox.Text);
                    }
                }
            }
            
            return colors;
        }

        private void AddColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (ColorsPanel.Children.Count >= 20)
            {
                MessageBox.Show("最多只能添加20个颜色！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            var morandiColors = EmojiRenderStyle.GetMorandiColors();
            // The new row starts at a random entry of the array from
            // EmojiRenderStyle.GetMorandiColors.
            var defaultColor = morandiColors[_random.Next(morandiColors.Length)];
            AddColorRow(defaultColor);
            
            UpdateAddButtonState();
            UpdatePreview();
        }

        /// <summary>
        /// Commits only after checks for a trimmed, non-empty name and 2 to 20 non-blank colour
        /// texts. Blank rows are dropped, so three rows with one blank save two colours. Colour
        /// texts are saved without being parsed. Setting DialogResult requires the window to have
        /// been opened with ShowDialog.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = SchemeNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("请输入方案名称！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var colors = GetColorsFromUI();
            if (colors.Count < 2)
            {
                MessageBox.Show("至少需要2个颜色！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (colors.Count > 20)
            {
                MessageBox.Show("最多只能添加20个颜色！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _scheme.Name = name;
            // Replaces the whole list with the one just read, so the saved order is the row order.
            _scheme.Colors = colors;

            EditedScheme = _scheme;
            IsSaved = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves EditedScheme null, so callers can check either IsSaved or the dialog result.
            IsSaved = false;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            IsSaved = false;
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove may only be called while the left button is down; otherwise it
            // throws, hence this check.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
