/*
 * Five states for the mugyo animation. Idle is first, so it is the default (zero) value.
 */
namespace EmojiTyping.Core.Effects
{
    public enum MugyoAnimationPhase
    {

        Idle,

        Appearing,

        Shrinking,

        Rebounding,

        Disappearing
    }
}
