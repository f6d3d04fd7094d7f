#nullable enable

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace welvatia
{
    public partial class MainWindow
    {
        private sealed partial record WritingCreatorItem
        {
        }

        private sealed class WritingSortRoot
        {
            /// <summary>
            /// A payload without a "sorts" key leaves Sorts null rather than an empty list, so
            /// readers must check for null.
            /// </summary>
            [JsonPropertyName("sorts")]
            public List<WritingSortItem>? Sorts { get; set; }
        }

        private sealed class WritingSortItem
        {
            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }
        }

        /// <summary>
        /// Explicit values keep each member's number fixed even if members are reordered.
        /// </summary>
        private enum CopyExtractMode
        {
            ShortVideo = 0,
            LocalMedia = 1
        }

        private enum PolishToolMode
        {
            Polish = 0,
            Rewrite = 1,
            Proofread = 2
        }

        private enum VoiceToTextOutputFormat
        {
            Word = 0,
            Txt = 1,
            Pdf = 2
        }

        private enum WritingTemplateKind
        {
            Step = 0,
            Form = 1
        }
    }
}
