using System.Net;
using System.Text;
using EmojiTyping.Core.Services;
using Xunit;

namespace EmojiTyping.Tests;

public class UpdateServiceTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.0", 1)]
    [InlineData("v1.2", "1.2.0", 0)]
    [InlineData("1.0.0", "1.0.1", -1)]
    public void CompareVersions_ComparesPartsAsNumbers(string a, string b, int expected)
    {
        // Only the sign is compared. Parts compare as numbers, so 1.10 is newer than 1.9, "v" is
        // ignored and a missing part counts as 0.
        Assert.Equal(expected, Math.Sign(UpdateService.CompareVersions(a, b)));
    }

    [Theory]
    [InlineData("999.0.0", true)]
    [InlineData(null, false)] // 与当前版本相同
    [InlineData("0.0.0", false)]
    public async Task Check_ComparesServedVersionWithCurrent(string? served, bool hasUpdate)
    {
        // The null row serves the app's own version, so equal versions give no update.
        var version = served ?? UpdateService.CurrentVersion;
        // With a $$ raw string, single braces stay literal JSON.
        using var server = new VersionServer($$"""{"version":"{{version}}","downloadUrl":"http://127.0.0.1/a.exe","changelog":"修复"}""");
        // 主地址返回 404，版本文件只在备用地址上
        var result = await new UpdateService(new ApiService(""), server.Url + "missing.json", server.Url + "version.json")
            .CheckForUpdateAsync();

        Assert.True(result.Success);
        Assert.Equal(hasUpdate, result.HasUpdate);
        Assert.Equal(UpdateService.CurrentVersion, result.CurrentVersion);
        Assert.Equal(version, result.UpdateInfo.Version);
        Assert.Equal("修复", result.UpdateInfo.Changelog);
    }

    [Fact]
    public async Task Check_WhenNeitherAddressServesAVersion_GivesError()
    {
        // The primary address gives 404 and the fallback gives text that is not JSON, so neither
        // yields a version.
        using var server = new VersionServer("not json");
        var result = await new UpdateService(new ApiService(""), server.Url + "missing.json", server.Url + "version.json")
            .CheckForUpdateAsync();

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        Assert.False(result.HasUpdate);
    }

    /// <summary>Serves body at path (at every path when it is null) on 127.0.0.1 and 404 elsewhere.</summary>
    internal sealed class VersionServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public VersionServer(string body, string? path = "/version.json")
        {
            // HttpListener prefixes must end with "/".
            Url = BackendFixture.AddressOfNothing() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Dispose closes the listener, which ends this loop. The task is discarded, so the
            // exception it ends with goes unobserved.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var found = path == null || context.Request.Url!.AbsolutePath == path;
                    // Any other path gets a 404 with an empty body.
                    var bytes = Encoding.UTF8.GetBytes(found ? body : "");
                    context.Response.StatusCode = found ? 200 : 404;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
