/*
 * Lists the Whisper models the app offers, with their file name, download size, RAM need and
 * 64-bit requirement. It also gives lookups by type or by id and a check for a model file on disk.
 * Lookups fall back in different ways for a type not listed: Get returns null, IdOf returns
 * "base", and TryParse reports false with Base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription
{
    public static class WhisperModels
    {
        /// <summary>
        /// This is internal and can be replaced. IsSupportedInThisProcess calls it on every read,
        /// so replacing it changes the answer for every model at once.
        /// </summary>
        internal static Func<bool> Is64BitProcess = () => Environment.Is64BitProcess;

        public sealed class ModelInfo
        {
            public GgmlType Type { get; internal set; }
            public string Id { get; internal set; }
            public string FileName { get; internal set; }
            public int ApproxMegabytes { get; internal set; }
            public int ApproxRamMegabytes { get; internal set; }
            public string Description { get; internal set; }
            public bool Needs64BitProcess { get; internal set; }

            /// <summary>
            /// In All, only large-v3-turbo sets Needs64BitProcess, so only it can be unsupported.
            /// </summary>
            public bool IsSupportedInThisProcess => !Needs64BitProcess || Is64BitProcess();

            /// <summary>
            /// Null means supported. EnsureFactoryAsync throws this text as a
            /// ModelNotSupportedException before any download starts.
            /// </summary>
            public string UnsupportedReason =>
                IsSupportedInThisProcess
                    ? null
                    : $"The {Id} model needs 64-bit Windows. Please choose the small model in Transcription settings.";

            /// Whether a machine with this much RAM (in MB) can hold the model
            /// comfortably. The threshold is 2x the model's footprint.
            /// Unknown RAM (<= 0) fits — the weaker message beats blocking
            /// everyone on an unreadable value.
            public bool FitsInMemory(long totalRamMegabytes)
            {
                // Example: small needs 1200 MB, so 2048 MB of RAM fails and 2400 MB passes. The
                // long cast keeps the doubling from overflowing an int.
                return totalRamMegabytes <= 0 || totalRamMegabytes >= (long)ApproxRamMegabytes * 2;
            }

            /// <summary>
            /// Example: 1600 shows as "1.6 GB" and 142 as "142 MB". 1000 shows as "1 GB", because
            /// the "0.#" format drops a zero fraction.
            /// </summary>
            public string Label => $"{Id} — ~{(ApproxMegabytes >= 1000 ? $"{ApproxMegabytes / 1000.0:0.#} GB" : $"{ApproxMegabytes} MB")} — {Description}";

            /// <summary>
            /// A file of 1 MiB or less counts as absent, the same test WhisperModelProvider uses
            /// before downloading. A short leftover file is therefore never reported as present.
            /// </summary>
            public bool IsDownloaded(string modelDirectory)
            {
                var path = Path.Combine(modelDirectory, FileName);
                return File.Exists(path) && new FileInfo(path).Length > 1024 * 1024;
            }
        }

        /// <summary>
        /// Only base, small and large-v3-turbo are listed. Tiny, Medium and LargeV3 get no
        /// ModelInfo here.
        /// </summary>
        public static readonly IReadOnlyList<ModelInfo> All = new[]
        {
            new ModelInfo
            {
                Type = GgmlType.Base, Id = "base", FileName = "ggml-base.bin",
                ApproxMegabytes = 142, ApproxRamMegabytes = 500, Description = "good speed/accuracy balance"
            },
            new ModelInfo
            {
                Type = GgmlType.Small, Id = "small", FileName = "ggml-small.bin",
                ApproxMegabytes = 466, ApproxRamMegabytes = 1200, Description = "noticeably better, still CPU-friendly"
            },
            new ModelInfo
            {
                Type = GgmlType.LargeV3Turbo, Id = "large-v3-turbo",
                FileName = "ggml-large-v3-turbo.bin", ApproxMegabytes = 1600, ApproxRamMegabytes = 3500,
                Description = "best accuracy, still fast on CPU", Needs64BitProcess = true
            }
        };

        /// <summary>
        /// A linear scan that returns null for an unlisted type. EnsureFactoryAsync's
        /// null-conditional then treats such a type as supported.
        /// </summary>
        public static ModelInfo Get(GgmlType type)
        {
            foreach (var m in All)
                if (m.Type == type)
                    return m;
            return null;
        }

        /// <summary>
        /// Whether the user has any model yet.
        /// </summary>
        public static bool AnyModelDownloaded(string modelDirectory)
        {
            // Returns on the first listed model that passes the size check. Files of unlisted
            // models are never looked at.
            foreach (var m in All)
                if (m.IsDownloaded(modelDirectory))
                    return true;
            return false;
        }

        /// <summary>
        /// Ids match case-insensitively, so "Large-V3-Turbo" parses. A null or unknown id sets Base
        /// and returns false.
        /// </summary>
        public static bool TryParse(string id, out GgmlType type)
        {
            foreach (var m in All)
                if (string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    type = m.Type;
                    return true;
                }
            type = GgmlType.Base;
            return false;
        }

        public static string IdOf(GgmlType type)
        {
            foreach (var m in All)
                if (m.Type == type)
                    return m.Id;
            return "base";
        }
    }
}
