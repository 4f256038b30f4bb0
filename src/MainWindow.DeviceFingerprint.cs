using EmojiTyping.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EmojiTyping
{
    public partial class MainWindow : Window
    {
        #region 常量
        /// <summary>
        /// Ten emojis shown in the preview when no other list is supplied.
        /// </summary>
        private static readonly List<string> DefaultPreviewEmojis = new()
    {
        "🎉", "✨", "💖", "🌸", "🌟",
        "🎈", "💝", "🌻", "😍", "🥰"
    };

        #endregion

        #region 依赖属性

        /// <summary>
        /// Defaults to null, so bindings must handle a missing render style.
        /// </summary>
        public static readonly DependencyProperty PreviewRenderStyleProperty =
            DependencyProperty.Register(
                "PreviewRenderStyle",
                typeof(EmojiRenderStyle),
                typeof(MainWindow),
                new PropertyMetadata(null));

        /// <summary>
        /// Static and started at class load, so it measures time since MainWindow was first
        /// touched, shared by all instances.
        /// </summary>
        private static readonly Stopwatch _startupStopwatch = Stopwatch.StartNew();

        #endregion

        #region 版权保护和激活

        private async void LoadDeviceFingerprint()
        {
            try
            {
                var app = (App)Application.Current;
                if (app.LicensingService != null)
                {
                    // The fingerprint is read only when a licensing service exists, so without one
                    // both text blocks keep whatever the XAML set.
                    var fingerprint = Core.Licensing.HardwareFingerprintService.GetFingerprint();
                    var deviceFingerprintText = (TextBlock?)FindName("DeviceFingerprintText");
                    if (deviceFingerprintText != null)
                    {
                        // Invoke runs the assignment on the control's UI thread and blocks until
                        // it finishes.
                        deviceFingerprintText.Dispatcher.Invoke(() =>
                        {
                            deviceFingerprintText.Text = fingerprint;
                        });
                    }

                    string activationCode = "未激活";
                    // Only an activated/not-activated label is shown; no activation code text is
                    // ever written here.
                    if (app.LicensingService.IsActivated())
                    {
                        activationCode = "已激活（激活码详情请联系客服获取）";
                    }

                    // FindName returns null when the XAML has no element of this name, and the
                    // label is then skipped.
                    var activationCodeText = (TextBlock?)FindName("ActivationCodeText");
                    if (activationCodeText != null)
                    {
                        activationCodeText.Dispatcher.Invoke(() =>
                        {
                            activationCodeText.Text = activationCode;
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Snapshot of one key press taken inside the hook callback, so the queued effect uses
        /// the caret position from the moment the key was pressed.
        /// </summary>
        private struct KeyEventData
        {
            public int KeyCode;
            public bool IsPrintable;
            public char KeyChar;
            public Point CaretPosition;
        }
    }

    public class PlatformEmojiPreviewItem
    {
        public bool HasImage { get; set; }
        public string? ImagePath { get; set; }
        public string? Text { get; set; }
        public bool ShowText { get; set; }
    }
}
