/*
 * Runs the four-step independent writing flow inside the main window. It builds the template's
 * input boxes and option and example buttons, and reads their values back from
 * _independentWritingFields, looking each up by a creator's key or title, to get the title, word
 * count and step conditions. It also validates required fields. Step changes switch panels,
 * indicators and navigation buttons. Clearing generated data cascades from a given step onward, so
 * an edit invalidates everything that depends on it. Generated text is streamed into the result
 * editor with "#" lines turned into headings. The file also handles result toolbar actions, routes
 * mouse wheel scrolling between nested scroll viewers, reacts to the locked-content overlay and
 * refreshes the saved-works list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace welvatia;

[SupportedOSPlatform("windows10.0.17763.0")]
public partial class MainWindow
{
    /// <summary>
    /// Builds a styled chip whose Tag carries the field title and option text, so one shared click
    /// handler can find the matching input and fill it.
    /// </summary>
    private Button CreateIndependentFieldOptionButton(string title, string option)
    {
        var button = new Button
        {
            Tag = new IndependentWritingFieldOption(title, option),
            Content = option,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14, 7, 14, 7),
            Background = BrushFromHex("#F2F5FB"),
            BorderBrush = BrushFromHex("#DDE5F1"),
            Foreground = BrushFromHex("#4A5871"),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += IndependentWritingFieldOption_OnClick;
        return button;
    }

    /// <summary>
    /// Reuses the field chip's styling, then replaces its Tag with an example set that holds the
    /// index. It also swaps the click handler, so a click fills every creator field from that
    /// example set instead of only one field.
    /// </summary>
    private Button CreateIndependentFirstExampleButton(string title, string option, int index)
    {
        var button = CreateIndependentFieldOptionButton(title, option);
        button.Tag = new IndependentWritingExampleSet(title, title, option, index);
        button.Click -= IndependentWritingFieldOption_OnClick;
        button.Click += IndependentWritingExampleSet_OnClick;
        return button;
    }

    private TextBox CreateIndependentWritingInput(IndependentWritingField field)
    {
        // Math.Max and the clamp both floor the height at 42, and the clamp caps it at 240. For
        // example, 0 gives 42, 100 gives 100 and 300 gives 240. Setting MinHeight and MaxHeight to
        // the same value fixes the box height. Only fields taller than 60 accept Enter as a new
        // line.
        var inputHeight = Math.Clamp(Math.Max(42, field.InputHeight), 42, 240);
        var input = new TextBox
        {
            Tag = field,
            MinHeight = inputHeight,
            MaxHeight = inputHeight,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = field.InputHeight > 60,
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 14,
            Foreground = BrushFromHex("#354052"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = field.Hint
        };
        // Number fields send typed characters and pasted data through separate handlers, because
        // PreviewTextInput does not see text that arrives by paste.
        if (field.IsNumber)
        {
            input.PreviewTextInput += WritingNumberInput_OnPreviewTextInput;
            DataObject.AddPastingHandler(input, WritingNumberInput_OnPaste);
        }
        input.TextChanged += IndependentWritingField_OnTextChanged;
        return input;
    }

    private void IndependentWritingFieldOption_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from buttons without an option tag, and options whose title has no
        // registered input.
        if (sender is not Button { Tag: IndependentWritingFieldOption optionItem }
            || !_independentWritingFields.TryGetValue(optionItem.Title, out var input))
        {
            return;
        }

        input.Text = optionItem.Value;
        input.Focus();
        // Puts the caret after the inserted text, so the user can keep typing at the end.
        input.CaretIndex = input.Text.Length;
    }

    private void IndependentWritingExampleSet_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: IndependentWritingExampleSet exampleSet } || _independentWritingTemplate == null)
        {
            return;
        }

        // For each creator, the input is looked up by key first and then by title; creators with
        // no input are skipped.
        foreach (var creator in _independentWritingTemplate.Creators)
        {
            if (!_independentWritingFields.TryGetValue(creator.Key, out var exampleInput)
                && !_independentWritingFields.TryGetValue(creator.Title, out exampleInput))
            {
                continue;
            }

            // A null value leaves the field's current text untouched, rather than blanking it.
            var value = GetIndependentExampleSetValue(creator, exampleSet.Index);
            if (value == null)
            {
                continue;
            }

            exampleInput.Text = value;
            exampleInput.CaretIndex = exampleInput.Text.Length;
        }

        // After filling, focus moves to the field the clicked example belongs to.
        if (_independentWritingFields.TryGetValue(exampleSet.FieldKey, out var titleInput)
            || _independentWritingFields.TryGetValue(exampleSet.Title, out titleInput))
        {
            titleInput.Focus();
            titleInput.CaretIndex = titleInput.Text.Length;
        }
    }

    /// <summary>
    /// Picks the option at the example index; for example, options ["a","b"] give "b" for index 1.
    /// Past the end, only a creator whose title contains 字数 gets the default "1000"; every other
    /// creator gets null, which means no change.
    /// </summary>
    private static string? GetIndependentExampleSetValue(WritingCreatorItem creator, int index)
    {
        if (creator.Options.Count > index)
        {
            return creator.Options[index];
        }

        return creator.Title.Contains("字数", StringComparison.OrdinalIgnoreCase) ? "1000" : null;
    }

    private void FocusIndependentFirstField()
    {
        // Prefers the field tagged IsFirst, and otherwise takes the first input in the
        // dictionary's enumeration order. It does nothing when no inputs exist.
        var firstInput = _independentWritingFields.Values.FirstOrDefault(item => item.Tag is IndependentWritingField { IsFirst: true })
            ?? _independentWritingFields.Values.FirstOrDefault();
        if (firstInput == null)
        {
            return;
        }

        firstInput.Focus();
        firstInput.CaretIndex = firstInput.Text.Length;
    }

    private void SyncIndependentStepOnePreview()
    {
        IndependentTitleInputBox.Text = GetIndependentTitleValue();
    }

    /// <summary>
    /// Without the creator form, the title box itself is the source. Otherwise the first non-blank
    /// field among the listed title names wins. Failing that, the first input's trimmed text is
    /// used even if it is empty, and the empty string is used only when there are no inputs at all.
    /// </summary>
    private string GetIndependentTitleValue()
    {
        if (!UsesIndependentCreatorForm())
        {
            return IndependentTitleInputBox.Text.Trim();
        }

        return GetIndependentFieldValue("讲话主题", "写作主题", "主题", "标题", "会议主题")
            ?? _independentWritingFields.Values.FirstOrDefault()?.Text.Trim()
            ?? string.Empty;
    }

    private string GetIndependentWordsValue()
    {
        // Falls back to "1000" when neither word-count field holds text; the value is not checked
        // to be numeric here.
        return GetIndependentFieldValue("字数", "结果字数")
            ?? "1000";
    }

    /// <summary>
    /// The argument order is the priority order, and the first listed title with non-blank input
    /// wins. A null result lets callers chain further fallbacks with ??.
    /// </summary>
    private string? GetIndependentFieldValue(params string[] titles)
    {
        foreach (var title in titles)
        {
            if (_independentWritingFields.TryGetValue(title, out var input)
                && HasNonWhiteSpaceText(input.Text))
            {
                return input.Text.Trim();
            }
        }

        return null;
    }

    private IReadOnlyList<string> BuildCreatorStepConditions(string title)
    {
        // Collects the trimmed, non-blank inputs in PromptIndex order and leaves out word-count
        // creators, since the word count is read separately.
        var conditions = new List<string>();
        foreach (var creator in (_independentWritingTemplate?.Creators ?? Array.Empty<WritingCreatorItem>()).OrderBy(item => item.PromptIndex))
        {
            if (TryGetIndependentCreatorInput(creator, out var input)
                && !creator.Title.Contains("字数", StringComparison.OrdinalIgnoreCase)
                && HasNonWhiteSpaceText(input?.Text))
            {
                conditions.Add(input!.Text!.Trim());
            }
        }

        return conditions;
    }

    /// <summary>
    /// Keeps one entry per creator in template order, using empty strings for missing inputs so
    /// positions stay aligned, and then drops the first creator. For example, inputs "A", "" and
    /// "C" give ["", "C"].
    /// </summary>
    private IReadOnlyList<string> BuildSpecificStepSummaryConditions()
    {
        var allConditions = (_independentWritingTemplate?.Creators ?? Array.Empty<WritingCreatorItem>())
            .Select(creator => TryGetIndependentCreatorInput(creator, out var input) ? input?.Text?.Trim() ?? string.Empty : string.Empty)
            .ToList();

        return allConditions.Skip(1).ToList();
    }

    private bool TryGetIndependentCreatorInput(WritingCreatorItem creator, out TextBox? input)
    {
        if (_independentWritingFields.TryGetValue(creator.Key, out var value)
            || _independentWritingFields.TryGetValue(creator.Title, out value))
        {
            input = value;
            return true;
        }

        input = null;
        return false;
    }

    /// <summary>
    /// Stops at the first required field that is blank, in dictionary enumeration order. It names
    /// that field in the message, focuses it and reports failure.
    /// </summary>
    private bool ValidateIndependentCreatorFields()
    {
        foreach (var input in _independentWritingFields.Values)
        {
            if (input.Tag is IndependentWritingField field
                && field.IsRequired
                && !HasNonWhiteSpaceText(input.Text))
            {
                MessageBox.Show($"请输入{field.Title}。", _independentWritingTemplateTitle);
                input.Focus();
                return false;
            }
        }

        return true;
    }

    private void SetIndependentWritingStep(int step)
    {
        // Out-of-range steps are clamped; for example, 0 becomes 1 and 5 becomes 4. Only the
        // current step's panel is shown.
        _independentWritingStep = Math.Clamp(step, 1, 4);
        IndependentStepTypePanel.Visibility = _independentWritingStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        IndependentStepSummaryPanel.Visibility = _independentWritingStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        IndependentStepOutlinePanel.Visibility = _independentWritingStep == 3 ? Visibility.Visible : Visibility.Collapsed;
        IndependentStepContentPanel.Visibility = _independentWritingStep == 4 ? Visibility.Visible : Visibility.Collapsed;
        // The indicators are cumulative, so step 3 lights the first three.
        SetIndependentStepIndicator(IndependentStepTypeIndicator, _independentWritingStep >= 1);
        SetIndependentStepIndicator(IndependentStepSummaryIndicator, _independentWritingStep >= 2);
        SetIndependentStepIndicator(IndependentStepOutlineIndicator, _independentWritingStep >= 3);
        SetIndependentStepIndicator(IndependentStepContentIndicator, _independentWritingStep >= 4);
        IndependentPrevStepButton.Visibility = _independentWritingStep > 1 ? Visibility.Visible : Visibility.Collapsed;
        IndependentPrevStepButton.IsEnabled = _independentWritingStep > 1;
        // The next button is hidden on step 4, so the last switch arm's label only applies while
        // the button is collapsed.
        IndependentNextStepButton.Visibility = _independentWritingStep == 4 ? Visibility.Collapsed : Visibility.Visible;
        IndependentNextStepButton.Content = _independentWritingStep switch
        {
            1 => "下一步摘要",
            2 => "下一步大纲",
            3 => "下一步生成内容",
            _ => "完成"
        };
    }

    private static void SetIndependentStepIndicator(Border indicator, bool active)
    {
        indicator.Background = active ? BrushFromHex("#F23728") : BrushFromHex("#E7ECF6");
        // Only a TextBlock child has its text colour switched; any other child keeps its colours.
        if (indicator.Child is System.Windows.Controls.TextBlock textBlock)
        {
            textBlock.Foreground = active ? Brushes.White : BrushFromHex("#66758F");
        }
    }

    private void SetIndependentGeneratingState(bool isGenerating, string statusText)
    {
        // Navigation is locked while generating. Afterwards the previous button is still disabled
        // on step 1, which matches SetIndependentWritingStep.
        IndependentNextStepButton.IsEnabled = !isGenerating;
        IndependentPrevStepButton.IsEnabled = !isGenerating && _independentWritingStep > 1;
        IndependentStepStatusTextBlock.Text = string.Empty;
        // A blank status falls back to the default loading text.
        IndependentLoadingTextBlock.Text = string.IsNullOrWhiteSpace(statusText) ? "正在生成..." : statusText;
        IndependentLoadingOverlay.Visibility = isGenerating ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The checks cascade. A value of 1 clears the summary, outline and result; 2 clears the
    /// outline and result; 3 clears only the result; 4 or more clears nothing.
    /// </summary>
    private void ClearIndependentGeneratedData(int afterStep)
    {
        if (afterStep <= 1)
        {
            IndependentSummaryTextBox.Clear();
            UpdateIndependentSummaryCount();
        }

        if (afterStep <= 2)
        {
            _independentOutlineItems.Clear();
        }

        if (afterStep <= 3)
        {
            ResetIndependentWritingResult();
        }
    }

    private IndependentOutlineItem CreateIndependentOutlineItem(string text)
    {
        // Each outline item receives the content-reset method as its callback.
        return new IndependentOutlineItem(
            text,
            InvalidateIndependentContentFromOutlineChange);
    }

    private void UpdateIndependentOutlineTitle()
    {
        // Skips the update while the title block does not exist yet.
        if (IndependentOutlineTitleTextBlock == null)
        {
            return;
        }

        // Shows the current outline count over the maximum.
        IndependentOutlineTitleTextBlock.Text = $"大纲（{_independentOutlineItems.Count}/{IndependentOutlineMaxCount}）";
    }

    private void InvalidateIndependentContentFromOutlineChange()
    {
        ResetIndependentWritingResult();
    }

    private void AddIndependentKeyword(string keyword)
    {
        // Trims the keyword and ignores blank input. It also ignores a case-insensitive duplicate
        // of a keyword already selected.
        var normalized = keyword?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (_independentSelectedKeywords.Any(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _independentSelectedKeywords.Add(normalized);
        // A new keyword changes the input to the summary, so the summary, outline and result are
        // all discarded.
        ClearIndependentGeneratedData(1);
    }

    private static IReadOnlyList<string> BuildFallbackKeywordOptions(WritingTemplateItem template)
    {
        // A template description becomes the single keyword option; otherwise five fixed topics
        // are offered.
        if (!string.IsNullOrWhiteSpace(template?.Description))
        {
            return [template.Description!];
        }

        return ["背景", "举措", "成效", "问题", "建议"];
    }

    private static string GetPromptIdPart(string? promptId, int index, string fallback)
    {
        if (string.IsNullOrWhiteSpace(promptId))
        {
            return fallback;
        }

        // RemoveEmptyEntries drops blank parts, so the index counts only non-empty parts. For
        // example, "a, b,,c" becomes ["a","b","c"]: index 2 gives "c" and index 3 gives the
        // fallback.
        var parts = promptId.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return index < parts.Length && !string.IsNullOrWhiteSpace(parts[index])
            ? parts[index]
            : fallback;
    }

    private void IndependentFormatBold_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(IndependentWritingResultEditor, TextElement.FontWeightProperty, System.Windows.FontWeights.Bold, System.Windows.FontWeights.Normal);
    }

    private void IndependentFormatItalic_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(IndependentWritingResultEditor, TextElement.FontStyleProperty, System.Windows.FontStyles.Italic, System.Windows.FontStyles.Normal);
    }

    private void IndependentFormatUnderline_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleTextDecoration(IndependentWritingResultEditor, TextDecorationLocation.Underline);
    }

    private void IndependentApplyHeading1_OnClick(object sender, RoutedEventArgs e)
    {
        // Sizes 24 and 18 match the title and section heading paragraphs that the streaming code
        // builds.
        ApplyHeadingFormat(IndependentWritingResultEditor, 24);
        UpdateIndependentWritingResultCount();
    }

    private void IndependentApplyHeading2_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(IndependentWritingResultEditor, 18);
        UpdateIndependentWritingResultCount();
    }

    private void IndependentClearFormatting_OnClick(object sender, RoutedEventArgs e)
    {
        ClearRichTextBoxFormatting(IndependentWritingResultEditor);
        UpdateIndependentWritingResultCount();
    }

    private void ExportIndependentWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        // Export requires that generation is not running and that the VIP check passes.
        if (BlockResultActionWhileGenerating())
        {
            return;
        }
        if (!EnsureVipForResultAction())
        {
            return;
        }

        ExportWritingDocument(GetIndependentWritingPlainText(), IndependentWritingResultEditor.Document, _independentWritingTemplateTitle);
    }

    private void SaveIndependentWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Saving only requires that generation is not running; there is no VIP check here.
        SaveWritingDocument(GetIndependentWritingPlainText(), _independentWritingTemplateTitle, GetEditorRichText(IndependentWritingResultEditor), null);
    }

    /// <summary>
    /// This is async void because it is an event handler; the copy is awaited inside it.
    /// </summary>
    private async void CopyIndependentWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }
        if (!EnsureVipForResultAction())
        {
            return;
        }

        await CopyEditorAsRichTextAsync(IndependentWritingResultEditor, "复制");
    }

    private void ResetIndependentWritingResult()
    {
        // Skips the reset while the editor does not exist yet.
        if (IndependentWritingResultEditor == null)
        {
            return;
        }

        // Clearing the blocks is followed by refreshing the empty-state overlay and the character
        // count, so both match the empty editor.
        IndependentWritingResultEditor.Document.Blocks.Clear();
        UpdateIndependentWritingResultEmptyState();
        UpdateIndependentWritingResultCount();
    }

    private void SetIndependentSavedResultMode(bool enabled)
    {
        if (IndependentStepIndicatorPanel == null || IndependentStepNavigationPanel == null)
        {
            return;
        }

        IndependentStepIndicatorPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        IndependentStepNavigationPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;

        // Saved-result mode collapses grid rows 1 and 3 to zero height, but only when the
        // workspace grid has at least four rows.
        if (WritingWorkspacePanel.RowDefinitions.Count >= 4)
        {
            WritingWorkspacePanel.RowDefinitions[1].Height = enabled ? new GridLength(0) : GridLength.Auto;
            WritingWorkspacePanel.RowDefinitions[3].Height = enabled ? new GridLength(0) : GridLength.Auto;
        }
    }

    private void AddIndependentResultTitle(string title)
    {
        // A blank title adds no paragraph.
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        var paragraph = CreateEditorParagraph();
        paragraph.FontSize = 24;
        paragraph.FontWeight = FontWeights.Bold;
        paragraph.Margin = new Thickness(0, 0, 0, 18);
        paragraph.Inlines.Add(new Run(title));
        IndependentWritingResultEditor.Document.Blocks.Add(paragraph);
    }

    private void AddIndependentResultHeading(string text)
    {
        var paragraph = CreateEditorParagraph();
        paragraph.FontSize = 18;
        paragraph.FontWeight = System.Windows.FontWeights.Bold;
        paragraph.Margin = new Thickness(0, 0, 0, 8);
        paragraph.Inlines.Add(new Run(text));
        IndependentWritingResultEditor.Document.Blocks.Add(paragraph);
    }

    private void AppendIndependentWritingElementInlines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Only a piece that starts a line (an empty editor, or after a divider's empty paragraph)
        // and begins with "#" is a heading: "#" the title, "##" and "###" a section heading.
        var lastBlock = IndependentWritingResultEditor.Document.Blocks.LastBlock;
        var atLineStart = lastBlock == null || lastBlock is Paragraph { Inlines.Count: 0 };
        var lineText = text.TrimStart();
        if (!atLineStart || !lineText.StartsWith('#'))
        {
            AppendIndependentWritingText(text);
            return;
        }

        // Counts the leading "#" characters. For example, "### Plan" gives level 3 and the heading
        // "Plan". Level 1 becomes the title; every deeper level, 4 and beyond included, becomes a
        // section heading.
        var level = lineText.TakeWhile(character => character == '#').Count();
        var heading = lineText[level..].TrimStart();
        if (level == 1)
        {
            AddIndependentResultTitle(heading);
        }
        else
        {
            AddIndependentResultHeading(heading);
        }

        // The heading path refreshes the empty state and count at once, whereas plain text goes
        // through the throttled refresh.
        ScrollRichTextBoxToEnd(IndependentWritingResultEditor, false);
        UpdateIndependentWritingResultEmptyState();
        UpdateIndependentWritingResultCount();
    }

    /// <summary>
    /// The divider is an empty paragraph. Because of it, the next streamed piece counts as starting
    /// a line and can become a heading.
    /// </summary>
    private void InsertIndependentWritingDivider()
    {
        var blocks = IndependentWritingResultEditor.Document.Blocks;
        blocks.Add(new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 10)
        });
        UpdateIndependentWritingResultEmptyState();
        UpdateIndependentWritingResultCount();
    }

    private void AppendIndependentWritingText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Text joins the editor's trailing run rather than opening a new paragraph, and the view
        // follows the end.
        AppendToEditorTrailingRun(IndependentWritingResultEditor, text);
        ScrollRichTextBoxToEnd(IndependentWritingResultEditor, false);
        // The empty-state and count refresh is passed to the throttled helper under the
        // "independentWriting" key with 250, rather than run on every streamed chunk.
        ThrottledRefreshResultMeta("independentWriting", () =>
        {
            UpdateIndependentWritingResultEmptyState();
            UpdateIndependentWritingResultCount();
        }, 250);
    }

    private string GetIndependentWritingPlainText()
    {
        // Reads the whole document as plain text and trims the ends; line breaks inside the text
        // remain.
        return new TextRange(IndependentWritingResultEditor.Document.ContentStart, IndependentWritingResultEditor.Document.ContentEnd).Text.Trim();
    }

    private void UpdateIndependentWritingResultEmptyState()
    {
        if (IndependentWritingResultEmptyState == null)
        {
            return;
        }

        IndependentWritingResultEmptyState.Visibility = string.IsNullOrWhiteSpace(GetIndependentWritingPlainText())
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateIndependentWritingResultCount()
    {
        if (IndependentWritingResultCountTextBlock == null)
        {
            return;
        }

        // The count is the length of the trimmed plain text in UTF-16 characters, line breaks
        // included.
        IndependentWritingResultCountTextBlock.Text = $"共{GetIndependentWritingPlainText().Length}字";
    }

    private void IndependentWritingResultEditor_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not System.Windows.Controls.RichTextBox richTextBox)
        {
            return;
        }

        var innerScrollViewer = FindDescendant<ScrollViewer>(richTextBox);
        if (innerScrollViewer == null || MainContentScrollViewer == null)
        {
            return;
        }

        // A positive Delta is a wheel turn away from the user, which scrolls up.
        var scrollingUp = e.Delta > 0;
        // The wheel is handed to the outer page only when the editor is already at the edge in the
        // scroll direction. For example, a Delta of 120 at the top moves the page up by 120, but
        // not below offset 0.
        var atTop = innerScrollViewer.VerticalOffset <= 0;
        var atBottom = innerScrollViewer.VerticalOffset >= innerScrollViewer.ScrollableHeight;
        var shouldOverTake = (scrollingUp && atTop) || (!scrollingUp && atBottom);

        if (shouldOverTake)
        {
            MainContentScrollViewer.ScrollToVerticalOffset(Math.Max(0, MainContentScrollViewer.VerticalOffset - e.Delta));
            e.Handled = true;
        }
    }

    private void UpdateIndependentSummaryCount()
    {
        if (IndependentSummaryCountTextBlock == null || IndependentSummaryTextBox == null)
        {
            return;
        }

        // Shows the summary length in characters against the maximum length.
        IndependentSummaryCountTextBlock.Text = $"{IndependentSummaryTextBox.Text.Length}/{IndependentSummaryMaxLength}";
    }

    private void MainContentScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Finds the nearest ScrollViewer above the element under the pointer.
        var nestedScrollViewer = FindParentScrollViewer(e.OriginalSource as DependencyObject);

        // A different inner viewer that can scroll takes the wheel first, with its offset clamped
        // to its own range.
        if (nestedScrollViewer != null && nestedScrollViewer != MainContentScrollViewer && nestedScrollViewer.ScrollableHeight > 0)
        {
            nestedScrollViewer.ScrollToVerticalOffset(
                Math.Clamp(nestedScrollViewer.VerticalOffset - e.Delta, 0, nestedScrollViewer.ScrollableHeight));
            e.Handled = true;
            return;
        }

        // Otherwise the main viewer scrolls, also clamped to its range.
        if (MainContentScrollViewer.ScrollableHeight > 0)
        {
            MainContentScrollViewer.ScrollToVerticalOffset(
                Math.Clamp(MainContentScrollViewer.VerticalOffset - e.Delta, 0, MainContentScrollViewer.ScrollableHeight));
            e.Handled = true;
        }
    }

    private void NestedScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A viewer with nothing to scroll leaves the event unhandled, so it can continue
        // elsewhere.
        if (sender is not ScrollViewer scrollViewer || scrollViewer.ScrollableHeight <= 0)
        {
            return;
        }

        scrollViewer.ScrollToVerticalOffset(
            Math.Clamp(scrollViewer.VerticalOffset - e.Delta, 0, scrollViewer.ScrollableHeight));
        e.Handled = true;
    }

    private void LockedContentOverlay_OnClick(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled first keeps the click from reaching the locked content
        // underneath.
        e.Handled = true;

        // A logged-in user is sent to the VIP window; anyone else gets the login flow.
        if (_userSession.IsLoggedIn)
        {
            OpenVipWindow("101");
            return;
        }

        LoginEntry_OnClick(this, new RoutedEventArgs());
    }

    private static ScrollViewer? FindParentScrollViewer(DependencyObject? element)
    {
        while (element != null)
        {
            if (element is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            // The walk ends with null at the first non-Visual element, such as a text Run inside a
            // document.
            element = element is Visual ? VisualTreeHelper.GetParent(element) : null;
        }

        return null;
    }

    private void RefreshSavedWorksOnDemand()
    {
        if (SavedWorksItemsControl == null || SavedWorksEmptyState == null)
        {
            return;
        }

        // Logged-out users see the empty state and no list.
        if (!_userSession.IsLoggedIn)
        {
            SavedWorksItemsControl.ItemsSource = null;
            SavedWorksEmptyState.Visibility = Visibility.Visible;
            return;
        }

        // Shows only the saved works that match the selected category.
        var items = _savedWorkRepository.GetAll()
            .Where(IsSavedWorkInSelectedCategory)
            .ToList();

        SavedWorksItemsControl.ItemsSource = items;
        SavedWorksEmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SavedWorksTab_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button || button.Tag is not string category)
        {
            return;
        }

        // The tab's Tag string is the category. It is stored before the styles and the list are
        // refreshed, so both use the new selection.
        _selectedSavedWorksCategory = category;
        RefreshSavedWorksTabStyles();
        RefreshSavedWorksOnDemand();
    }

    private void OpenSavedWorkCard_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Remembers the card on mouse press; the release handler decides whether to open it.
        _pendingOpenWorkItem = sender is FrameworkElement element
            ? element.DataContext as welvatia.Models.WritingWorkListItem
            : null;
    }

    private void OpenSavedWorkCard_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release inside one of the card's buttons cancels the pending open, so the button's own
        // action does not also open the card.
        if (e.OriginalSource is DependencyObject source && FindVisualParent<System.Windows.Controls.Button>(source) != null)
        {
            _pendingOpenWorkItem = null;
            return;
        }

        var item = _pendingOpenWorkItem;
        _pendingOpenWorkItem = null;
        // If no press was recorded, the card's own DataContext is used as a fallback.
        if (item == null && sender is FrameworkElement element && element.DataContext is welvatia.Models.WritingWorkListItem mappedItem)
        {
            item = mappedItem;
        }

        if (item != null)
        {
            OpenSavedWork(item);
        }
    }
}
