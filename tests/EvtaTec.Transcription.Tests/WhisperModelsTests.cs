/*
 * Checks the WhisperModels catalog: name parsing and its fallback to the base model, the size rule
 * for counting a model as downloaded, the memory check, and the display labels.
 */
using System.IO;
using Xunit;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription.Tests
{
    public class WhisperModelsTests
    {
        [Fact]
        public void LookupsOutsideTheCatalogFallBackToBase()
        {
            // Parsing ignores case. An unknown name returns false and still sets type to Base.
            // Medium is outside the catalog, so IdOf falls back to "base", and Get returns null
            // for Tiny.
            Assert.True(WhisperModels.TryParse("Large-V3-Turbo", out var type));
            Assert.Equal(GgmlType.LargeV3Turbo, type);
            Assert.False(WhisperModels.TryParse("huge", out type));
            Assert.Equal(GgmlType.Base, type);
            Assert.Equal("small", WhisperModels.IdOf(GgmlType.Small));
            Assert.Equal("base", WhisperModels.IdOf(GgmlType.Medium));
            Assert.Null(WhisperModels.Get(GgmlType.Tiny));
        }

        [Fact]
        public void IsDownloadedNeedsMoreThanOneMegabyte()
        {
            var dir = TestFiles.TempDir();
            var model = WhisperModels.Get(GgmlType.Small);
            var path = Path.Combine(dir, model.FileName);

            // Exactly 1,048,576 bytes is not enough, while one byte more counts as downloaded;
            // AnyModelDownloaded follows the same rule.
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
            var small = WhisperModels.Get(GgmlType.Small);
            // For small the limit lies between 2399 and 2400, and 0 also counts as fitting.
            Assert.False(small.FitsInMemory(2399));
            Assert.True(small.FitsInMemory(2400));
            Assert.True(small.FitsInMemory(0));

            Assert.Equal("small — ~466 MB — noticeably better, still CPU-friendly", small.Label);
            Assert.Equal("large-v3-turbo — ~1.6 GB — best accuracy, still fast on CPU",
                WhisperModels.Get(GgmlType.LargeV3Turbo).Label);
        }
    }
}
