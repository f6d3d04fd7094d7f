/*
 * Turns the writing forms into request text, streams generated text into rich text editors, and
 * handles the editors' formatting toolbar. There are two generation flows. The general flow builds
 * one prompt from fixed boxes and writes into WritingResultEditor. The template flow builds one
 * input per template creator, stored in _independentWritingFields under the creator's Key, and
 * sends their values as a positional list or a keyed map. Both flows share
 * _writingCancellationTokenSource, so starting one cancels any run still in progress. The
 * formatting helpers act on the selection, or on the caret's paragraph when nothing is selected,
 * and ResolveFormatEditor picks the target editor from the clicked element's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using welvatia.Services;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// Builds the general-writing prompt as a header line followed by one "label：value" line per
    /// non-blank box, in fixed order.
    /// </summary>
    private void BuildGwWritingInputFromBoxes()
    {
        if (GwWritingInputBox is null)
        {
            return;
        }

        var parts = new List<string>();
        // The word-count box is left out of this check, so a word count with no other information
        // still counts as empty input and clears the prompt.
        var hasContext = HasNonWhiteSpaceText(WritingTopicBox?.Text)
            || HasNonWhiteSpaceText(WritingOccasionBox?.Text)
            || HasNonWhiteSpaceText(WritingAudienceBox?.Text)
            || HasNonWhiteSpaceText(WritingPurposeBox?.Text)
            || HasNonWhiteSpaceText(WritingKeyInfoBox?.Text);

        if (!hasContext)
        {
            GwWritingInputBox.Text = string.Empty;
            return;
        }

        AddWritingPart(parts, "讲话主题", WritingTopicBox?.Text);
        AddWritingPart(parts, "讲话场合", WritingOccasionBox?.Text);
        AddWritingPart(parts, "目标听众", WritingAudienceBox?.Text);
        AddWritingPart(parts, "字数要求", WritingWordCountBox?.Text);
        AddWritingPart(parts, "发文目的", WritingPurposeBox?.Text);
        AddWritingPart(parts, "关键信息", WritingKeyInfoBox?.Text);
        GwWritingInputBox.Text = parts.Count == 0
            ? string.Empty
            : "请根据以下信息完成「AI公文写作」：\n" + string.Join("\n", parts);
    }

    /// <summary>
    /// Rebuilds the form-writing preview: the title first, then the selected keywords, then every
    /// field with text, in the dictionary's enumeration order.
    /// </summary>
    private void BuildFormWritingInputFromFields()
    {
        if (FormWritingTitleInputBox is null)
        {
            return;
        }

        var parts = new List<string>();
        var titleValue = FormWritingTitleInputBox.Text?.Trim();

        // A blank title clears the preview and skips keywords and fields, so nothing is shown
        // until a title exists.
        if (!HasNonWhiteSpaceText(titleValue))
        {
            FormWritingInputBox.Text = string.Empty;
            return;
        }

        AddWritingPart(parts, "标题", titleValue);

        // Keywords are joined with "、", so an empty keyword list gives an empty string, which
        // AddWritingPart then drops.
        var keywordsValue = string.Join("、", _independentSelectedKeywords);
        AddWritingPart(parts, "关键词", keywordsValue);

        foreach (var input in _independentWritingFields.Values)
        {
            // The field's label comes from the input's Tag, so inputs without an
            // IndependentWritingField tag, or with blank text, add no line.
            if (input.Tag is not IndependentWritingField field || !HasNonWhiteSpaceText(input.Text))
            {
                continue;
            }

            AddWritingPart(parts, field.Title, input.Text);
        }

        FormWritingInputBox.Text = parts.Count == 0
            ? string.Empty
            : string.Join("\n", parts);
    }

    /// <summary>
    /// Adds "label：trimmed value" only for non-blank values, so null or whitespace input adds
    /// nothing; e.g. label "标题" and value "  A  " gives "标题：A", joined with a full-width colon.
    /// </summary>
    private static void AddWritingPart(ICollection<string> parts, string label, string? value)
    {
        if (HasNonWhiteSpaceText(value))
        {
            parts.Add(label + "：" + value!.Trim());
        }
    }

    /// <summary>
    /// Adds a keyword after trimming and refreshes the preview. A blank keyword is ignored, and so
    /// is one already selected under a case-insensitive ordinal match, e.g. "ai" when "AI" is
    /// present.
    /// </summary>
    private void AddFormWritingKeyword(string? keyword)
    {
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
        BuildFormWritingInputFromFields();
    }

    /// <summary>
    /// Recreates the creator form from a template. Each creator gets an input stored under its Key
    /// and a view in the panel, and the preview is rebuilt once all inputs exist.
    /// </summary>
    private void BuildFormWritingWorkspace(WritingTemplateItem template)
    {
        FormWritingCreatorFormPanel.Children.Clear();

        foreach (var creator in template.Creators)
        {
            var field = new IndependentWritingField(
                creator.Title,
                creator.IsRequired,
                creator.Hint,
                creator.IsNumber,
                creator.Limit,
                creator.InputHeight,
                creator.Options,
                creator.IsFirst);
            var input = CreateIndependentWritingInput(field);
            // Keys are written by assignment, so a later creator with the same Key replaces the
            // earlier input in the dictionary while both views stay in the panel.
            _independentWritingFields[creator.Key] = input;
            FormWritingCreatorFormPanel.Children.Add(CreateIndependentWritingFieldView(field, input));
        }

        BuildFormWritingInputFromFields();
    }

    private void FocusFormWritingFirstField()
    {
        // Prefers the input whose tagged field is marked IsFirst and otherwise takes the first
        // input in the dictionary; with no inputs it does nothing.
        var firstInput = _independentWritingFields.Values.FirstOrDefault(item => item.Tag is IndependentWritingField field && field.IsFirst)
            ?? _independentWritingFields.Values.FirstOrDefault();
        if (firstInput is null)
        {
            return;
        }

        firstInput.Focus();
        // Puts the caret after any existing text instead of at the start.
        firstInput.CaretIndex = firstInput.Text.Length;
    }

    /// <summary>
    /// Returns one trimmed value per template creator, in template order. A creator without an
    /// input still adds an empty string, so list positions stay aligned with the template. With no
    /// template the list is empty.
    /// </summary>
    private IReadOnlyList<string> BuildFormWritingConditions()
    {
        var conditions = new List<string>();

        foreach (var creator in _independentWritingTemplate?.Creators ?? Array.Empty<WritingCreatorItem>())
        {
            if (!_independentWritingFields.TryGetValue(creator.Key, out var input))
            {
                conditions.Add(string.Empty);
                continue;
            }

            conditions.Add(input.Text?.Trim() ?? string.Empty);
        }

        return conditions;
    }

    /// <summary>
    /// Returns the same values keyed by creator Key, with an empty string for creators that have no
    /// input.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildFormWritingConditionsMap()
    {
        var conditions = new Dictionary<string, string>();

        foreach (var creator in _independentWritingTemplate?.Creators ?? Array.Empty<WritingCreatorItem>())
        {
            var key = creator.Key;
            if (!_independentWritingFields.TryGetValue(key, out var input))
            {
                conditions[key] = string.Empty;
                continue;
            }

            conditions[key] = input.Text?.Trim() ?? string.Empty;
        }

        // For the template titled "领导讲话" (case-insensitive), the map is rebuilt to hold exactly
        // parameter1 through parameter6. Missing ones become empty, and every other key is
        // dropped.
        if (string.Equals(_independentWritingTemplateTitle, "领导讲话", StringComparison.OrdinalIgnoreCase))
        {
            var normalized = new Dictionary<string, string>();
            foreach (var serviceKey in new[] { "parameter1", "parameter2", "parameter3", "parameter4", "parameter5", "parameter6" })
            {
                normalized[serviceKey] = conditions.TryGetValue(serviceKey, out var value) ? value : string.Empty;
            }

            return normalized;
        }

        return conditions;
    }

    /// <summary>
    /// Checks required fields in dictionary order and stops at the first blank one. It shows a
    /// message titled with the template title, focuses that input and returns false.
    /// </summary>
    private bool ValidateFormWritingFields()
    {
        foreach (var input in _independentWritingFields.Values)
        {
            if (input.Tag is not IndependentWritingField field)
            {
                continue;
            }

            if (!field.IsRequired || HasNonWhiteSpaceText(input.Text))
            {
                continue;
            }

            MessageBox.Show("请输入" + field.Title + "。", _independentWritingTemplateTitle);
            input.Focus();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears the result editor but leaves one empty paragraph with the caret at its end, so
    /// streamed text has a paragraph to land in. It then refreshes the empty-state overlay and the
    /// count.
    /// </summary>
    private void ResetFormWritingResult()
    {
        if (FormWritingResultEditor is null)
        {
            return;
        }

        FormWritingResultEditor.Document.Blocks.Clear();
        var paragraph = CreateEditorParagraph();
        FormWritingResultEditor.Document.Blocks.Add(paragraph);
        FormWritingResultEditor.CaretPosition = paragraph.ContentEnd;
        UpdateFormWritingResultEmptyState();
        UpdateFormWritingResultCount();
    }

    /// <summary>
    /// Receives text chunks through StreamingTextAppender. It appends each chunk to the editor's
    /// trailing run and scrolls to the end. The empty-state and count refresh is throttled under
    /// the key "formWriting" with 250 as the interval, so a chunk does not force a full-document
    /// recount every time.
    /// </summary>
    private void AppendFormWritingText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        AppendToEditorTrailingRun(FormWritingResultEditor, text);
        ScrollRichTextBoxToEnd(FormWritingResultEditor, false);
        ThrottledRefreshResultMeta("formWriting", () =>
        {
            UpdateFormWritingResultEmptyState();
            UpdateFormWritingResultCount();
        }, 250);
    }

    /// <summary>
    /// Reads the whole document through a TextRange and trims it. The result feeds the empty check,
    /// the character count, export and save.
    /// </summary>
    private string GetFormWritingPlainText()
    {
        var range = new TextRange(
            FormWritingResultEditor.Document.ContentStart,
            FormWritingResultEditor.Document.ContentEnd);
        return range.Text.Trim();
    }

    private void UpdateFormWritingResultEmptyState()
    {
        var hasContent = !string.IsNullOrWhiteSpace(GetFormWritingPlainText());
        FormWritingResultEmptyState.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateFormWritingResultCount()
    {
        if (FormWritingResultCountTextBlock is null)
        {
            return;
        }

        // The count is the string Length of the trimmed text, so it includes inner line breaks but
        // not leading or trailing whitespace.
        FormWritingResultCountTextBlock.Text = $"共{GetFormWritingPlainText().Length}字";
    }

    /// <summary>
    /// Only enforces the length limit: text longer than InputMaxLength is cut to that length. E.g.
    /// with a limit of 2000, text of 2005 and the caret at 2003, the text becomes 2000 long and the
    /// caret goes to 2000.
    /// </summary>
    private void UpdateFormWritingInputCount()
    {
        if (FormWritingInputBox is null || FormWritingInputBox.Text.Length <= InputMaxLength)
        {
            return;
        }

        var caretIndex = Math.Min(FormWritingInputBox.CaretIndex, InputMaxLength);
        FormWritingInputBox.Text = FormWritingInputBox.Text[..InputMaxLength];
        // Setting Text moves the caret, so the clamped position is restored afterwards.
        FormWritingInputBox.CaretIndex = caretIndex;
    }

    private void FormWritingFormatBold_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(FormWritingResultEditor, TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);
    }

    private void FormWritingFormatItalic_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(FormWritingResultEditor, TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);
    }

    private void FormWritingFormatUnderline_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleTextDecoration(FormWritingResultEditor, TextDecorationLocation.Underline);
    }

    private void FormWritingApplyHeading1_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(FormWritingResultEditor, 24);
        UpdateFormWritingResultCount();
    }

    private void FormWritingApplyHeading2_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(FormWritingResultEditor, 18);
        UpdateFormWritingResultCount();
    }

    private void FormWritingClearFormatting_OnClick(object sender, RoutedEventArgs e)
    {
        ClearRichTextBoxFormatting(FormWritingResultEditor);
        UpdateFormWritingResultCount();
    }

    /// <summary>
    /// Starts a template generation. It returns early while a run is active, when the login check
    /// fails, or when required fields are blank, and then builds the conditions before any UI state
    /// changes.
    /// </summary>
    private async void StartFormWriting_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isFormWritingGenerating)
        {
            return;
        }

        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        if (!ValidateFormWritingFields())
        {
            return;
        }

        var conditions = BuildFormWritingConditions();
        var promptId = _independentWritingTemplate?.PromptId ?? string.Empty;
        // The list is empty only when there is no template or the template has no creators,
        // because every creator adds an entry.
        if (conditions.Count == 0)
        {
            MessageBox.Show("请先填写写作信息。", _independentWritingTemplateTitle);
            return;
        }

        // Cancels and disposes the shared token source before creating a new one with the text
        // timeout. This stops a run from either flow, and the new run never reuses a cancelled
        // token.
        CancelCancellationTokenSource(_writingCancellationTokenSource);
        _writingCancellationTokenSource?.Dispose();
        _writingCancellationTokenSource = null;
        // The leaving-page flag is cleared so it does not carry over from an earlier cancellation
        // into this run.
        _isLeavingPageCancellation = false;
        _writingCancellationTokenSource = CreateGenerationCancellationTokenSource(TextGenerationTimeout);

        // The flag and the disabled button block a second start until the finally block runs.
        _isFormWritingGenerating = true;
        StartFormWritingButton.IsEnabled = false;
        StartFormWritingButton.Content = "生成中...";
        ResetFormWritingResult();

        // The appender batches chunks onto the Dispatcher with 100 as its interval and is disposed
        // when the method exits, after the finally block.
        using var formWritingAppender = new welvatia.Utils.StreamingTextAppender(
            Dispatcher, AppendFormWritingText, 100,
            ShouldDeferStreamingUiWrite);
        try
        {
            // NewParam chooses the request shape: a map keyed by creator Key with no content
            // field, or the positional list with an empty content field.
            if (_independentWritingTemplate?.NewParam ?? false)
            {
                await _gwWritingStreamService.StreamGenerateAsync(
                    new { conditions = BuildFormWritingConditionsMap(), promptId },
                    null,
                    formWritingAppender.Append,
                    _writingCancellationTokenSource.Token);
            }
            else
            {
                await _gwWritingStreamService.StreamGenerateAsync(
                    new { conditions, content = string.Empty, promptId },
                    null,
                    formWritingAppender.Append,
                    _writingCancellationTokenSource.Token);
            }

            // Pushes any buffered text into the editor before the emptiness check, so text still
            // held by the appender is counted.
            formWritingAppender.Flush();

            if (string.IsNullOrWhiteSpace(GetFormWritingPlainText()))
            {
                UpdateFormWritingResultEmptyState();
                MessageBox.Show("接口已返回，但没有生成内容。", _independentWritingTemplateTitle);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation shows the timeout message only when ShouldShowTimeoutMessage returns
            // true for this token source; otherwise it is silent.
            if (ShouldShowTimeoutMessage(_writingCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", _independentWritingTemplateTitle);
            }
        }
        catch (Exception ex)
        {
            // HandleVipOrOilPackageRequired gets the exception first, and the general formatted
            // error appears only if it returns false.
            if (!HandleVipOrOilPackageRequired(ex, _independentWritingTemplateTitle))
            {
                MessageBox.Show(FormatWritingErrorMessage(ex), _independentWritingTemplateTitle);
            }
        }
        finally
        {
            // Runs after success, cancellation or error alike, re-enabling the button and
            // scrolling the result to its end.
            _isFormWritingGenerating = false;
            StartFormWritingButton.IsEnabled = true;
            ScrollRichTextBoxToEnd(FormWritingResultEditor, true);
            StartFormWritingButton.Content = "开始创作";
        }
    }

    /// <summary>
    /// Splits promptId on commas, trims the parts and drops empty ones. It returns true when there
    /// are at least three ids and their comma-joined form differs, ignoring case, from
    /// DefaultWritingTemplatePromptIds; e.g. " a, b ,c" becomes "a,b,c" with three ids.
    /// </summary>
    private static bool IsSpecificStepPromptTemplate(string promptId)
    {
        var ids = (promptId ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(HasNonWhiteSpaceText)
            .ToList();
        return ids.Count >= 3 && !string.Equals(string.Join(",", ids), DefaultWritingTemplatePromptIds, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Export runs without the while-generating check that save and copy apply.
    /// </summary>
    private void ExportFormWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        ExportWritingDocument(
            GetFormWritingPlainText(),
            FormWritingResultEditor.Document,
            _independentWritingTemplateTitle);
    }

    private void SaveFormWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Saves the plain text and the editor's rich text under the template title.
        SaveWritingDocument(
            GetFormWritingPlainText(),
            _independentWritingTemplateTitle,
            GetEditorRichText(FormWritingResultEditor),
            null);
    }

    private async void CopyFormWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Copying also requires the VIP check to pass.
        if (!EnsureVipForResultAction())
        {
            return;
        }

        await CopyEditorAsRichTextAsync(FormWritingResultEditor, "复制");
    }

    /// <summary>
    /// Starts a general writing run. This flow keeps no generating flag; only the disabled button
    /// prevents a second start.
    /// </summary>
    private async void StartWriting_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        // Rebuilds the prompt from the boxes first, so the latest edits are sent and an all-blank
        // form is caught by the check below.
        BuildGwWritingInputFromBoxes();
        var inputContent = GwWritingInputBox.Text?.Trim();
        if (!HasNonWhiteSpaceText(inputContent))
        {
            MessageBox.Show("请先填写写作信息。", "公文写作");
            return;
        }

        CancelCancellationTokenSource(_writingCancellationTokenSource);
        _writingCancellationTokenSource?.Dispose();
        _writingCancellationTokenSource = null;
        _isLeavingPageCancellation = false;
        _writingCancellationTokenSource = CreateGenerationCancellationTokenSource(TextGenerationTimeout);

        StartWritingButton.IsEnabled = false;
        StartWritingButton.Content = "生成中...";
        ResetWritingResult();

        using var writingAppender = new welvatia.Utils.StreamingTextAppender(
            Dispatcher, AppendEditorText, 100,
            ShouldDeferStreamingUiWrite);
        try
        {
            // Sends the prompt text and the current template's PromptId, which may be null when no
            // template is loaded.
            await _gwWritingStreamService.StreamGenerateAsync(
                inputContent,
                _independentWritingTemplate?.PromptId,
                null,
                writingAppender.Append,
                _writingCancellationTokenSource.Token);

            // Flushed before the empty check, for the same reason as in the template flow.
            writingAppender.Flush();

            if (string.IsNullOrWhiteSpace(GetEditorPlainText()))
            {
                UpdateWritingResultEmptyState();
                MessageBox.Show("接口已返回，但没有生成内容。", "公文写作");
            }
        }
        catch (OperationCanceledException)
        {
            if (ShouldShowTimeoutMessage(_writingCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", "公文写作");
            }
        }
        catch (Exception ex)
        {
            if (!HandleVipOrOilPackageRequired(ex, "公文写作"))
            {
                MessageBox.Show(FormatWritingErrorMessage(ex), "公文写作");
            }
        }
        finally
        {
            StartWritingButton.IsEnabled = true;
            StartWritingButton.Content = "开始创作";
            ScrollRichTextBoxToEnd(WritingResultEditor, true);
        }
    }

    private void FormatBold_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(WritingResultEditor, TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);
    }

    private void FormatItalic_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(WritingResultEditor, TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);
    }

    private void FormatUnderline_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleTextDecoration(WritingResultEditor, TextDecorationLocation.Underline);
    }

    private void ApplyHeading1_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(WritingResultEditor, 24);
    }

    private void ApplyHeading2_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(WritingResultEditor, 18);
    }

    /// <summary>
    /// Clears formatting in the selection, or in the whole document when nothing is selected. It
    /// then resets paragraph-level values on the affected paragraphs to the base size, base line
    /// height, left alignment, zero margin and the fixed text colour.
    /// </summary>
    private static void ClearRichTextBoxFormatting(RichTextBox? editor)
    {
        if (editor is null)
            return;

        var selection = editor.Selection;
        var hasSelection = !selection.IsEmpty;

        if (hasSelection)
            selection.ClearAllProperties();
        else
            new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).ClearAllProperties();

        var selectionStart = hasSelection ? selection.Start : null;
        var selectionEnd = hasSelection ? selection.End : null;
        // The start and end are put in document order so the overlap test below compares the right
        // ends.
        if (selectionStart is not null && selectionEnd is not null && selectionStart.CompareTo(selectionEnd) > 0)
        {
            var temp = selectionEnd;
            selectionEnd = selectionStart;
            selectionStart = temp;
        }

        foreach (var block in editor.Document.Blocks)
        {
            if (block is not Paragraph paragraph)
                continue;
            // Skips a paragraph that ends at or before the selection start or begins at or after
            // its end. Merely touching the selection does not count as overlap.
            if (selectionStart is not null && selectionEnd is not null &&
                (paragraph.ContentEnd.CompareTo(selectionStart) <= 0 ||
                 paragraph.ContentStart.CompareTo(selectionEnd) >= 0))
                continue;

            paragraph.FontSize = FormatBaseFontSize;
            paragraph.FontWeight = FontWeights.Normal;
            paragraph.FontStyle = FontStyles.Normal;
            paragraph.TextDecorations = null;
            paragraph.TextAlignment = TextAlignment.Left;
            paragraph.LineHeight = FormatBaseLineHeight;
            paragraph.Margin = new Thickness(0);
            paragraph.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#31445F"));
        }
    }

    /// <summary>
    /// Returns the selection if it is non-empty, otherwise the caret's whole paragraph. It returns
    /// null when there is no editor or no paragraph.
    /// </summary>
    private static TextRange? GetFormatRange(RichTextBox? editor)
    {
        if (editor is null)
        {
            return null;
        }

        var selection = editor.Selection;
        if (!selection.IsEmpty)
        {
            return selection;
        }

        var paragraph = GetCaretParagraph(editor);
        return paragraph is null
            ? null
            : new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
    }

    /// <summary>
    /// Falls back to the first top-level Paragraph block when the caret has no paragraph, and
    /// returns null if the document has none.
    /// </summary>
    private static Paragraph? GetCaretParagraph(RichTextBox editor)
    {
        var caretParagraph = editor.CaretPosition?.Paragraph;
        if (caretParagraph is not null)
        {
            return caretParagraph;
        }

        foreach (var block in editor.Document.Blocks)
        {
            if (block is Paragraph paragraph)
            {
                return paragraph;
            }
        }

        return null;
    }

    /// <summary>
    /// An empty selection yields just the caret paragraph. Otherwise every top-level Paragraph
    /// block overlapping the selection is returned; paragraphs nested inside other blocks are not
    /// visited.
    /// </summary>
    private static List<Paragraph> GetFormatParagraphs(RichTextBox? editor)
    {
        var paragraphs = new List<Paragraph>();
        if (editor is null)
        {
            return paragraphs;
        }

        var selection = editor.Selection;
        if (selection.IsEmpty)
        {
            var caretParagraph = GetCaretParagraph(editor);
            if (caretParagraph is not null)
            {
                paragraphs.Add(caretParagraph);
            }

            return paragraphs;
        }

        var selectionStart = selection.Start;
        var selectionEnd = selection.End;
        if (selectionStart.CompareTo(selectionEnd) > 0)
        {
            var temp = selectionEnd;
            selectionEnd = selectionStart;
            selectionStart = temp;
        }

        foreach (var block in editor.Document.Blocks)
        {
            if (block is Paragraph paragraph &&
                paragraph.ContentEnd.CompareTo(selectionStart) > 0 &&
                paragraph.ContentStart.CompareTo(selectionEnd) < 0)
            {
                paragraphs.Add(paragraph);
            }
        }

        return paragraphs;
    }

    /// <summary>
    /// TextRange.GetPropertyValue returns DependencyProperty.UnsetValue for a mixed range, which
    /// never equals onValue. So a half-bold selection becomes fully bold, and only a uniformly "on"
    /// range is switched off.
    /// </summary>
    private static void ToggleInlineFormat(RichTextBox? editor, DependencyProperty property, object onValue, object offValue)
    {
        var range = GetFormatRange(editor);
        if (range is null)
        {
            return;
        }

        var currentValue = range.GetPropertyValue(property);
        range.ApplyPropertyValue(property, Equals(currentValue, onValue) ? offValue : onValue);
    }

    /// <summary>
    /// A mixed or undecorated range has no matching decoration, so the requested one is applied.
    /// </summary>
    private static void ToggleTextDecoration(RichTextBox? editor, TextDecorationLocation location)
    {
        var range = GetFormatRange(editor);
        if (range is null)
        {
            return;
        }

        var hasDecoration = false;
        if (range.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection currentDecorations)
        {
            foreach (var decoration in currentDecorations)
            {
                if (decoration.Location == location)
                {
                    hasDecoration = true;
                    break;
                }
            }
        }

        // Removing sets an empty collection, which strips every decoration, not just the requested
        // one. Adding replaces the collection with only the requested one, so toggling
        // strikethrough on underlined text drops the underline.
        var nextDecorations = hasDecoration
            ? new TextDecorationCollection()
            : location == TextDecorationLocation.Strikethrough
                ? TextDecorations.Strikethrough
                : TextDecorations.Underline;

        range.ApplyPropertyValue(Inline.TextDecorationsProperty, nextDecorations);
    }

    private static void ApplyParagraphAlignment(RichTextBox? editor, TextAlignment alignment)
    {
        foreach (var paragraph in GetFormatParagraphs(editor))
        {
            paragraph.TextAlignment = alignment;
        }
    }

    /// <summary>
    /// Applies bold and a heading size. Line height scales from the base as base line height ×
    /// fontSize / base font size and never drops below the base; e.g. a size twice the base gives
    /// twice the base line height.
    /// </summary>
    private static void ApplyHeadingFormat(RichTextBox? editor, double fontSize)
    {
        var selection = editor?.Selection;
        var headingLineHeight = Math.Max(FormatBaseLineHeight, fontSize * FormatBaseLineHeight / FormatBaseFontSize);
        // With a selection only run-level size and weight change and the paragraph's line height
        // is left as is.
        if (selection is not null && !selection.IsEmpty)
        {
            selection.ApplyPropertyValue(TextElement.FontSizeProperty, fontSize);
            selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
            return;
        }

        // Without a selection the caret paragraph's text gets the run values, and the same
        // paragraph also gets size, weight and scaled line height. With a null editor every step
        // here does nothing.
        var range = GetFormatRange(editor);
        range?.ApplyPropertyValue(TextElement.FontSizeProperty, fontSize);
        range?.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);

        foreach (var paragraph in GetFormatParagraphs(editor))
        {
            paragraph.FontSize = fontSize;
            paragraph.FontWeight = FontWeights.Bold;
            paragraph.LineHeight = headingLineHeight;
        }
    }

    private static void ApplyInlineForeground(RichTextBox? editor, string colorHex)
    {
        var range = GetFormatRange(editor);
        if (range is null)
        {
            return;
        }

        // Freezing makes the brush immutable, so the one instance can back every run in the range.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        brush.Freeze();
        range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
    }

    /// <summary>
    /// Maps the sender's Tag string to an editor. A missing or unknown Tag gives null, which the
    /// formatting helpers treat as a no-op.
    /// </summary>
    private RichTextBox? ResolveFormatEditor(object sender)
    {
        return (sender as FrameworkElement)?.Tag as string switch
        {
            "independent" => IndependentWritingResultEditor,
            "form" => FormWritingResultEditor,
            "writing" => WritingResultEditor,
            "polish" => PolishResultEditor,
            "saved" => SavedWorkResultEditor,
            _ => null
        };
    }

    private void FormatAlignLeft_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyParagraphAlignment(ResolveFormatEditor(sender), TextAlignment.Left);
    }

    private void FormatAlignCenter_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyParagraphAlignment(ResolveFormatEditor(sender), TextAlignment.Center);
    }

    private void FormatAlignRight_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyParagraphAlignment(ResolveFormatEditor(sender), TextAlignment.Right);
    }

    private void FormatStrikethrough_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleTextDecoration(ResolveFormatEditor(sender), TextDecorationLocation.Strikethrough);
    }

    private void FormatHeading3_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(ResolveFormatEditor(sender), 16);
    }

    /// <summary>
    /// Records the target editor before opening the menu from the EditorFontColorMenu resource
    /// below the clicked element. If that resource is missing, the target stays recorded but no
    /// menu opens.
    /// </summary>
    private void FormatFontColor_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement senderElement)
        {
            return;
        }

        var editor = ResolveFormatEditor(sender);
        if (editor is null)
        {
            return;
        }

        _fontColorTargetEditor = editor;
        if (TryFindResource("EditorFontColorMenu") is not ContextMenu contextMenu)
        {
            return;
        }

        contextMenu.PlacementTarget = senderElement;
        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        contextMenu.IsOpen = true;
    }

}
