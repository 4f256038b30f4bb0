namespace EmojiTyping.Core.Constants
{
    /// <summary>
    /// Service addresses and fixed commerce settings. Endpoint paths start with "/" and are added
    /// after a base URL without a trailing slash.
    /// </summary>
    public static class ApiConstants
    {
        /// <summary>
        /// 后端API地址
        /// </summary>
        public const string CloudApiUrl = "https://service.example/api/trial";
        
        /// <summary>
        /// 试用状态查询端点
        /// </summary>
        public const string CheckTrialEndpoint = "/check";

        /// <summary>
        /// 试用状态同步端点
        /// </summary>
        public const string SyncTrialEndpoint = "/sync";

        /// <summary>
        /// 许可证同步端点
        /// </summary>
        public const string SyncLicenseEndpoint = "/license/sync";
        
        /// <summary>
        /// 许可证恢复端点
        /// </summary>
        public const string RestoreLicenseEndpoint = "/license/restore";

        /// <summary>
        /// 价格配置端点
        /// </summary>
        public const string PricesEndpoint = "/prices";
        
        /// <summary>
        /// 当前价格端点
        /// </summary>
        public const string CurrentPricesEndpoint = "/prices/current";
        
        /// <summary>
        /// 支付服务地址
        /// </summary>
        public const string PaymentApiUrl = "https://service.example/api";
        
        /// <summary>
        /// 支付端点
        /// </summary>
        public const string PaymentEndpoint = "/payment";

        /// <summary>
        /// 创建支付订单端点
        /// </summary>
        public const string CreatePaymentOrderEndpoint = "/payment/create-order";
        
        /// <summary>
        /// 查询支付状态端点
        /// </summary>
        public const string QueryPaymentStatusEndpoint = "/payment/query-status";
        
        /// <summary>
        /// 反馈提交端点
        /// </summary>
        public const string FeedbackSubmitEndpoint = "/feedback/submit";
        
        /// <summary>
        /// 反馈频率限制（15分钟）
        /// </summary>
        public const int FeedbackRateLimitMinutes = 15;

        /// <summary>
        /// 版本检查API地址
        /// </summary>
        public const string UpdateCheckUrl = "https://service.example/version.json";
        /// <summary>
        /// Fallback version file used when the main address fails.
        /// </summary>
        public const string UpdateCheckUrlBackup = "https://service.example/api/version.json";
        
        /// <summary>
        /// API超时时间（总超时，毫秒）
        /// </summary>
        public const int ApiTimeoutMs = 30000;

        /// <summary>
        /// API超时时间（总超时，秒）
        /// </summary>
        public const int ApiTimeoutSeconds = 30;
        
        /// <summary>
        /// 购买链接
        /// </summary>
        public const string PurchaseUrl = "https://service.example/payment/index.html";
        
        /// <summary>
        /// 默认货币
        /// </summary>
        public const string DefaultCurrency = "CNY";
        
        /// <summary>
        /// 原价（¥39）
        /// </summary>
        public static readonly decimal OriginalPrice = 39.00m;
        
        /// <summary>
        /// 现价（¥16）
        /// </summary>
        public static readonly decimal CurrentPrice = 16.00m;
        
        /// <summary>
        /// User-Agent格式
        /// </summary>
        public const string UserAgentFormat = "EmojiTyping/{0}";
    }
}
