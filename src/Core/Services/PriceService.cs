/*
 * Fetches current price and promotion details from a backend endpoint as JSON and maps them onto a
 * PriceInfo, which also formats prices and discount text for display. A reply is used only when it
 * is non-empty, has a true success flag and has a data object. Otherwise, and on any exception, a
 * fixed default offer is returned. Fields missing from data fall back to per-field defaults, so a
 * partial reply still yields a complete PriceInfo.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 价格服务 - 处理动态价格获取和促销显示
    /// </summary>
    public class PriceService
    {
        private readonly ApiService _apiService;

        public PriceService()
        {
            _apiService = new ApiService("https://pricing.example/api/trial");
        }

        /// <summary>
        /// 获取当前价格信息
        /// </summary>
        public async Task<PriceInfo> GetCurrentPriceInfo()
        {
            try
            {
                string response = await _apiService.GetAsync(
                    ApiService.BackendUrl("https://pricing.example/api/trial/prices/current"));

                if (!string.IsNullOrEmpty(response))
                {
                    var jsonDoc = JsonDocument.Parse(response);
                    var root = jsonDoc.RootElement;

                    // A success field that is not a JSON boolean makes GetBoolean throw, and the
                    // outer catch turns that into the default price.
                    if (root.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        if (root.TryGetProperty("data", out var data))
                        {
                            // Each field is read on its own. A field that is present but has the
                            // wrong JSON type throws and discards the whole reply. IsOnSale is
                            // false when absent, unlike the default offer, which is on sale.
                            var priceInfo = new PriceInfo
                            {
                                OriginalPrice = data.TryGetProperty("originalPrice", out var orig) ? orig.GetDecimal() : 39.00m,
                                CurrentPrice = data.TryGetProperty("currentPrice", out var curr) ? curr.GetDecimal() : 16.00m,
                                Currency = data.TryGetProperty("currency", out var currency) ? currency.GetString() ?? "CNY" : "CNY",
                                DiscountPercentage = data.TryGetProperty("discountPercentage", out var discount) ? discount.GetInt32() : 0,
                                IsOnSale = data.TryGetProperty("isOnSale", out var onSale) && onSale.GetBoolean(),
                                Description = data.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : ""
                            };

                            // When saleEndDate is absent, empty or unparseable, SaleEndDate stays
                            // default(DateTime). Parsing uses the current culture.
                            if (data.TryGetProperty("saleEndDate", out var saleEnd))
                            {
                                string saleEndText = saleEnd.GetString();
                                if (!string.IsNullOrEmpty(saleEndText) && DateTime.TryParse(saleEndText, out var saleEndDate))
                                {
                                    priceInfo.SaleEndDate = saleEndDate;
                                }
                            }

                            return priceInfo;
                        }
                    }
                }

                // 如果API调用失败，返回默认价格
                return GetDefaultPriceInfo();
            }
            catch (Exception)
            {
                return GetDefaultPriceInfo();
            }
        }

        /// <summary>
        /// 获取默认价格信息（原价 ¥39，优惠价 ¥16）
        /// </summary>
        private PriceInfo GetDefaultPriceInfo()
        {
            // Serves every failure path; nothing in the result depends on fetched data.
            var defaultPrice = 16.00m; // 永久授权默认价格
            // DiscountPercentage is fixed, not computed: (39 − 16) / 39 ≈ 0.59, and 58 matches
            // that ratio truncated. SaleEndDate is taken from the local clock on each call, so
            // this fallback's end date is always seven days ahead.
            return new PriceInfo
            {
                OriginalPrice = 39.00m, // 真正的原价
                CurrentPrice = defaultPrice,
                Currency = "CNY",
                DiscountPercentage = 58,
                IsOnSale = true,
                SaleEndDate = DateTime.Now.AddDays(7), // 默认7天后结束
                Description = "限时优惠中，购买后授权服务"
            };
        }
    }

    /// <summary>
    /// 价格信息类
    /// </summary>
    public class PriceInfo
    {
        public decimal OriginalPrice { get; set; }
        public decimal CurrentPrice { get; set; }
        public string Currency { get; set; } = "CNY";
        public int DiscountPercentage { get; set; }
        public bool IsOnSale { get; set; }
        public DateTime SaleEndDate { get; set; }
        /// <summary>
        /// Currency is compared case-insensitively below, so "usd" maps to $ and a CurrentPrice of
        /// 16 renders as "$16.00". Unrecognised codes fall back to ¥, and DiscountInfo is empty
        /// unless IsOnSale is true.
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// 获取格式化的原价显示
        /// </summary>
        public string FormattedOriginalPrice => $"{CurrencySymbol}{OriginalPrice:F2}";

        /// <summary>
        /// 获取格式化的当前价格显示
        /// </summary>
        public string FormattedCurrentPrice => $"{CurrencySymbol}{CurrentPrice:F2}";

        /// <summary>
        /// 获取货币符号
        /// </summary>
        private string CurrencySymbol => Currency.ToUpper() switch
        {
            "CNY" => "¥",
            "USD" => "$",
            "EUR" => "€",
            _ => "¥"
        };

        /// <summary>
        /// 获取折扣信息显示
        /// </summary>
        public string DiscountInfo => IsOnSale ? $"{DiscountPercentage}% OFF" : "";
    }
}
