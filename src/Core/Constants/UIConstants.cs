/*
 * Supplies the timer intervals and the Chinese user-facing messages, dialog titles and defaults
 * used when creating, editing, deleting, resetting and switching themes and when enabling or
 * disabling all apps. Keeping them here lets every dialog show identical text.
 */
namespace EmojiTyping.Core.Constants
{
    public static class UIConstants
    {

        /// <summary>
        /// Intervals are in milliseconds, except PREVIEW_TIMER_INTERVAL_SEC, which is in seconds.
        /// 50 ms means 20 focus checks per second.
        /// </summary>
        public const int WINDOW_FOCUS_CHECK_INTERVAL_MS = 50;
        
        public const int FOREGROUND_WINDOW_UPDATE_INTERVAL_MS = 1000;
        
        public const int CACHE_RESET_THRESHOLD_MS = 200;
        
        public const int PREVIEW_TIMER_INTERVAL_SEC = 1;

        public const string MSG_SAVE_SUCCESS = "保存成功！";
        public const string MSG_DELETE_CONFIRM = "确定要删除这个主题吗？";
        /// <summary>
        /// The two newlines put a blank line between the question and the note that defaults will
        /// be restored.
        /// </summary>
        public const string MSG_RESET_CONFIRM = "确定要重置此内置主题吗？\n\n重置后将恢复为默认参数。";
        public const string MSG_RESET_SUCCESS = "已重置为默认状态！";
        public const string MSG_SWITCH_SUCCESS = "已切换到此主题！";
        public const string MSG_ENABLE_ALL_SUCCESS = "已启用所有应用";
        public const string MSG_DISABLE_ALL_SUCCESS = "已禁用所有应用";
        public const string MSG_EMOJI_REQUIRED = "请至少输入一个Emoji或文字";
        public const string MSG_BUILTIN_DELETE = "无法删除内置主题";

        public const string TITLE_NEW_STRATEGY = "新建主题";
        public const string TITLE_EDIT_STRATEGY = "编辑主题";
        public const string TITLE_CONFIRM_DELETE = "确认删除";
        public const string TITLE_CONFIRM_RESET = "确认重置";
        public const string TITLE_INFO = "提示";
        public const string TITLE_ERROR = "错误";

        public const string DEFAULT_STRATEGY_NAME = "未命名主题";
        public const string DEFAULT_ICON_NEW = "✨";
        /// <summary>
        /// U+FE0F is the Unicode emoji variation selector. It asks for the pencil to render in
        /// emoji style rather than as plain text.
        /// </summary>
        public const string DEFAULT_ICON_EDIT = "✏\uFE0F";
        public const string DEFAULT_EMOJI_FALLBACK = "✨";
    }
}
