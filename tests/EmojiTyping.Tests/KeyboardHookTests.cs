using EmojiTyping.Core.Hooks;
using Xunit;

namespace EmojiTyping.Tests
{
    /// <summary>
    /// The rules of KeyboardHookEventArgs that need no Windows API: the modifier state is taken
    /// when the args are built, so the rules are pure.
    /// </summary>
    public class KeyboardHookTests
    {
        [Theory]
        [InlineData(0x20, true)]   // Space
        [InlineData(0x30, true)]   // 0
        [InlineData(0x41, true)]   // A
        [InlineData(0x60, true)]   // Numpad 0
        [InlineData(0xBA, true)]   // ;
        [InlineData(0xDB, true)]   // [
        [InlineData(0xE2, true)]   // OEM_102
        [InlineData(0x0D, false)]  // Enter
        [InlineData(0x2E, false)]  // Delete
        [InlineData(0x5B, false)]  // Left Win
        [InlineData(0x70, false)]  // F1
        public void IsPrintableChar_IsTrueOnlyForKeysThatTypeACharacter(int keyCode, bool expected)
        {
            Assert.Equal(expected, new KeyboardHookEventArgs(keyCode).IsPrintableChar());
        }

        [Theory]
        [InlineData(true, false, false, false, true)]   // Ctrl
        [InlineData(false, true, false, false, true)]   // Alt
        [InlineData(false, false, true, false, true)]   // Win
        [InlineData(false, false, false, true, false)]  // Shift alone
        public void IsHotkeyCombination_IsTrueWhenCtrlAltOrWinIsHeld(bool control, bool alt, bool win, bool shift, bool expected)
        {
            var args = new KeyboardHookEventArgs(0x41, control: control, alt: alt, win: win, shift: shift);

            Assert.Equal(expected, args.IsHotkeyCombination());
        }
    }
}
