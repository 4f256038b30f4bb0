/*
 * Five states for a bouncing hop effect. Idle comes first, so it is the enum's default (zero)
 * value.
 */
namespace EmojiTyping.Core.Effects
{
    public enum BouncingHopPhase
    {

        Idle,

        Appearing,

        Hopping,

        WaitingEnd,

        Disappearing
    }
}
