/*
 * Holds the saved strategy list together with the Id of the active one, empty by default.
 */
namespace EmojiTyping.Models
{
    /// <summary>
    /// 策略配置文件（包含多个策略）
    /// </summary>
    public class StrategyConfig
    {
        public List<EmojiStrategy> Strategies { get; set; } = new();
        public string ActiveStrategyId { get; set; } = "";
    }
}
