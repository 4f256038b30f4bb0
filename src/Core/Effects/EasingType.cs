namespace EmojiTyping.Core.Effects
{
    /// <summary>
    /// 缓动函数类型
    /// </summary>
    public enum EasingType
    {
        /// <summary>
        /// Members take implicit values counting from 0, so inserting one renumbers every member
        /// after it.
        /// </summary>
        Linear,
        QuadIn,
        QuadOut,
        QuadInOut,
        CubicOut,
        SineInOut,
        BackOut,
        BounceOut
    }
}
