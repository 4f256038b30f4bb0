// Stand-in for the Emoji.Wpf package, which NuGet does not serve here.
// It holds only the members that src/ uses: a TextBlock that shows its Text with the
// system's own glyphs, and a RichTextBox that SafeEmojiRichTextBox derives from.
namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
    }
}
