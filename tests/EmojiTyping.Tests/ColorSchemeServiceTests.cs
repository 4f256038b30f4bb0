using System.Text.Json;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Xunit;

namespace EmojiTyping.Tests
{
    public class ColorSchemeServiceTests
    {
        /// <summary>
        /// The file is read directly, so each change is proven written and not only kept in memory.
        /// </summary>
        private static List<CustomColorScheme> SchemesInFile() =>
            JsonSerializer.Deserialize<List<CustomColorScheme>>(
                File.ReadAllText(Path.Combine(AppFolder.Config, "custom_color_schemes.json")))!;

        [Fact]
        public void SchemesAreAddedUpdatedDeletedAndKeptInTheFile()
        {
            // Instance is shared by both tests, so checks go by this scheme's Id or by counts
            // before and after, never by totals.
            var service = ColorSchemeService.Instance;
            var scheme = new CustomColorScheme { Name = "海", Colors = new() { "#0000FF", "#00FFFF" } };
            service.AddScheme(scheme);
            Assert.Contains(SchemesInFile(), s => s.Id == scheme.Id && s.Name == "海");

            // Keeping the Id is what makes this an update of the stored scheme.
            var edited = scheme.Clone(keepId: true);
            edited.Name = "深海";
            service.UpdateScheme(edited);
            Assert.Equal("深海", service.GetSchemeById(scheme.Id)!.Name);
            Assert.Equal("深海", SchemesInFile().Single(s => s.Id == scheme.Id).Name);

            service.DeleteScheme(scheme.Id);
            Assert.Null(service.GetSchemeById(scheme.Id));
            Assert.DoesNotContain(SchemesInFile(), s => s.Id == scheme.Id);
        }

        [Fact]
        public void UpdatingAnUnknownSchemeAddsNothing()
        {
            var service = ColorSchemeService.Instance;
            int count = service.GetAllSchemes().Count;

            service.UpdateScheme(new CustomColorScheme { Name = "无主" });

            Assert.Equal(count, service.GetAllSchemes().Count);
        }
    }
}
