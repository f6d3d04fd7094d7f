#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace welvatia
{
    public partial class MainWindow
    {
        /// <summary>
        /// One input field of a template (a "creator" in the catalog JSON). Key is the name the
        /// request uses for the field's value; Options is either the choice list or, on an IsFirst
        /// field, example values that line up by index across all creators of the template.
        /// </summary>
        private sealed partial record WritingCreatorItem
        {
            public string Key { get; init; } = string.Empty;

            public string Title { get; init; } = string.Empty;

            public string Hint { get; init; } = string.Empty;

            public bool IsRequired { get; init; }

            public bool IsNumber { get; init; }

            /// <summary>
            /// Maximum text length; zero or less means no limit.
            /// </summary>
            public int Limit { get; init; }

            /// <summary>
            /// Input height in pixels; zero shows a field with options as option buttons.
            /// </summary>
            public double InputHeight { get; init; }

            public IReadOnlyList<string> Options { get; init; } = [];

            public bool IsFirst { get; init; }

            /// <summary>
            /// Position of the field's value in the positional condition list.
            /// </summary>
            public int PromptIndex { get; init; }
        }

        /// <summary>
        /// One catalog card. PromptId holds the comma-separated prompt ids of the summary, outline
        /// and content steps, or a single id. Num orders the cards inside a category. NewParam sends
        /// the form conditions as a key-to-value map instead of a list.
        /// </summary>
        private sealed record WritingTemplateItem(
            string Type,
            string Title,
            string? Description,
            string PromptId,
            int Num,
            WritingTemplateKind Kind,
            IReadOnlyList<string> TitleOptions,
            IReadOnlyList<string> KeywordOptions)
        {
            public IReadOnlyList<WritingCreatorItem> Creators { get; init; } = [];

            public bool NewParam { get; init; }
        }

        /// <summary>
        /// One category tab of the writing catalog; Type matches WritingTemplateItem.Type.
        /// </summary>
        private sealed record WritingCategoryItem(string Type, string Title);

        /// <summary>
        /// The creator field shown in a form, carried as the input box's Tag.
        /// </summary>
        private sealed record IndependentWritingField(
            string Title,
            bool IsRequired,
            string Hint,
            bool IsNumber,
            int Limit,
            double InputHeight,
            IReadOnlyList<string> Options,
            bool IsFirst);

        /// <summary>
        /// Tag of an option button: the field it fills and the chosen value.
        /// </summary>
        private sealed record IndependentWritingFieldOption(string Title, string Value);

        /// <summary>
        /// Tag of an example button: Index picks the example value of every creator, and FieldKey
        /// or Title names the field that gets focus afterwards.
        /// </summary>
        private sealed record IndependentWritingExampleSet(string FieldKey, string Title, string Value, int Index);

        /// <summary>
        /// One editable outline row, bound TwoWay to its Text. Every change of Text raises
        /// PropertyChanged and then calls the callback given at construction.
        /// </summary>
        private sealed class IndependentOutlineItem : INotifyPropertyChanged
        {
            private readonly Action _onChanged;
            private string _text;

            public IndependentOutlineItem(string text, Action onChanged)
            {
                _text = text;
                _onChanged = onChanged;
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public string Text
            {
                get => _text;
                set
                {
                    if (string.Equals(_text, value, StringComparison.Ordinal))
                    {
                        return;
                    }

                    _text = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
                    _onChanged();
                }
            }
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
        /// Root of the templates JSON, the twin of WritingSortRoot: {"writes":[...]}. A payload
        /// without a "writes" key leaves Writes null.
        /// </summary>
        private sealed class WritingTemplateRoot
        {
            [JsonPropertyName("writes")]
            public List<WritingTemplateJsonItem>? Writes { get; set; }
        }

        private sealed class WritingTemplateJsonItem
        {
            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }

            [JsonPropertyName("promptId")]
            public string? PromptId { get; set; }

            [JsonPropertyName("num")]
            public int Num { get; set; }

            /// <summary>
            /// "step" or "form", ignoring case; anything else is decided from the creators and the
            /// prompt ids.
            /// </summary>
            [JsonPropertyName("kind")]
            public string? Kind { get; set; }

            [JsonPropertyName("titleOptions")]
            public List<string>? TitleOptions { get; set; }

            [JsonPropertyName("keywordOptions")]
            public List<string>? KeywordOptions { get; set; }

            [JsonPropertyName("newParam")]
            public bool NewParam { get; set; }

            [JsonPropertyName("creators")]
            public List<WritingCreatorJsonItem>? Creators { get; set; }
        }

        private sealed class WritingCreatorJsonItem
        {
            [JsonPropertyName("key")]
            public string? Key { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("hint")]
            public string? Hint { get; set; }

            [JsonPropertyName("isRequired")]
            public bool IsRequired { get; set; }

            [JsonPropertyName("isNumber")]
            public bool IsNumber { get; set; }

            [JsonPropertyName("limit")]
            public int Limit { get; set; }

            [JsonPropertyName("inputHeight")]
            public double InputHeight { get; set; }

            [JsonPropertyName("options")]
            public List<string>? Options { get; set; }

            [JsonPropertyName("isFirst")]
            public bool IsFirst { get; set; }

            [JsonPropertyName("promptIndex")]
            public int PromptIndex { get; set; }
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
