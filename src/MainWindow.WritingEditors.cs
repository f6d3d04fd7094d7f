/*
 * Handles the main window's writing, polishing, style-imitation and AI PPT pages: rich-text
 * toolbars, input helpers, streamed generation, and save, export and copy of results. The polish
 * and imitation runs share one pattern. Each checks login and input, cancels and replaces its own
 * cancellation token source with one that has a timeout, and feeds streamed text through a
 * StreamingTextAppender into a result editor. It then flushes, reports an empty result, and
 * restores the UI in finally. AI PPT runs in order: stream an outline, which stores an outline id
 * and chunks; send the edited outline and open the template list; pick a template; then build a
 * task URL and load it in a WebView2.
 */
using System;
using welvatia.Services;
using welvatia.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// The menu item's Tag carries the colour as a hex string, and _fontColorTargetEditor is set
    /// elsewhere; if either is missing the click does nothing.
    /// </summary>
    private void EditorFontColorMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string hex } || _fontColorTargetEditor is null)
        {
            return;
        }

        ApplyInlineForeground(_fontColorTargetEditor, hex);
    }

    private void ClearFormatting_OnClick(object sender, RoutedEventArgs e)
    {
        // This clears formatting only in the official-document result editor; the polish toolbar
        // has its own clear handler below.
        ClearRichTextBoxFormatting(WritingResultEditor);
    }

    // ── 润色RichText工具栏 ─────────────────────────────────────────────────

    private void PolishFormatBold_OnClick(object sender, RoutedEventArgs e)
    {
        // The polish toolbar uses the same shared formatting helpers as the writing editor, only
        // pointed at PolishResultEditor.
        ToggleInlineFormat(PolishResultEditor, TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);
    }

    private void PolishFormatItalic_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleInlineFormat(PolishResultEditor, TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);
    }

    private void PolishFormatUnderline_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleTextDecoration(PolishResultEditor, TextDecorationLocation.Underline);
    }

    private void PolishApplyHeading1_OnClick(object sender, RoutedEventArgs e)
    {
        // Heading 1 passes 24 and heading 2 passes 18 to the same helper, so the two differ only
        // in that value.
        ApplyHeadingFormat(PolishResultEditor, 24);
    }

    private void PolishApplyHeading2_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyHeadingFormat(PolishResultEditor, 18);
    }

    private void PolishClearFormatting_OnClick(object sender, RoutedEventArgs e)
    {
        ClearRichTextBoxFormatting(PolishResultEditor);
    }

    private void ExportWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        // Export takes both the plain text and the FlowDocument, so the exporter can use the
        // formatting as well as the text.
        ExportWritingDocument(GetEditorPlainText(), WritingResultEditor.Document, OfficialDocumentWritingCategory);
    }

    private void SaveWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Save stores the plain text together with the editor's rich-text form under the
        // official-document category.
        SaveWritingDocument(GetEditorPlainText(), OfficialDocumentWritingCategory, GetEditorRichText(WritingResultEditor));
    }

    private async void CopyWritingResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // The generation guard runs before the VIP check, so a click during generation is refused
        // without any VIP prompt.
        if (!EnsureVipForResultAction())
        {
            return;
        }

        await CopyEditorAsRichTextAsync(WritingResultEditor, "复制");
    }

    private void ToggleWindowState()
    {
        // Any state other than Maximized counts as not maximized, so a minimized window goes
        // straight to Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void PastePolishInput_OnClick(object sender, RoutedEventArgs e)
    {
        // Paste replaces the whole input instead of inserting at the caret, and a clipboard
        // without text leaves the box unchanged.
        if (Clipboard.ContainsText())
        {
            PolishInputBox.Text = Clipboard.GetText();
        }
    }

    private void ClearPolishInput_OnClick(object sender, RoutedEventArgs e)
    {
        PolishInputBox.Clear();
    }

    private void PolishInputBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePolishInputCount();
    }

    private void PolishIntensitySlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while XAML is still loading, before the text block exists, so a
        // null label is skipped.
        if (PolishIntensityTextBlock is null)
        {
            return;
        }

        // Math.Round uses banker's rounding here: 3.6 shows as 4, but 2.5 shows as 2.
        PolishIntensityTextBlock.Text = $"强度 {(int)Math.Round(e.NewValue)}";
    }

    private void ConfigurePolishTool(PolishToolMode mode)
    {
        // The mode is stored first because the title getters used below take no argument and are
        // called after it changes.
        _activePolishToolMode = mode;
        // Input and result are cleared so text from the previous mode never carries over into the
        // new one.
        PolishInputBox.Clear();
        ResetPolishResult();
        PolishPageTitleTextBlock.Text = GetPolishToolPageTitle();
        PolishInputHintTextBlock.Text = mode switch
        {
            PolishToolMode.Rewrite => "输入或粘贴需要改写的文案内容",
            PolishToolMode.Proofread => "输入或粘贴需要进行校对的文本",
            _ => "输入或粘贴需要润色的公文内容"
        };
        // Proofreading has no settings panel, which matches StreamProofreadAsync taking no
        // intensity.
        PolishSettingPanel.Visibility = mode == PolishToolMode.Proofread ? Visibility.Collapsed : Visibility.Visible;
        PolishSettingTitleTextBlock.Text = mode == PolishToolMode.Rewrite ? "改写设置" : "润色设置";
        // This label must match the one restored in StartPolish_OnClick's finally block.
        StartPolishButton.Content = mode == PolishToolMode.Proofread ? "开始校对" : "开始创作";
        PolishResultTitleTextBlock.Text = GetPolishToolResultTitle();
        PolishResultEmptyTextBlock.Text = $"{GetPolishToolResultTitle()}将在这里展示~";
        UpdatePolishInputCount();
    }

    /// <summary>
    /// Runs one streamed polish, rewrite or proofread on the trimmed input, writing chunks into
    /// PolishResultEditor as they arrive.
    /// </summary>
    private async void StartPolish_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        var inputText = PolishInputBox.Text?.Trim();
        if (!HasNonWhiteSpaceText(inputText))
        {
            MessageBox.Show(GetPolishToolEmptyInputMessage(), GetPolishToolPageTitle());
            return;
        }

        // Any earlier run is cancelled and disposed before a new source is made, so a repeat click
        // stops the old stream instead of mixing two outputs into one editor.
        CancelCancellationTokenSource(_writingCancellationTokenSource);
        _writingCancellationTokenSource?.Dispose();
        _writingCancellationTokenSource = null;
        // The leaving-page flag is reset so this run does not start with a leftover value from an
        // earlier page exit.
        _isLeavingPageCancellation = false;
        _writingCancellationTokenSource = CreateGenerationCancellationTokenSource(TextGenerationTimeout);

        // Disabling the button during the await prevents a second run from starting from this
        // button.
        StartPolishButton.IsEnabled = false;
        StartPolishButton.Content = "生成中...";
        ResetPolishResult();

        // The appender batches streamed text and writes it through the Dispatcher into the editor.
        // Because of the using declaration, it is disposed only when the whole method ends, after
        // the finally block.
        using var polishAppender = new StreamingTextAppender(
            Dispatcher,
            AppendPolishEditorText,
            100,
            ShouldDeferStreamingUiWrite);
        try
        {
            // Both the intensity and the token are read once before the await, so later slider
            // moves do not affect this run.
            var intensity = (int)Math.Round(PolishIntensitySlider.Value);
            var cancellationToken = _writingCancellationTokenSource.Token;
            Action<string> appendText = polishAppender.Append;

            // Any mode other than Rewrite and Proofread, including plain polishing, takes the
            // default StreamPolishAsync branch.
            switch (_activePolishToolMode)
            {
                case PolishToolMode.Rewrite:
                    await _gwWritingStreamService.StreamRewriteAsync(
                        inputText!,
                        intensity,
                        appendText,
                        cancellationToken);
                    break;
                case PolishToolMode.Proofread:
                    await _gwWritingStreamService.StreamProofreadAsync(
                        inputText!,
                        appendText,
                        cancellationToken);
                    break;
                default:
                    await _gwWritingStreamService.StreamPolishAsync(
                        inputText!,
                        intensity,
                        appendText,
                        cancellationToken);
                    break;
            }

            // Flush pushes out text still held in the batch; without it a short reply could still
            // be buffered and the empty check would wrongly fire.
            polishAppender.Flush();

            if (string.IsNullOrWhiteSpace(GetPolishEditorPlainText()))
            {
                UpdatePolishResultEmptyState();
                MessageBox.Show("接口已返回，但没有生成内容。", GetPolishToolPageTitle());
            }
        }
        catch (OperationCanceledException)
        {
            // User cancellation and timeout both end up here; ShouldShowTimeoutMessage decides
            // from the token source whether the timeout message is shown.
            if (ShouldShowTimeoutMessage(_writingCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", GetPolishToolPageTitle());
            }
        }
        catch (Exception ex)
        {
            // When the helper returns true it has already dealt with a VIP or package requirement,
            // so the generic error is shown only otherwise.
            if (!HandleVipOrOilPackageRequired(ex, GetPolishToolPageTitle()))
            {
                MessageBox.Show(FormatWritingErrorMessage(ex), GetPolishToolPageTitle());
            }
        }
        finally
        {
            // The finally block restores the button whether the run succeeded, failed or was
            // cancelled.
            StartPolishButton.IsEnabled = true;
            StartPolishButton.Content = _activePolishToolMode == PolishToolMode.Proofread ? "开始校对" : "开始创作";
            ScrollRichTextBoxToEnd(PolishResultEditor, true);
        }
    }

    private void ExportPolishResult_OnClick(object sender, RoutedEventArgs e)
    {
        // Polish results are exported and saved under the current tool's page title as their
        // category.
        ExportWritingDocument(GetPolishEditorPlainText(), PolishResultEditor.Document, GetPolishToolPageTitle());
    }

    private void SavePolishResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        SaveWritingDocument(GetPolishEditorPlainText(), GetPolishToolPageTitle(), GetEditorRichText(PolishResultEditor));
    }

    private async void CopyPolishResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        await CopyEditorAsRichTextAsync(PolishResultEditor, "复制");
    }

    /// <summary>
    /// Returns from the imitation page to the stored page, for example a blank key such as "  "
    /// becomes "Home". The key is then reset to "Home" so the next return defaults there.
    /// </summary>
    private void BackFromImitation_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Cancelling first stops a stream that would otherwise keep writing into the page being
        // left.
        CancelCancellationTokenSource(_imitationCancellationTokenSource);
        HideImitationLoading();
        var returnKey = string.IsNullOrWhiteSpace(_functionReturnPageKey) ? "Home" : _functionReturnPageKey;
        _functionReturnPageKey = "Home";
        SetActivePrimaryNav(returnKey, null);
    }

    private void ImitationThemeTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateImitationInputState();
    }

    private void ImitationSourceTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateImitationInputState();
    }

    private void ClearImitationSource_OnClick(object sender, RoutedEventArgs e)
    {
        ImitationSourceTextBox.Clear();
        UpdateImitationInputState();
    }

    private void UploadImitationDocument_OnClick(object sender, RoutedEventArgs e)
    {
        // Only .txt and .docx are listed by default, but "All files" lets any file through to the
        // reader, whose exceptions the catch below reports.
        var dialog = new OpenFileDialog
        {
            Title = "上传文档",
            Filter = "文档文件 (*.txt;*.docx)|*.txt;*.docx|所有文件 (*.*)|*.*"
        };

        // ShowDialog returns a nullable bool, so both Cancel and null end the handler.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var extractedText = ReadImitationDocumentText(dialog.FileName).Trim();
            if (string.IsNullOrWhiteSpace(extractedText))
            {
                MessageBox.Show("未读取到文档内容。", "上传文档");
                return;
            }

            // The length is checked after trimming, and Length counts UTF-16 code units, not
            // visible characters.
            if (extractedText.Length > InputMaxLength)
            {
                MessageBox.Show("文本超过限制了。", "上传文档");
                return;
            }

            ImitationSourceTextBox.Text = extractedText;
            // The caret moves to the end so the user continues at the end of the loaded text.
            ImitationSourceTextBox.CaretIndex = ImitationSourceTextBox.Text.Length;
            UpdateImitationInputState();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"读取文档失败：{FriendlyErrorText.From(ex)}", "上传文档");
        }
    }

    /// <summary>
    /// Streams a style imitation that needs both a theme and a source text; the theme is validated
    /// first, so an empty theme is reported even when the source is also empty.
    /// </summary>
    private async void StartImitation_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        var themeText = ImitationThemeTextBox.Text?.Trim();
        if (!HasNonWhiteSpaceText(themeText))
        {
            MessageBox.Show("请输入写作主题", "文风仿写");
            return;
        }

        var sourceText = ImitationSourceTextBox.Text?.Trim();
        if (!HasNonWhiteSpaceText(sourceText))
        {
            MessageBox.Show("请输入仿写对象文本", "文风仿写");
            return;
        }

        // Same replace-and-reset sequence as polishing, but on the imitation token source, so an
        // imitation run and a polish run do not cancel each other.
        CancelCancellationTokenSource(_imitationCancellationTokenSource);
        _imitationCancellationTokenSource?.Dispose();
        _isLeavingPageCancellation = false;
        _imitationCancellationTokenSource = CreateGenerationCancellationTokenSource(TextGenerationTimeout);
        ShowImitationLoading("仿写中...");
        ResetImitationResult();

        using var imitationAppender = new StreamingTextAppender(
            Dispatcher,
            AppendImitationEditorText,
            100,
            ShouldDeferStreamingUiWrite);
        try
        {
            await _gwWritingStreamService.StreamImitationAsync(
                themeText!,
                sourceText!,
                imitationAppender.Append,
                _imitationCancellationTokenSource.Token);

            // Flushed before the emptiness check for the same reason as in polishing.
            imitationAppender.Flush();

            if (string.IsNullOrWhiteSpace(GetImitationEditorPlainText()))
            {
                UpdateImitationResultEmptyState();
                MessageBox.Show("接口已返回，但没有生成内容。", "文风仿写");
            }
        }
        catch (OperationCanceledException)
        {
            if (ShouldShowTimeoutMessage(_imitationCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", "文风仿写");
            }
        }
        catch (Exception ex)
        {
            if (!HandleVipOrOilPackageRequired(ex, "文风仿写"))
            {
                MessageBox.Show(FormatWritingErrorMessage(ex), "文风仿写");
            }
        }
        finally
        {
            // The loading overlay is hidden on every exit path, including cancellation and errors.
            HideImitationLoading();
            ScrollRichTextBoxToEnd(ImitationResultEditor, true);
        }
    }

    private void ExportImitationResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Unlike the writing and polish exports, exporting an imitation result goes through both
        // the generation guard and the VIP check.
        if (!EnsureVipForResultAction())
        {
            return;
        }

        ExportWritingDocument(GetImitationEditorPlainText(), ImitationResultEditor.Document, "文风仿写");
    }

    private void SaveImitationResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        SaveWritingDocument(GetImitationEditorPlainText(), "文风仿写", GetEditorRichText(ImitationResultEditor));
    }

    private async void CopyImitationResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        await CopyEditorAsRichTextAsync(ImitationResultEditor, "复制");
    }

    private void PasteAipptTheme_OnClick(object sender, RoutedEventArgs e)
    {
        if (Clipboard.ContainsText())
        {
            AipptThemeInputBox.Text = Clipboard.GetText();
        }
    }

    private void ClearAipptTheme_OnClick(object sender, RoutedEventArgs e)
    {
        AipptThemeInputBox.Clear();
    }

    private void AipptThemeInputBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateAipptThemeCount();
    }

    private void AipptPrompt_OnClick(object sender, RoutedEventArgs e)
    {
        // Prompt buttons carry their text in Tag, while the radio variant below reads Content.
        // Both put the caret at the end of the theme so the user can keep typing.
        if (sender is Button { Tag: string prompt })
        {
            AipptThemeInputBox.Text = prompt;
            AipptThemeInputBox.Focus();
            AipptThemeInputBox.CaretIndex = AipptThemeInputBox.Text.Length;
        }
    }

    private void AipptPromptRadio_OnChecked(object sender, RoutedEventArgs e)
    {
        // Checked fires only when the radio becomes selected, so clicking the already selected
        // prompt again does not reset edits to the theme.
        if (sender is RadioButton { Content: string prompt })
        {
            AipptThemeInputBox.Text = prompt;
            AipptThemeInputBox.Focus();
            AipptThemeInputBox.CaretIndex = AipptThemeInputBox.Text.Length;
        }
    }

    private void OpenAipptTemplateList_OnClick(object sender, RoutedEventArgs e)
    {
        // Opening the template list from the home page hides the generate button, since no outline
        // exists on this path. It then loads the full list for the selected category; the load is
        // not awaited.
        _functionReturnPageKey = "Home";
        SetActivePrimaryNav("AipptTemplateList", _functionReturnPageKey);
        AipptTemplateGenerateButton.Visibility = Visibility.Collapsed;
        RenderAipptTemplateCategories();
        LoadAipptTemplatesAsync(forceFullList: true);
    }

    private void OpenAipptTemplateList_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse-down entry point with the same steps as the click handler above.
        _functionReturnPageKey = "Home";
        SetActivePrimaryNav("AipptTemplateList", _functionReturnPageKey);
        AipptTemplateGenerateButton.Visibility = Visibility.Collapsed;
        RenderAipptTemplateCategories();
        LoadAipptTemplatesAsync(forceFullList: true);
    }

    private void BackToAipptHome_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        SetActivePrimaryNav("Aippt", "Home");
    }

    private void BackToAipptHome_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            // Marking the event handled stops the mouse-down from going on to other handlers while
            // generation is running.
            e.Handled = true;
            return;
        }

        SetActivePrimaryNav("Aippt", "Home");
    }

    private void BackToAipptCreate_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        ShowAipptCreateView();
    }

    private void BackToAipptCreate_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            e.Handled = true;
            return;
        }

        ShowAipptCreateView();
    }

    private async void StartAipptOutline_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        // GenerateAipptOutlineAsync cancels any outline still streaming, so starting again
        // replaces the current outline.
        await GenerateAipptOutlineAsync();
    }

    private async void RegenerateAipptOutline_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        if (_isAipptGenerating)
        {
            MessageBox.Show("PPT大纲正在生成中，请稍候。", "AI PPT");
            return;
        }

        await GenerateAipptOutlineAsync();
    }

    private async void ChooseAipptTemplate_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        if (_isAipptGenerating)
        {
            MessageBox.Show("PPT大纲正在生成中，请稍候。", "AI PPT");
            return;
        }

        // An outline id and at least one chunk must both exist; GenerateAipptOutlineAsync sets
        // them when it streams the outline.
        if (string.IsNullOrWhiteSpace(_aipptOutlineId) || _aipptOutlineChunks.Count == 0)
        {
            MessageBox.Show("请先生成PPT大纲。", "AI PPT");
            return;
        }

        try
        {
            // The current chunks are rebuilt into text and sent first, so the server has the
            // outline as shown before templates are offered. CancellationToken.None means this
            // call cannot be cancelled.
            await _aipptStreamService.EditOutlineAsync(
                _aipptOutlineId,
                BuildAipptOutlineText(),
                CancellationToken.None);
            SetActivePrimaryNav("AipptTemplateList", "Home");
            // On this path the generate button is shown, unlike when the list is opened from the
            // home page.
            AipptTemplateGenerateButton.Visibility = Visibility.Visible;
            RenderAipptTemplateCategories();
            await LoadAipptTemplatesAsync(forceFullList: true);
        }
        catch (Exception ex)
        {
            if (!HandleVipOrOilPackageRequired(ex, "AI PPT"))
            {
                // Failures here are formatted by the sensitive-word message helper, not by
                // FriendlyErrorText.
                MessageBox.Show(FormatAipptSensitiveWordMessage(ex), "AI PPT");
            }
        }
    }

    private void SelectAipptTemplate_OnClick(object sender, RoutedEventArgs e)
    {
        // The clickable card carries the template in Tag and confirms with a message box; the
        // radio handler below reads DataContext and selects silently.
        if (sender is not Button { Tag: AipptTemplateItem template })
        {
            return;
        }

        _selectedAipptTemplate = template;
        MessageBox.Show($"已选择模版：{template.FileName}", "AI PPT");
    }

    private void SelectAipptTemplateRadio_OnChecked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AipptTemplateItem template })
        {
            return;
        }

        _selectedAipptTemplate = template;
    }

    /// <summary>
    /// Builds the PPT task URL from the outline id, the chosen template, the name captured when the
    /// outline was generated, the trimmed presenter and the VIP status, then loads it in the result
    /// WebView.
    /// </summary>
    private async void CreateAipptTask_OnClick(object sender, RoutedEventArgs e)
    {
        if (_selectedAipptTemplate is null)
        {
            MessageBox.Show("请选择模版。", "AI PPT");
            return;
        }

        // Without an outline the user is sent back to the create view; _selectedAipptTemplate is
        // left set, so the choice survives.
        if (string.IsNullOrWhiteSpace(_aipptOutlineId))
        {
            SetActivePrimaryNav("Aippt", "Home");
            ShowAipptCreateView();
            AipptThemeInputBox.Focus();
            MessageBox.Show("请先输入PPT主题并生成大纲，已为您保留所选模版。", "AI PPT");
            return;
        }

        try
        {
            var webUrl = _aipptStreamService.BuildPptTaskWebUrl(
                _aipptOutlineId,
                _selectedAipptTemplate.Id,
                _aipptPptName,
                AipptPresenterTextBox.Text?.Trim() ?? string.Empty,
                _userSession.VipStatus);
            LogAipptWebUrl(webUrl);

            SetActivePrimaryNav("Aippt", "Home");
            ShowAipptResultView();

            // If the WebView could not be prepared the method stops; the result view has already
            // been switched to at this point.
            var webViewReady = await EnsureAipptResultWebViewAsync();
            if (!webViewReady)
            {
                return;
            }

            // The flag is set just before Navigate so it is raised once the URL load starts.
            _isAipptWebViewGenerating = true;
            AipptResultWebView.CoreWebView2.Navigate(webUrl);
        }
        catch (Exception ex)
        {
            if (!HandleVipOrOilPackageRequired(ex, "AI PPT"))
            {
                MessageBox.Show(FriendlyErrorText.From(ex), "AI PPT");
            }
        }
    }

    private void AipptTemplateSearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var keyword = AipptTemplateSearchBox.Text?.Trim() ?? string.Empty;
        // Filtering is a case-insensitive substring match on FileName: "work" matches "Teamwork
        // plan". An empty keyword binds the full list itself instead of a filtered copy.
        AipptTemplateListItemsControl.ItemsSource = string.IsNullOrWhiteSpace(keyword)
            ? _aipptAllTemplates
            : _aipptAllTemplates
                .Where(template => template.FileName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .ToList();
        UpdateAipptTemplateListEmptyState();
    }

    private void UpdateAipptTemplateListEmptyState()
    {
        // Null checks guard against calls before the named controls exist. A null or non-template
        // ItemsSource counts as zero items, which shows the empty state.
        if (AipptTemplateListEmptyState is null)
        {
            return;
        }

        var count = AipptTemplateListItemsControl?.ItemsSource is IEnumerable<AipptTemplateItem> items
            ? items.Count()
            : 0;
        AipptTemplateListEmptyState.Visibility = count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private string BuildAipptOutlineText()
    {
        if (_aipptOutlineChunks.Count == 0)
        {
            return string.Empty;
        }

        // Each chunk becomes one line with a prefix for its level: level 2 "Goals" becomes "##
        // Goals", level 4 gets a "- " bullet, and any other level, such as 0 or 5, stays as bare
        // text.
        return string.Join(
            Environment.NewLine,
            _aipptOutlineChunks.Select(chunk => chunk.Level switch
            {
                1 => $"# {chunk.Text}",
                2 => $"## {chunk.Text}",
                3 => $"### {chunk.Text}",
                4 => $"- {chunk.Text}",
                _ => chunk.Text
            }));
    }

    /// <summary>
    /// Streams a new outline for the trimmed theme, using the language and page options from the
    /// combo box tags with fallback values. It resets all outline state first and enables template
    /// choice only when this run completes.
    /// </summary>
    private async Task GenerateAipptOutlineAsync()
    {
        var themeText = AipptThemeInputBox.Text?.Trim();
        if (!HasNonWhiteSpaceText(themeText))
        {
            MessageBox.Show("请输入PPT主题！", "AI PPT");
            return;
        }

        CancelCancellationTokenSource(_aipptCancellationTokenSource);
        _aipptCancellationTokenSource?.Dispose();
        _isLeavingPageCancellation = false;
        _aipptCancellationTokenSource = CreateGenerationCancellationTokenSource(TextGenerationTimeout);
        // A local copy of the source lets the finally block tell whether a newer generation has
        // since replaced the field.
        var outlineCancellationTokenSource = _aipptCancellationTokenSource;
        var outlineGenerationCompleted = false;

        _aipptOutlineId = string.Empty;
        // The theme is stored as the PPT name now and later used by CreateAipptTask_OnClick.
        _aipptPptName = themeText ?? string.Empty;
        _aipptOutlineChunks.Clear();
        AipptOutlineItemsControl.ItemsSource = null;
        ShowAipptOutlineView();
        StartAipptOutlineButton.IsEnabled = false;
        StartAipptOutlineButton.Content = "生成中...";
        RegenerateAipptOutlineButton.IsEnabled = false;
        // Regenerate and choose-template read this flag to refuse work while the outline is
        // streaming.
        _isAipptGenerating = true;

        try
        {
            await _aipptStreamService.StreamOutlineAsync(
                themeText!,
                GetComboBoxTag(AipptLanguageComboBox, "zh_hans"),
                GetComboBoxTag(AipptSheetComboBox, "standard"),
                chunk =>
                {
                    // Each chunk is applied synchronously on the UI thread, since the stream
                    // callback may run on another thread and the chunk list and controls are bound
                    // to the UI.
                    Dispatcher.Invoke(() =>
                    {
                        // A chunk marked as the outline id only records the id and is never added
                        // to the displayed outline.
                        if (chunk.IsOutlineId)
                        {
                            _aipptOutlineId = chunk.Text;
                            return;
                        }

                        _aipptOutlineChunks.Add(chunk);
                        // Setting ItemsSource to null before the same collection forces the
                        // control to re-read it; assigning the same instance again would not count
                        // as a change.
                        AipptOutlineItemsControl.ItemsSource = null;
                        AipptOutlineItemsControl.ItemsSource = _aipptOutlineChunks;
                        AipptOutlineScrollViewer.ScrollToEnd();
                    });
                },
                _aipptCancellationTokenSource!.Token);

            if (_aipptOutlineChunks.Count == 0)
            {
                MessageBox.Show("接口已返回，但没有生成大纲。", "AI PPT");
            }
            else
            {
                // The outline counts as complete only when at least one chunk arrived.
                outlineGenerationCompleted = true;
            }
        }
        catch (OperationCanceledException)
        {
            if (ShouldShowTimeoutMessage(_aipptCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", "AI PPT");
            }
        }
        catch (Exception ex)
        {
            if (!HandleVipOrOilPackageRequired(ex, "AI PPT"))
            {
                MessageBox.Show(FriendlyErrorText.From(ex), "AI PPT");
            }
        }
        finally
        {
            _isAipptGenerating = false;
            StartAipptOutlineButton.IsEnabled = true;
            StartAipptOutlineButton.Content = "一键创建";
            RegenerateAipptOutlineButton.IsEnabled = true;
            // Only the newest run sets the choose button: if run A was replaced by run B, A's
            // finally sees a different source and leaves the button to B.
            if (ReferenceEquals(_aipptCancellationTokenSource, outlineCancellationTokenSource))
            {
                // The choose button needs a completed run, at least one chunk and a received
                // outline id, which are the same conditions ChooseAipptTemplate_OnClick checks.
                ChooseAipptTemplateButton.IsEnabled =
                    outlineGenerationCompleted && _aipptOutlineChunks.Count > 0 && !string.IsNullOrWhiteSpace(_aipptOutlineId);
            }
        }
    }

    private async Task LoadAipptTemplatesAsync(bool forceFullList)
    {
        // The preview loads only once. A full-list request always reloads, because the category
        // may have changed.
        if (_aipptTemplatesLoaded && !forceFullList)
        {
            return;
        }

        try
        {
            // Both loads fetch page 1. The full list uses a page size of 100 and the preview uses 4.
            var size = forceFullList ? 100 : 4;
            // The preview ignores the category and passes an empty code; the full list uses the
            // selected category.
            var categoryCode = forceFullList ? _selectedAipptTemplateCategoryCode : string.Empty;
            var templates = await _aipptStreamService.GetTemplatesAsync(1, size, categoryCode);

            // A preview load fills the shared list only while it is empty, so it never overwrites
            // a full list that is already loaded.
            if (forceFullList || _aipptAllTemplates.Count == 0)
            {
                _aipptAllTemplates.Clear();
                _aipptAllTemplates.AddRange(templates);
            }

            if (!forceFullList)
            {
                AipptTemplatePreviewItemsControl.ItemsSource = templates.Take(4).ToList();
                _aipptTemplatesLoaded = true;
                return;
            }

            // Clearing the search box raises its TextChanged, which rebinds to the full list. The
            // list is still rebound explicitly through null, because the box may already be empty.
            if (!string.IsNullOrWhiteSpace(AipptTemplateSearchBox.Text))
            {
                AipptTemplateSearchBox.Text = string.Empty;
            }
            AipptTemplateListItemsControl.ItemsSource = null;
            AipptTemplateListItemsControl.ItemsSource = _aipptAllTemplates;
            UpdateAipptTemplateListEmptyState();

            // If the first load is a full list, it also seeds the preview with its first four
            // templates, so a later preview request returns early.
            if (!_aipptTemplatesLoaded)
            {
                AipptTemplatePreviewItemsControl.ItemsSource = templates.Take(4).ToList();
                _aipptTemplatesLoaded = true;
            }
        }
        catch (Exception ex)
        {
            if (!HandleVipOrOilPackageRequired(ex, "AI PPT"))
            {
                MessageBox.Show(FriendlyErrorText.From(ex), "AI PPT");
            }

            // After a failure the empty state is refreshed so the list shows its empty indicator
            // if nothing is bound.
            UpdateAipptTemplateListEmptyState();
        }
    }
}
