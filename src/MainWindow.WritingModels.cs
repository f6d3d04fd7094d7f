/*
 * Declares the data shapes for the writing features: nullable JSON classes bound by
 * System.Text.Json property names, immutable records for templates, categories and form fields,
 * one editable outline entry, and small mode enums. WritingTemplateJsonItem and
 * WritingCreatorJsonItem carry the same fields as WritingTemplateItem and WritingCreatorItem. The
 * JSON side holds them as nullable strings and lists, while the records default them to empty. The
 * outline entry is the only mutable type, and it reports each real text change both to binding
 * listeners and to a callback given at construction.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace welvatia
{
    public partial class MainWindow
    {
        private sealed partial record WritingCreatorItem
        {
            /// <summary>
            /// Init-only properties with empty defaults, so an object initializer that leaves a
            /// value out still yields no null strings or lists.
            /// </summary>
            public string Key { get; init; } = string.Empty;

            public string Title { get; init; } = string.Empty;

            public string Hint { get; init; } = string.Empty;

            public bool IsRequired { get; init; }

            public bool IsNumber { get; init; }

            public int Limit { get; init; }

            // Zero shows a field with options as option buttons.
            public double InputHeight { get; init; }

            public IReadOnlyList<string> Options { get; init; } = [];

            public bool IsFirst { get; init; }

            public int PromptIndex { get; init; }
        }

        /// <summary>
        /// Positional record whose parameters become init-only properties; its generated value
        /// equality compares the list members by reference, not by their contents.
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
            /// <summary>
            /// Set through an initializer after the positional constructor, and empty when none is
            /// given.
            /// </summary>
            public IReadOnlyList<WritingCreatorItem> Creators { get; init; } = [];

            // Sends the form conditions as a key-to-value map instead of a list.
            public bool NewParam { get; init; }
        }

        private sealed record WritingCategoryItem(string Type, string Title);

        /// <summary>
        /// Holds the same field settings as WritingCreatorItem but as positional values, and
        /// without Key or PromptIndex.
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

        private sealed record IndependentWritingFieldOption(string Title, string Value);

        private sealed record IndependentWritingExampleSet(string FieldKey, string Title, string Value, int Index);

        /// <summary>
        /// A text entry that a UI binding can watch; the owner learns of edits through the callback
        /// rather than by subscribing.
        /// </summary>
        private sealed class IndependentOutlineItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Runs after every accepted change, and only after PropertyChanged has fired.
            /// </summary>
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
                    // Ordinal comparison, so text that differs only in case counts as a change,
                    // while setting an equal value raises no event and skips the callback.
                    if (string.Equals(_text, value, StringComparison.Ordinal))
                    {
                        return;
                    }

                    _text = value;
                    // Binding listeners see the new text before the owner's callback runs.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
                    _onChanged();
                }
            }
        }

        private sealed class WritingSortRoot
        {
            /// <summary>
            /// When the JSON object has no sorts key, the deserializer leaves this list null.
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

            /// <summary>
            /// Not nullable, so a missing num reads as zero.
            /// </summary>
            [JsonPropertyName("num")]
            public int Num { get; set; }

            /// <summary>
            /// Arrives as text here, while the record stores it as the WritingTemplateKind enum.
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

            /// <summary>
            /// A missing isRequired or isNumber reads as false, and a missing limit or inputHeight
            /// reads as zero.
            /// </summary>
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
        /// Explicit values keep each member's number fixed if members are reordered or added.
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

        /// <summary>
        /// Named by the kind string in template JSON; Form templates are the ones whose conditions
        /// NewParam affects.
        /// </summary>
        private enum WritingTemplateKind
        {
            Step = 0,
            Form = 1
        }
    }
}
