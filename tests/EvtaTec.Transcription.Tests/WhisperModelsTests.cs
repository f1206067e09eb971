using System.IO;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class WhisperModelsTests
    {
        [Fact]
        public void LookupsOutsideTheCatalogFallBackToBase()
        {
            Assert.True(WhisperModels.TryParse("Large-V3-Turbo", out var type));
            Assert.Equal(GgmlModelType.LargeV3Turbo, type);
            Assert.False(WhisperModels.TryParse("huge", out type));
            Assert.Equal(GgmlModelType.Base, type);
            Assert.Equal("small", WhisperModels.IdOf(GgmlModelType.Small));
            Assert.Equal("base", WhisperModels.IdOf(GgmlModelType.Medium));
            Assert.Null(WhisperModels.Get(GgmlModelType.Tiny));
        }

        [Fact]
        public void IsDownloadedNeedsMoreThanOneMegabyte()
        {
            var dir = TestFiles.TempDir();
            var model = WhisperModels.Get(GgmlModelType.Small);
            var path = Path.Combine(dir, model.FileName);

            File.WriteAllBytes(path, new byte[1024 * 1024]);
            Assert.False(model.IsDownloaded(dir));
            Assert.False(WhisperModels.AnyModelDownloaded(dir));

            File.WriteAllBytes(path, new byte[1024 * 1024 + 1]);
            Assert.True(model.IsDownloaded(dir));
            Assert.True(WhisperModels.AnyModelDownloaded(dir));
        }

        [Fact]
        public void MemoryFitAndLabel()
        {
            var small = WhisperModels.Get(GgmlModelType.Small);
            Assert.False(small.FitsInMemory(2399));
            Assert.True(small.FitsInMemory(2400));
            Assert.True(small.FitsInMemory(0));

            Assert.Equal("small — ~466 MB — noticeably better, still CPU-friendly", small.Label);
            Assert.Equal("large-v3-turbo — ~1.6 GB — best accuracy, still fast on CPU",
                WhisperModels.Get(GgmlModelType.LargeV3Turbo).Label);
        }
    }
}
