/*
 * Shows a styled message window through static helpers that each build a box, set the title,
 * message and icon, choose which buttons show and what they say, then open it with ShowDialog. The
 * button handlers record the choice in Result, which Confirm returns, and in CloseResult, which
 * ShowCloseConfirm returns, before closing. Show for non-error types and Success also start a
 * timer that closes the box after 2000 ms.
 */
using System;
using System.Windows;
using Emoji.Wpf;

namespace EmojiTyping.UI.Windows
{
    public partial class CuteMessageBox : Window
    {
        public bool Result { get; private set; }
        /// <summary>
        /// Starts as Cancel, so closing the box by any way other than its buttons reports Cancel.
        /// </summary>
        public CloseConfirmResult CloseResult { get; private set; } = CloseConfirmResult.Cancel;
        /// <summary>
        /// WPF throws if DialogResult is set on a window not shown with ShowDialog, so the handlers
        /// set DialogResult only when this flag is true; each helper sets it before showing.
        /// </summary>
        private bool _isModal = false;

        public CuteMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 自动关闭
        /// </summary>
        public void AutoCloseAfter(int ms = 2000)
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(ms)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (IsLoaded)
                {
                    try { Close(); } catch { }
                }
            };
            timer.Start();
        }

        private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The OK button reports Result true and CloseResult.Close; in ShowCloseConfirm it is
            // the button that reports Close.
            Result = true;
            CloseResult = CloseConfirmResult.Close;
            if (_isModal)
            {
                DialogResult = true;
            }
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            // Cancel reports false to Confirm and Minimize to ShowCloseConfirm, where its text and
            // style are changed for that role.
            CloseResult = CloseConfirmResult.Minimize;
            if (_isModal)
            {
                DialogResult = false;
            }
            Close();
        }

        private void ThirdButton_Click(object sender, RoutedEventArgs e)
        {
            // This button is made visible only by ShowCloseConfirm, and it reports Cancel.
            Result = false;
            CloseResult = CloseConfirmResult.Cancel;
            if (_isModal)
            {
                DialogResult = false;
            }
            Close();
        }

        /// <summary>
        /// 显示提示消息（自动关闭）
        /// </summary>
        public static void Show(Window owner, string message, string title = "提示", CuteMessageType type = CuteMessageType.Info)
        {
            // TitleText = { Text = title } is a nested initializer: it sets Text on the existing
            // named control instead of replacing the control.
            var box = new CuteMessageBox
            {
                Owner = owner,
                TitleText = { Text = title },
                MessageText = { Text = message },
            };
            box.SetIcon(type);
            box.CancelButton.Visibility = Visibility.Collapsed;

            if (type == CuteMessageType.Error || type == CuteMessageType.Warning)
            {
                box._isModal = true;
                box.ShowDialog();
            }
            else
            {
                // 自动关闭
                box._isModal = true;
                box.AutoCloseAfter(2000);
                box.ShowDialog();
            }
        }

        /// <summary>
        /// 显示确认对话框
        /// </summary>
        public static bool Confirm(Window owner, string message, string title = "确认")
        {
            var box = new CuteMessageBox
            {
                Owner = owner,
                TitleText = { Text = title },
                MessageText = { Text = message },
            };
            box.SetIcon(CuteMessageType.Question);
            box.CancelButton.Visibility = Visibility.Visible;
            box.OkButton.Content = "确定";
            box.CancelButton.Content = "取消";
            box._isModal = true;
            box.ShowDialog();
            return box.Result;
        }

        /// <summary>
        /// 显示成功消息（自动关闭）
        /// </summary>
        public static void Success(Window owner, string message, string title = "成功")
        {
            var box = new CuteMessageBox
            {
                Owner = owner,
                TitleText = { Text = title },
                MessageText = { Text = message },
            };
            box.SetIcon(CuteMessageType.Success);
            box.CancelButton.Visibility = Visibility.Collapsed;
            box._isModal = true;
            box.AutoCloseAfter(2000);
            box.ShowDialog();
        }

        /// <summary>
        /// 显示警告消息
        /// </summary>
        public static void Warning(Window owner, string message, string title = "警告")
        {
            var box = new CuteMessageBox
            {
                Owner = owner,
                TitleText = { Text = title },
                MessageText = { Text = message },
            };
            box.SetIcon(CuteMessageType.Warning);
            box.CancelButton.Visibility = Visibility.Collapsed;
            box._isModal = true;
            box.ShowDialog();
        }

        /// <summary>
        /// 显示错误消息
        /// </summary>
        public static void Error(Window owner, string message, string title = "错误")
        {
            var box = new CuteMessageBox
            {
                Owner = owner,
                TitleText = { Text = title },
                MessageText = { Text = message },
            };
            box.SetIcon(CuteMessageType.Error);
            box.CancelButton.Visibility = Visibility.Collapsed;
            box._isModal = true;
            box.ShowDialog();
        }

        /// <summary>
        /// Any type not listed, including Info, falls back to the information glyph. The U+FE0F
        /// variation selector asks for the emoji presentation of the preceding character.
        /// </summary>
        private void SetIcon(CuteMessageType type)
        {
            this.IconText.Text = type switch
            {
                CuteMessageType.Success => "✅",
                CuteMessageType.Warning => "⚠\uFE0F",
                CuteMessageType.Error => "❌",
                CuteMessageType.Question => "❓",
                _ => "ℹ\uFE0F"
            };
        }

        /// <summary>
        /// 显示关闭确认对话框
        /// </summary>
        public static CloseConfirmResult ShowCloseConfirm(Window owner, string message, string title = "关闭确认")
        {
            var box = new CuteMessageBox
            {
                Owner = owner,
                TitleText = { Text = title },
                MessageText = { Text = message },
            };
            box.SetIcon(CuteMessageType.Question);
            box.OkButton.Content = "关闭程序";
            box.CancelButton.Content = "最小化";
            box.CancelButton.Style = (Style)box.FindResource("GreenButtonStyle");
            box.CancelButton.Visibility = Visibility.Visible;
            box.ThirdButton.Content = "取消";
            box.ThirdButton.Visibility = Visibility.Visible;
            box.CloseResult = CloseConfirmResult.Cancel;
            box._isModal = true;
            box.ShowDialog();
            return box.CloseResult;
        }
    }
}
