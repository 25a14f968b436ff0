using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static Zallavex.ITwoConnector.Tests.TestSupport;

namespace Zallavex.ITwoConnector.Tests
{
    public class BoqDownloadTests
    {
        [Fact]
        public async Task DownloadsKnownBoqOnly()
        {
            using (var backend = StartBackend())
            {
                var token = await SignedInTokenAsync(backend);
                File.WriteAllText(Path.Combine(backend.BoqFolder, "b2.x84"), "<GAEB>b2</GAEB>");
                var service = new BoqDownloadService();

                var path = await service.DownloadBoqAsync("b2", backend.HttpUrl, token);
                Assert.Equal("<GAEB>b2</GAEB>", File.ReadAllText(path));
                File.Delete(path);

                Assert.Null(await service.DownloadBoqAsync("unknown", backend.HttpUrl, token));
                Assert.Null(await service.DownloadBoqAsync("b2", backend.HttpUrl, "not-issued"));
            }
        }

        [Fact]
        public void BoqPathStaysInTempFolder()
        {
            Assert.Equal(Path.Combine(Path.GetTempPath(), "zallavex_boq_b3.x84"), BoqDownloadService.GetBoqFilePath("b3"));
            // An id with separators and .. would climb out of the temp folder, so the test
            // requires an ArgumentException instead of a path.
            Assert.Throws<ArgumentException>(() => BoqDownloadService.GetBoqFilePath("x/../../../outside"));
        }

        [Fact]
        public void TempPathTokenIsReplaced()
        {
            var temp = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            // The temp path is taken without its trailing separator. The token followed by /a.x84
            // then leaves exactly one separator before the file name.
            Assert.Equal($"<Folder>{temp}/a.x84</Folder>", BoqDownloadService.ReplaceTempPathToken("<Folder>[ZALLAVEX_TEMP_PATH]/a.x84</Folder>"));
            Assert.Null(BoqDownloadService.ReplaceTempPathToken(null));
        }
    }
}
