/*
 * Covers plugin start-up, session restore, settings persistence, the open-document guard and
 * chainage parsing. Each test gets a fresh drawing and the temporary app data folder from
 * DrawingTest.
 */
using System.IO;
using System.Threading.Tasks;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Geometry;
using QLDAutoCADPlugin.License;
using QLDAutoCADPlugin.Services;
using Xunit;

namespace QLDAutoCADPlugin.Tests
{
    public class StartAndSettingsTests : DrawingTest
    {
        [Fact]
        public void InitializeWritesTheBannerToTheActiveDrawing()
        {
            // Initialize writes its banner to the console, which is captured here.
            var output = CaptureConsole(() => new Plugin().Initialize());
            Assert.Contains("QLD Tool (.NET) v", output);
            Assert.Contains("gõ QLD để mở giao diện", output);
        }

        [Fact]
        public async Task NoSavedSessionRestoresNothing()
        {
            // With no session file in the temp folder, the restore yields null and the loaded
            // config is not configured.
            var client = new FirebaseAuthClient(new FirebaseConfig { ApiKey = "khong-co", ProjectId = "khong-co" });
            Assert.Null(await client.TryRestoreSessionAsync());
            Assert.False(FirebaseConfig.Load().IsConfigured);
        }

        [Fact]
        public void SettingsReadBackFromTheFileAndABrokenFileIsRewritten()
        {
            QldSettings.HlgtExcelPath = "/du-lieu/hlgt.xlsx";
            QldSettings.HlgtTitle = "QL1A";
            QldSettings.HlgtKmEnd = 42;
            QldSettings.UiTheme = "Dark";

            // EnsureDefaults must keep the values that were already saved.
            QldSettings.EnsureDefaults();
            Assert.Equal("/du-lieu/hlgt.xlsx", QldSettings.HlgtExcelPath);
            Assert.Equal("QL1A", QldSettings.HlgtTitle);
            Assert.Equal(42, QldSettings.HlgtKmEnd);
            Assert.Equal("Dark", QldSettings.UiTheme);

            var file = Path.Combine(AppDataFolder, "settings.json");
            // Invalid JSON resets the settings to their defaults, a null path and the Light theme,
            // and rewrites the file.
            File.WriteAllText(file, "{ hỏng");
            QldSettings.EnsureDefaults();
            Assert.Null(QldSettings.HlgtExcelPath);
            Assert.Equal("Light", QldSettings.UiTheme);
            Assert.Contains("\"UiTheme\": \"Light\"", File.ReadAllText(file));
        }

        [Fact]
        public void DrawingNeedsAnOpenDocument()
        {
            // Every document is closed, including this test's own, so that no drawing is active.
            Doc.CloseAndDiscard();
            while (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument is { } other)
                other.CloseAndDiscard();
            try
            {
                Assert.Throws<System.InvalidOperationException>(() => DrawService.ImportBlocksFromTemplate());
            }
            finally
            {
                // A document is added back so later tests find an active drawing.
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Add("");
            }
        }

        [Theory]
        [InlineData("Km12+345", true, 12, 345)]
        [InlineData("km 12 + 345", true, 12, 345)]
        [InlineData("12+345", true, 12, 345)]
        [InlineData("Km12", true, 12, 0)]
        [InlineData("Km12+3a5", false, 0, 0)]
        [InlineData("", false, 0, 0)]
        public void LyTrinhParserReadsChainages(string text, bool ok, int km, int m)
        {
            // The Km prefix and the spaces are optional, and missing meters read as 0. Non-digit
            // meters or empty text fail with zeros as output.
            Assert.Equal(ok, LyTrinhParser.Parse(text, out var k, out var meters));
            Assert.Equal((km, m), (k, meters));
        }
    }
}
