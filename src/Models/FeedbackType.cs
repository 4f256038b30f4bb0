/*
 * Three feedback categories. Bug is first, so it is the default (zero) value.
 */
namespace EmojiTyping.Models
{
    public enum FeedbackType
    {

        Bug,

        Suggestion,

        Other
    }
}
