/*
 * Runs the activation dialog: it loads trial time and price asynchronously, activates a typed
 * code, opens a web purchase page, and runs a QR-code scan-to-pay flow. _isPaymentInProgress gates
 * the scan flow. It is set when a purchase starts or when the constructor resumes a saved
 * unexpired pending order. It is cleared on success, on cancel, timeout or expiry messages, on QR
 * expiry, on the 2-minute payment timer, or by the cancel button, and most of these paths also
 * stop the timers and reset the QR area. PaymentService reports through OrderCreated, which
 * renders the QR and starts a one-second countdown, and through PaymentCompleted; both handlers
 * are detached on close.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.IO;
using QRCoder;

namespace EmojiTyping.UI.Windows;

public partial class ActivationWindow : Window
{
    private readonly LicensingService _licensingService;
    private readonly ActivationService _activationService;
    private readonly PaymentService _paymentService;
    private readonly PriceService _priceService;

    /// <summary>
    /// True while a scan purchase is active; ScanBuyButton_Click refuses to start a second flow
    /// while it is set.
    /// </summary>
    private bool _isPaymentInProgress;
    /// <summary>
    /// Fires once after two minutes as an overall payment timeout.
    /// </summary>
    private DispatcherTimer? _paymentTimer;
    /// <summary>
    /// Ticks every second to refresh the QR expiry text.
    /// </summary>
    private DispatcherTimer? _countdownTimer;
    /// <summary>
    /// Set when an order arrives and cleared by ResetQrCodeDisplay.
    /// </summary>
    private PaymentOrderResult? _currentOrder;

    public ActivationWindow(LicensingService licensingService, ActivationService activationService)
    {
        InitializeComponent();
        _licensingService = licensingService;
        _activationService = activationService;
        _paymentService = new PaymentService(_licensingService);
        _priceService = new PriceService();

        // 最初显示加载状态
        TrialInfoText.Text = "正在加载...";

        // 异步加载试用期信息
        UpdateTrialInfoAsync();

        // 加载价格信息
        LoadPriceInfoAsync();

        // 订阅支付事件
        _paymentService.PaymentCompleted += OnPaymentCompleted;
        // Subscribing before CheckPendingOrder lets events raised while resuming a saved order
        // reach these handlers.
        _paymentService.OrderCreated += OnOrderCreated;

        // 检查未完成的订单
        CheckPendingOrder();
    }

    private void CheckPendingOrder()
    {
        var pendingOrder = PendingOrderService.LoadPendingOrder();
        // No saved order, or an expired one, leaves the window idle.
        if (pendingOrder != null && !pendingOrder.IsExpired)
        {
            _isPaymentInProgress = true;
            ShowCancelButton();

            _paymentService.ResumeFromPendingOrder(pendingOrder);
        }
    }

    private void OnOrderCreated(PaymentOrderResult order)
    {
        // Events may be raised off the UI thread, so control updates are marshalled through the
        // dispatcher.
        Dispatcher.Invoke(() =>
        {
            _currentOrder = order;
            DisplayQrCode(order.QrCodeUrl);
            StartCountdown(order.ExpiresAt);
        });
    }

    private void DisplayQrCode(string qrCodeUrl)
    {
        try
        {
            if (string.IsNullOrEmpty(qrCodeUrl))
            {
                StatusText.Text = "二维码URL为空";
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            using var qrGenerator = new QRCoder.QRCodeGenerator();
            // Q error correction lets a scanner recover about a quarter of damaged modules.
            using var qrCodeData = qrGenerator.CreateQrCode(qrCodeUrl, QRCoder.QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new QRCoder.QRCode(qrCodeData);
            
            // Each QR module is drawn 10 pixels wide.
            using var bitmap = qrCode.GetGraphic(10);
            var bitmapImage = ConvertToBitmapImage(bitmap);
            
            QrCodeImage.Source = bitmapImage;
            QrCodeImage.Visibility = Visibility.Visible;
            QrCodePlaceholderContent.Visibility = Visibility.Collapsed;
            
            StatusText.Text = "请使用微信扫描二维码完成支付";
            StatusText.Foreground = System.Windows.Media.Brushes.Green;
        }
        catch (Exception ex)
        {
            StatusText.Text = "生成二维码失败: " + ex.Message;
            StatusText.Foreground = System.Windows.Media.Brushes.Red;
        }
    }

    private static BitmapImage ConvertToBitmapImage(Bitmap bitmap)
    {
        using var memoryStream = new System.IO.MemoryStream();
        bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
        memoryStream.Position = 0;
        
        var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = memoryStream;
        // OnLoad decodes the pixels during EndInit, so disposing the stream on return does not
        // blank the image. Freeze makes the image immutable and usable from any thread.
        bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        bitmapImage.Freeze();
        
        return bitmapImage;
    }

    private void StartCountdown(DateTime expiresAt)
    {
        // Stopping any earlier timer first keeps a new order from leaving two countdowns ticking.
        StopCountdown();
        
        CountdownText.Visibility = Visibility.Visible;
        _countdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The lambda captures expiresAt, so each tick recomputes against the same deadline.
        _countdownTimer.Tick += (s, e) => UpdateCountdown(expiresAt);
        _countdownTimer.Start();
        // Called once immediately so the text appears without waiting for the first tick.
        UpdateCountdown(expiresAt);
    }

    private void UpdateCountdown(DateTime expiresAt)
    {
        // expiresAt is compared against local time.
        var remaining = expiresAt - DateTime.Now;
        
        // On expiry the saved pending order is also cleared, so reopening the window will not
        // resume it.
        if (remaining.TotalSeconds <= 0)
        {
            CountdownText.Text = "二维码已过期，请重新生成";
            CountdownText.Foreground = System.Windows.Media.Brushes.Red;
            StopCountdown();
            ResetQrCodeDisplay();
            _isPaymentInProgress = false;
            HideCancelButton();
            PendingOrderService.ClearPendingOrder();
            return;
        }

        // With 90.7 seconds left, minutes is 1 and seconds is 30, giving "01:30" in orange. Below
        // 60 seconds the text turns red.
        var minutes = (int)remaining.TotalMinutes;
        var seconds = remaining.Seconds;
        CountdownText.Text = $"二维码有效期: {minutes:D2}:{seconds:D2}";
        
        if (remaining.TotalMinutes < 1)
        {
            CountdownText.Foreground = System.Windows.Media.Brushes.Red;
        }
        else
        {
            CountdownText.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }

    private void StopCountdown()
    {
        if (_countdownTimer != null)
        {
            _countdownTimer.Stop();
            // Nulling the field lets StopCountdown run again harmlessly and forces the next
            // StartCountdown to build a new timer.
            _countdownTimer = null;
        }
    }

    private void ResetQrCodeDisplay()
    {
        QrCodeImage.Source = null;
        QrCodeImage.Visibility = Visibility.Collapsed;
        QrCodePlaceholderContent.Visibility = Visibility.Visible;
        CountdownText.Visibility = Visibility.Collapsed;
        _currentOrder = null;
    }

    private async Task UpdateTrialInfoAsync()
    {
        try
        {
            // 异步获取试用期信息，不阻塞UI线程
            var remainingHours = await Task.Run(() => _licensingService.GetRemainingTrialHours());
            
            Dispatcher.Invoke(() =>
            {
                if (remainingHours > 0)
                {
                    TrialInfoText.Text = $"您的试用期还剩 {remainingHours} 小时";
                }
                else
                {
                    TrialInfoText.Text = "试用期已结束，请激活后继续使用";
                    TrialInfoText.Foreground = System.Windows.Media.Brushes.Red;
                }
            });
        }
        catch (Exception)
        {
            // On failure only the text changes; the foreground keeps its default color.
            Dispatcher.Invoke(() =>
            {
                TrialInfoText.Text = "试用期已结束，请激活后继续使用";
            });
        }
    }

    private void UpdateTrialInfo()
    {
        var remainingHours = _licensingService.GetRemainingTrialHours();
        if (remainingHours > 0)
        {
            TrialInfoText.Text = $"您的试用期还剩 {remainingHours} 小时";
        }
        else
        {
            TrialInfoText.Text = "试用期已结束，请激活后继续使用";
            TrialInfoText.Foreground = System.Windows.Media.Brushes.Red;
        }
    }

    private async Task LoadPriceInfoAsync()
    {
        try
        {
            // 异步获取价格信息，不阻塞UI线程
            var priceInfo = await _priceService.GetCurrentPriceInfo();

            // 在UI线程更新显示
            Dispatcher.Invoke(() =>
            {
                OriginalPriceText.Text = priceInfo.FormattedOriginalPrice;
                CurrentPriceText.Text = priceInfo.FormattedCurrentPrice;
                PriceDescriptionText.Text = priceInfo.Description;

                // 如果有优惠，突出显示说明
                if (priceInfo.IsOnSale)
                {
                    PriceDescriptionText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                    PriceDescriptionText.FontWeight = FontWeights.Bold;
                }
            });
        }
        catch (Exception)
        {
            // If the price lookup fails, fixed fallback prices are shown in gray.
            Dispatcher.Invoke(() =>
            {
                // 显示默认价格而不是崩溃
                OriginalPriceText.Text = "¥49.90";
                CurrentPriceText.Text = "¥29.90";
                PriceDescriptionText.Text = "获取价格信息失败，使用默认价格";
                PriceDescriptionText.Foreground = System.Windows.Media.Brushes.Gray;
            });
        }
    }

    private void OnActivationCompleted(bool success, string message)
    {
        Dispatcher.Invoke(() =>
        {
            if (success)
            {
                StatusText.Text = message;
                StatusText.Foreground = System.Windows.Media.Brushes.Green;
                System.Windows.MessageBox.Show(message, "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // Setting DialogResult closes the window and requires it to have been opened with
                // ShowDialog.
                DialogResult = true;
                Close();
            }
            else
            {
                StatusText.Text = message;
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
            }
        });
    }

    private void OnPaymentCompleted(bool success, string message)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = message;

            if (success)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Green;

                // 支付成功并自动激活时，关闭页面
                if (message.Contains("支付成功") && message.Contains("已自动激活"))
                {
                    _isPaymentInProgress = false;
                    StopCountdown();
                    ResetQrCodeDisplay();
                    HideCancelButton();
                    StopPaymentTimer();
                    System.Windows.MessageBox.Show(message, "激活成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                    return;
                }
            }
            else
            {
                // 支付失败或取消时也要重置状态
                StatusText.Foreground = System.Windows.Media.Brushes.Red;

                // Only failure messages mentioning cancel, timeout or expiry end the flow. Other
                // failures show red text but keep the flow and its timers running.
                if (message.Contains("取消") || message.Contains("超时") || message.Contains("过期"))
                {
                    _isPaymentInProgress = false;
                    StopCountdown();
                    ResetQrCodeDisplay();
                    HideCancelButton();
                    StopPaymentTimer();
                }
            }
        });
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        // 传统购买方式：打开网页支付
        StatusText.Text = "正在打开购买页面，支付成功后软件将自动激活...";
        StatusText.Foreground = System.Windows.Media.Brushes.Green;

        // 生成购买链接
        var purchaseUrl = _activationService.GetPurchaseUrl();

        try
        {
            // 启动购买页面
            _activationService.OpenPurchasePage();
        }
        catch (Exception)
        {
            // 如果自动打开失败，仍然显示链接让用户手动访问
        }

        // 提供手动操作选项
        try
        {
            // Clipboard access can throw when another process holds it; the catch then shows the
            // link for manual copying.
            System.Windows.Clipboard.SetText(purchaseUrl);
            StatusText.Text = $"链接已复制到剪贴板，若浏览器未自动打开，请手动粘贴到浏览器中访问:\n{purchaseUrl}";
        }
        catch (Exception)
        {
            StatusText.Text = $"请复制以下链接到浏览器中访问:\n{purchaseUrl}";
        }
    }

    private async void ScanBuyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isPaymentInProgress)
        {
            StatusText.Text = "已有支付流程正在进行，请等待完成或取消";
            StatusText.Foreground = System.Windows.Media.Brushes.Orange;
            return;
        }

        // The flag, cancel button and timeout timer are set up before awaiting, so clicks during
        // the await hit the guard above.
        _isPaymentInProgress = true;
        ShowCancelButton();
        StartPaymentTimer();

        StatusText.Text = "正在启动扫码购买流程...";
        StatusText.Foreground = System.Windows.Media.Brushes.Orange;

        try
        {
            // A false return or an exception undoes the flag, button and timer. On true, the QR
            // code arrives later through OnOrderCreated.
            var success = await _paymentService.StartScanPurchase("device_binding", 29.90m);

            if (!success)
            {
                StatusText.Text = "扫码购买流程启动失败";
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
                _isPaymentInProgress = false;
                HideCancelButton();
                StopPaymentTimer();
            }
            else
            {
                // 支付流程已启动，二维码会通过OnOrderCreated事件显示
                StatusText.Text = "支付流程已启动，请扫描二维码完成支付...";
                StatusText.Foreground = System.Windows.Media.Brushes.Green;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"扫码购买启动失败: {ex.Message}";
            StatusText.Foreground = System.Windows.Media.Brushes.Red;
            _isPaymentInProgress = false;
            HideCancelButton();
            StopPaymentTimer();
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var code = ActivationCodeBox.Text.Trim();
        
        if (string.IsNullOrEmpty(code))
        {
            StatusText.Text = "请输入有效的激活码";
            return;
        }

        // The code is saved first, and the async server check alone decides success.
        _licensingService.SaveLicense(code);
        // 只有服务器确认后才算激活成功
        var isActivated = await _licensingService.IsActivatedAsync();
        OnActivationCompleted(isActivated, isActivated ? "激活成功！感谢支持。" : "激活失败，请检查激活码或网络后重试");
    }

    private void ShowCancelButton()
    {
        // Controls are looked up by name and both must exist; otherwise button visibility is left
        // unchanged.
        var cancelButton = FindName("CancelButton") as FrameworkElement;
        var scanBuyButton = FindName("ScanBuyButton") as FrameworkElement;

        if (cancelButton != null && scanBuyButton != null)
        {
            cancelButton.Visibility = Visibility.Visible;
            scanBuyButton.Visibility = Visibility.Collapsed;
        }
    }

    private void HideCancelButton()
    {
        var cancelButton = FindName("CancelButton") as FrameworkElement;
        var scanBuyButton = FindName("ScanBuyButton") as FrameworkElement;

        if (cancelButton != null && scanBuyButton != null)
        {
            cancelButton.Visibility = Visibility.Collapsed;
            scanBuyButton.Visibility = Visibility.Visible;
        }
    }

    private void StartPaymentTimer()
    {
        _paymentTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(2) // 2分钟超时
        };
        _paymentTimer.Tick += PaymentTimer_Tick;
        _paymentTimer.Start();
    }

    private void StopPaymentTimer()
    {
        if (_paymentTimer != null)
        {
            _paymentTimer.Stop();
            _paymentTimer = null;
        }
    }

    /// <summary>
    /// This fires once because StopPaymentTimer discards the timer after the first tick.
    /// </summary>
    private void PaymentTimer_Tick(object? sender, EventArgs e)
    {
        StatusText.Text = "支付超时，请重新尝试";
        StatusText.Foreground = System.Windows.Media.Brushes.Red;
        _isPaymentInProgress = false;
        StopCountdown();
        ResetQrCodeDisplay();
        HideCancelButton();
        StopPaymentTimer();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "正在取消支付...";
        StatusText.Foreground = System.Windows.Media.Brushes.Orange;

        // 通知支付服务取消支付
        _paymentService.CancelPayment();

        _isPaymentInProgress = false;
        StopCountdown();
        ResetQrCodeDisplay();
        HideCancelButton();
        StopPaymentTimer();
    }

    protected override void OnClosed(EventArgs e)
    {
        _paymentService.PaymentCompleted -= OnPaymentCompleted;
        _paymentService.OrderCreated -= OnOrderCreated;
        // Polling is stopped only while a flow is active. Both handlers are detached first so
        // events raised during teardown do not touch closed controls.
        if (_isPaymentInProgress)
        {
            _paymentService.StopPolling();
        }
        StopPaymentTimer();
        StopCountdown();
        base.OnClosed(e);
    }
}
