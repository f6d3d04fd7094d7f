/*
 * Runs a one-time app update check when the window first renders, and drives the independent
 * writing workspace. That workspace is a four-step flow: inputs, then summary, then outline, then
 * streamed article content. IndependentNextStep_OnClick dispatches on _independentWritingStep to
 * one Generate method. Each Generate method validates its inputs, reuses existing output unless
 * forced, discards downstream output, and calls the writing service through
 * RunIndependentGenerationAsync. That helper owns the shared _writingCancellationTokenSource.
 * Editing an earlier step's input while a later step is active discards later results, and step
 * one shows either a classic title/keyword form or a form built from the template's Creators.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using welvatia.Models;
using welvatia.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPixelFormat = System.Windows.Media.PixelFormat;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// The _hasCheckedForAppUpdate flag is set before the await, so a later render event cannot
    /// start a second automatic check. Because this is an async void override, exceptions must not
    /// escape CheckForAppUpdateAsync, which catches them itself.
    /// </summary>
    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        if (_hasCheckedForAppUpdate)
        {
            return;
        }

        _hasCheckedForAppUpdate = true;
        await CheckForAppUpdateAsync(false);
    }

    /// <summary>
    /// Shared by the silent startup check (false) and the manual button (true). The
    /// _isCheckingForAppUpdate flag makes an overlapping call return immediately instead of opening
    /// two update dialogs.
    /// </summary>
    private async Task CheckForAppUpdateAsync(bool showLatestMessage)
    {
        if (_isCheckingForAppUpdate)
        {
            return;
        }

        _isCheckingForAppUpdate = true;
        try
        {
            // A null result means no update is available; only a manual check tells the user so.
            AppUpdateInfo? update = await AppUpdateService.CheckForUpdateAsync();
            if (update == null)
            {
                if (showLatestMessage)
                {
                    MessageBox.Show(this, "当前已是最新版本。", ApiContext.AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return;
            }

            // The dialog is owned by this window and shown modally, so the flow below waits until
            // the user closes it.
            AppUpdateWindow window = new(update)
            {
                Owner = this
            };

            window.ShowDialog();

            // DialogResult is bool?, so "!= true" treats both an explicit refusal and simply
            // closing the dialog (null) as declining. For a forced update, either one ends the
            // application.
            if (update.IsForced && window.DialogResult != true)
            {
                Application.Current.Shutdown();
            }

        }
        catch (Exception ex)
        {
            // Failures are traced in every case, but the user sees a warning only for a manual
            // check, so a startup failure stays silent.
            Trace.WriteLine($"MainWindow check app update failed. {ex}");
            if (showLatestMessage)
            {
                MessageBox.Show(this, "检查更新失败，请稍后重试。", ApiContext.AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Reset in finally so a failed check does not leave the guard set and block later
            // manual checks.
            _isCheckingForAppUpdate = false;
        }
    }

    private async void CheckAppUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        await CheckForAppUpdateAsync(true);
    }

    /// <summary>
    /// Each generation step reads its prompt id from the template's PromptId through
    /// GetPromptIdPart. The three steps pass indexes 0, 1 and 2, each with its own literal as the
    /// third argument.
    /// </summary>
    private string SummaryPromptId => GetPromptIdPart(_independentWritingTemplate?.PromptId, 0, "223");
    private string OutlinePromptId => GetPromptIdPart(_independentWritingTemplate?.PromptId, 1, "222");
    private string ContentPromptId => GetPromptIdPart(_independentWritingTemplate?.PromptId, 2, "224");

    /// <summary>
    /// The template is stored before anything else because UsesIndependentCreatorForm, the
    /// prompt-id properties and the condition builders all read _independentWritingTemplate. A
    /// blank or missing template title falls back to the literal shown.
    /// </summary>
    private void OpenIndependentWritingWorkspace(WritingTemplateItem? template = null)
    {
        _independentWritingTemplate = template;
        _independentWritingTemplateTitle = string.IsNullOrWhiteSpace(template?.Title) ? "写作" : template.Title;
        bool usesCreatorForm = UsesIndependentCreatorForm();

        WritingCatalogPanel.Visibility = Visibility.Collapsed;
        WritingWorkspacePanel.Visibility = Visibility.Visible;
        WritingWorkspaceTitleTextBlock.Text = _independentWritingTemplateTitle;
        SetIndependentSavedResultMode(false);
        UpdateMainContentScrollingMode();

        // The step-one form is rebuilt before the keyword, outline and summary state is cleared.
        // Reopening a template therefore starts from empty results.
        BuildIndependentStepOneUI(template);
        _independentSelectedKeywords.Clear();
        _independentOutlineItems.Clear();
        IndependentSummaryTextBox.Clear();
        UpdateIndependentSummaryCount();
        ResetIndependentWritingResult();
        IndependentSelectedKeywordsItemsControl.ItemsSource = _independentSelectedKeywords;
        IndependentOutlineItemsControl.ItemsSource = _independentOutlineItems;
        // The outline collection instance lives as long as the window. Subscribing on every open
        // would stack duplicate handlers, so the flag limits it to one subscription.
        if (!_independentOutlineTitleHooked)
        {
            _independentOutlineTitleHooked = true;
            _independentOutlineItems.CollectionChanged += (_, _) => UpdateIndependentOutlineTitle();
        }

        UpdateIndependentOutlineTitle();
        SetIndependentWritingStep(1);

        // Creator-form templates focus their first generated field. The classic form puts the
        // caret at the end of the prefilled title.
        if (usesCreatorForm)
        {
            FocusIndependentFirstField();
        }
        else
        {
            IndependentTitleInputBox.Focus();
            IndependentTitleInputBox.CaretIndex = IndependentTitleInputBox.Text.Length;
        }
    }

    /// <summary>
    /// Each named control is null-checked before use, so the reset can run even when those controls
    /// are not set. The keyword and outline ItemsControls are re-pointed at the cleared
    /// collections. The step is reset only when the step panel exists.
    /// </summary>
    private void ClearIndependentWritingState()
    {
        _independentWritingTemplate = null;
        _independentWritingTemplateTitle = string.Empty;
        _independentSelectedKeywords.Clear();
        _independentOutlineItems.Clear();
        _independentWritingFields.Clear();
        if (IndependentTitleInputBox != null)
        {
            IndependentTitleInputBox.Clear();
        }
        if (IndependentKeywordInputBox != null)
        {
            IndependentKeywordInputBox.Clear();
        }
        if (IndependentSummaryTextBox != null)
        {
            IndependentSummaryTextBox.Clear();
            UpdateIndependentSummaryCount();
        }
        if (IndependentCreatorFormPanel != null)
        {
            IndependentCreatorFormPanel.Children.Clear();
        }
        if (IndependentSelectedKeywordsItemsControl != null)
        {
            IndependentSelectedKeywordsItemsControl.ItemsSource = _independentSelectedKeywords;
        }
        if (IndependentOutlineItemsControl != null)
        {
            IndependentOutlineItemsControl.ItemsSource = _independentOutlineItems;
        }
        ResetIndependentWritingResult();
        if (IndependentStepTypePanel != null)
        {
            SetIndependentWritingStep(1);
        }
    }

    /// <summary>
    /// Leaving the workspace first filters out stale clicks. A true result from
    /// ConfirmLeaveWhileGenerating keeps the user on the page. Otherwise any running generation is
    /// cancelled before navigating.
    /// </summary>
    private void BackToWritingCatalog_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsStaleNavigationClick())
        {
            return;
        }

        if (ConfirmLeaveWhileGenerating("正在生成中，返回将中断当前生成。确定要返回吗？"))
        {
            return;
        }

        CancelCancellationTokenSource(_writingCancellationTokenSource);

        // When the workspace was opened from the tools page, it goes back there. The return key is
        // reset to "Home" so a later entry does not reuse it.
        if (_returnWritingToolToTools)
        {
            _returnWritingToolToTools = false;
            _functionReturnPageKey = "Home";
            SetActivePrimaryNav("Tools", null);
            return;
        }

        // An empty return key means the writing catalog. Any other key is consumed and reset to
        // "Home" before navigating, so it applies to one return only.
        string returnPageKey = string.IsNullOrWhiteSpace(_functionReturnPageKey)
            ? SavedWorksWritingCategory
            : _functionReturnPageKey;
        _functionReturnPageKey = "Home";

        if (!string.Equals(returnPageKey, SavedWorksWritingCategory, StringComparison.Ordinal))
        {
            SetActivePrimaryNav(returnPageKey, null);
            return;
        }

        // Returning to the writing category needs the panel swap as well as the nav change. Both
        // workspaces are hidden and the catalog shown before scrolling and page height are
        // recomputed for the new layout.
        SetActivePrimaryNav(SavedWorksWritingCategory, null);
        WritingWorkspacePanel.Visibility = Visibility.Collapsed;
        WritingFormWorkspacePanel.Visibility = Visibility.Collapsed;
        WritingCatalogPanel.Visibility = Visibility.Visible;
        UpdateMainContentScrollingMode();
        UpdateInternalScrollingPageHeight();
    }

    private void OpenIndependentWritingCard_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: WritingTemplateItem template })
        {
            OpenIndependentWritingWorkspace(template);
        }
    }

    /// <summary>
    /// Setting Text raises IndependentTitleInputBox_OnTextChanged, so picking a title at step 2 or
    /// later also discards generated results.
    /// </summary>
    private void SelectIndependentTitleOption_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string title })
        {
            IndependentTitleInputBox.Text = title;
            IndependentTitleInputBox.Focus();
            IndependentTitleInputBox.CaretIndex = IndependentTitleInputBox.Text.Length;
        }
    }

    private void SelectIndependentKeywordOption_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string keyword })
        {
            AddIndependentKeyword(keyword);
        }
    }

    /// <summary>
    /// The box is cleared and refocused after adding, so several keywords can be typed in a row.
    /// </summary>
    private void AddIndependentKeyword_OnClick(object sender, RoutedEventArgs e)
    {
        AddIndependentKeyword(IndependentKeywordInputBox.Text);
        IndependentKeywordInputBox.Clear();
        IndependentKeywordInputBox.Focus();
    }

    /// <summary>
    /// Clear also raises TextChanged. The explicit ClearIndependentGeneratedData(2) discards
    /// outline-derived data even when the current step is 2 or lower, where the handler would not.
    /// </summary>
    private void ClearIndependentSummary_OnClick(object sender, RoutedEventArgs e)
    {
        IndependentSummaryTextBox.Clear();
        ClearIndependentGeneratedData(2);
    }

    /// <summary>
    /// Over-limit text is truncated, and the caret is clamped because it may sit past the new end.
    /// Example: with a limit of 1000, a paste that leaves 1020 characters and the caret at 1020
    /// becomes 1000 characters with the caret at 1000. Assigning Text re-enters this handler, and
    /// that inner pass updates the count, so the outer pass returns early.
    /// </summary>
    private void IndependentSummaryTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (IndependentSummaryTextBox.Text.Length > IndependentSummaryMaxLength)
        {
            int caretIndex = Math.Min(IndependentSummaryTextBox.CaretIndex, IndependentSummaryMaxLength);
            IndependentSummaryTextBox.Text = IndependentSummaryTextBox.Text[..IndependentSummaryMaxLength];
            IndependentSummaryTextBox.CaretIndex = caretIndex;
            return;
        }

        UpdateIndependentSummaryCount();

        // Editing the summary after the outline step makes the outline and content stale. This is
        // the same clearing call that GenerateIndependentOutlineAsync makes before regenerating
        // the outline.
        if (_independentWritingStep > 2)
        {
            ClearIndependentGeneratedData(2);
        }
    }

    private void RemoveIndependentKeyword_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string keyword })
        {
            _independentSelectedKeywords.Remove(keyword);
        }
    }

    /// <summary>
    /// Any title change after step 1 invalidates the generated summary and everything built from
    /// it.
    /// </summary>
    private void IndependentTitleInputBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_independentWritingStep > 1)
        {
            ClearIndependentGeneratedData(1);
        }
    }

    /// <summary>
    /// Creator-form fields keep the preview in sync on every edit. Like the title, they invalidate
    /// generated results once the flow has passed step 1.
    /// </summary>
    private void IndependentWritingField_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox { Tag: IndependentWritingField field } input)
        {
            ApplyIndependentFieldLimit(input, field);
        }

        SyncIndependentStepOnePreview();

        if (_independentWritingStep > 1)
        {
            ClearIndependentGeneratedData(1);
        }
    }

    /// <summary>
    /// Numeric fields and fields with a zero or negative Limit are never truncated. Example: with
    /// Limit 10, a 13-character text with the caret at 13 becomes its first 10 characters with the
    /// caret at 10. The assignment re-raises TextChanged, and that second pass is within the limit
    /// and returns.
    /// </summary>
    private static void ApplyIndependentFieldLimit(TextBox input, IndependentWritingField field)
    {
        if (field.IsNumber || field.Limit <= 0 || input.Text.Length <= field.Limit)
        {
            return;
        }

        int caretIndex = Math.Min(input.CaretIndex, field.Limit);
        input.Text = input.Text[..field.Limit];
        input.CaretIndex = caretIndex;
    }

    /// <summary>
    /// The current step decides what "next" generates. Step 4 has no case, so the button does
    /// nothing there.
    /// </summary>
    private async void IndependentNextStep_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        switch (_independentWritingStep)
        {
            case 1:
                await GenerateIndependentSummaryAsync();
                break;
            case 2:
                await GenerateIndependentOutlineAsync();
                break;
            case 3:
                await GenerateIndependentContentAsync();
                break;
        }
    }

    /// <summary>
    /// Going back only changes the visible step. Generated data is kept, so moving forward again
    /// reuses it unless an earlier input is edited.
    /// </summary>
    private void IndependentPrevStep_OnClick(object sender, RoutedEventArgs e)
    {
        if (_independentWritingStep > 1)
        {
            SetIndependentWritingStep(_independentWritingStep - 1);
        }
    }

    /// <summary>
    /// The refresh buttons pass forceRefresh true, which skips the "already have a result, just
    /// advance" shortcut and always regenerates.
    /// </summary>
    private async void RefreshIndependentSummary_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        await GenerateIndependentSummaryAsync(true);
    }

    private async void RefreshIndependentOutline_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        await GenerateIndependentOutlineAsync(true);
    }

    private async void RefreshIndependentContent_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureLoggedInForFeature())
        {
            return;
        }

        await GenerateIndependentContentAsync(true);
    }

    /// <summary>
    /// New items are rejected at IndependentOutlineMaxCount. Any accepted change to the outline
    /// invalidates content built from the previous outline.
    /// </summary>
    private void AddIndependentOutlineItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (_independentOutlineItems.Count >= IndependentOutlineMaxCount)
        {
            MessageBox.Show($"大纲最多 {IndependentOutlineMaxCount} 条，请先删除不需要的条目后再新增。", _independentWritingTemplateTitle);
            return;
        }

        _independentOutlineItems.Add(CreateIndependentOutlineItem("新大纲"));
        InvalidateIndependentContentFromOutlineChange();
    }

    private void DeleteIndependentOutlineItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: IndependentOutlineItem item })
        {
            return;
        }

        _independentOutlineItems.Remove(item);
        InvalidateIndependentContentFromOutlineChange();
    }

    /// <summary>
    /// Checks run in order: creator-field validation (creator form only), title, then keywords
    /// (classic form only). The first failure shows a message and stops. An existing summary is
    /// reused and the flow just advances unless forceRefresh is set.
    /// </summary>
    private async Task GenerateIndependentSummaryAsync(bool forceRefresh = false)
    {
        if (UsesIndependentCreatorForm() && !ValidateIndependentCreatorFields())
        {
            return;
        }

        string title = GetIndependentTitleValue();
        if (!HasNonWhiteSpaceText(title))
        {
            MessageBox.Show("请输入标题。", _independentWritingTemplateTitle);
            return;
        }

        if (UsesIndependentKeywordSelection() && _independentSelectedKeywords.Count == 0)
        {
            MessageBox.Show("请选择或新增关键词。", _independentWritingTemplateTitle);
            return;
        }

        if (!forceRefresh && HasNonWhiteSpaceText(IndependentSummaryTextBox.Text))
        {
            SetIndependentWritingStep(2);
            return;
        }

        ClearIndependentGeneratedData(1);
        // Results from step 1 onward are discarded before the request. The title is captured
        // before the lambda, so the request uses the value as it was validated.
        await RunIndependentGenerationAsync("正在生成摘要...", async token =>
        {
            // Templates whose PromptId passes IsSpecificStepPromptTemplate call a different
            // GenerateSummaryAsync overload with their own conditions. All other templates send
            // the positional list from BuildSummaryConditions.
            string summary = UsesSpecificStepPromptTemplate()
                ? await _gwWritingStreamService.GenerateSummaryAsync(SummaryPromptId, title, BuildSpecificStepSummaryConditions(), true, true, token)
                : await _gwWritingStreamService.GenerateSummaryAsync(SummaryPromptId, BuildSummaryConditions(title), token);
            // At this point the step is still 1, so the TextChanged this assignment raises does
            // not clear anything. The step advances only after the summary is in place.
            IndependentSummaryTextBox.Text = summary;
            SetIndependentWritingStep(2);
        });
    }

    /// <summary>
    /// The summary is trimmed, and a blank one blocks outline generation. An existing outline is
    /// reused unless forced.
    /// </summary>
    private async Task GenerateIndependentOutlineAsync(bool forceRefresh = false)
    {
        string summary = IndependentSummaryTextBox.Text.Trim();
        if (!HasNonWhiteSpaceText(summary))
        {
            MessageBox.Show("请先生成或填写摘要。", _independentWritingTemplateTitle);
            return;
        }

        if (!forceRefresh && _independentOutlineItems.Count > 0)
        {
            SetIndependentWritingStep(3);
            return;
        }

        ClearIndependentGeneratedData(2);
        await RunIndependentGenerationAsync("正在生成大纲...", async token =>
        {
            IReadOnlyList<string> outlineItems = UsesSpecificStepPromptTemplate()
                ? await _gwWritingStreamService.GenerateOutlineAsync(OutlinePromptId, string.Empty, [GetIndependentTitleValue(), summary], false, 3, token)
                : await _gwWritingStreamService.GenerateOutlineAsync(OutlinePromptId, BuildOutlineConditions(summary), token);
            _independentOutlineItems.Clear();
            // At most IndependentOutlineMaxCount items are kept. Example: if the service returns
            // 12 items and the cap is 10, the first 10 are added and the message reports 12. An
            // empty result keeps the user at step 2 rather than advancing to an empty outline.
            foreach (string item in outlineItems.Take(IndependentOutlineMaxCount))
            {
                _independentOutlineItems.Add(CreateIndependentOutlineItem(item));
            }

            if (outlineItems.Count > IndependentOutlineMaxCount)
            {
                MessageBox.Show($"接口返回了 {outlineItems.Count} 条大纲，已保留前 {IndependentOutlineMaxCount} 条。", _independentWritingTemplateTitle);
            }

            if (_independentOutlineItems.Count == 0)
            {
                MessageBox.Show("接口已返回，但没有生成大纲。", _independentWritingTemplateTitle);
                return;
            }

            SetIndependentWritingStep(3);
        });
    }

    /// <summary>
    /// Outline items are trimmed and blank ones dropped before use. An outline made only of blank
    /// rows therefore counts as empty and blocks generation.
    /// </summary>
    private async Task GenerateIndependentContentAsync(bool forceRefresh = false)
    {
        var outlineItems = _independentOutlineItems
            .Select(item => item.Text.Trim())
            .Where(HasNonWhiteSpaceText)
            .ToList();
        if (outlineItems.Count == 0)
        {
            MessageBox.Show("请先生成或新增大纲。", _independentWritingTemplateTitle);
            return;
        }

        // Existing content is reused unless forced. Otherwise the editor is reset and step 4 is
        // shown before streaming starts, so text appears as it arrives.
        if (!forceRefresh && HasNonWhiteSpaceText(GetIndependentWritingPlainText()))
        {
            SetIndependentWritingStep(4);
            return;
        }

        ResetIndependentWritingResult();
        SetIndependentWritingStep(4);
        await RunIndependentGenerationAsync("正在生成内容...", async token =>
        {
            // Items are numbered in order and joined by newlines. Example: "Intro", " " and "Plan"
            // became ["Intro", "Plan"] above and are sent as "1. Intro" and "2. Plan" on separate
            // lines.
            string outline = string.Join(Environment.NewLine, outlineItems.Select((item, index) => $"{index + 1}. {item}"));
            string summary = IndependentSummaryTextBox.Text.Trim();

            IReadOnlyList<string> conditions = UsesSpecificStepPromptTemplate()
                ? [summary, outline]
                : BuildContentConditions(outline, summary, outlineItems.Count);
            // The article streams straight into IndependentWritingResultEditor. The getter/setter
            // pair lets the service read and replace the current Run in
            // _independentWritingResultRun across chunks. Error details from the stream are passed
            // to SaveGenerationErrorDetails.
            await _gwWritingStreamService.GenerateArticleAsync(
                ContentPromptId,
                conditions,
                IndependentWritingResultEditor,
                AppendIndependentWritingElementInlines,
                InsertIndependentWritingDivider,
                () => _independentWritingResultRun,
                run => _independentWritingResultRun = run,
                _ => { },
                message => SaveGenerationErrorDetails(message, true),
                true,
                token);
        });
    }

    /// <summary>
    /// Any previous generation is cancelled and its token source disposed before a new one with
    /// TextGenerationTimeout is created. A later run therefore always replaces an earlier one.
    /// _isLeavingPageCancellation is cleared so this run's cancellation is not mistaken for a page
    /// leave.
    /// </summary>
    private async Task RunIndependentGenerationAsync(string statusText, Func<CancellationToken, Task> action)
    {
        CancelCancellationTokenSource(_writingCancellationTokenSource);
        _writingCancellationTokenSource?.Dispose();
        _isLeavingPageCancellation = false;
        _writingCancellationTokenSource = CreateGenerationCancellationTokenSource(TextGenerationTimeout);
        SetIndependentGeneratingState(true, statusText);

        try
        {
            await action(_writingCancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent unless ShouldShowTimeoutMessage reports it for this token
            // source, so user-initiated cancels show no dialog.
            if (ShouldShowTimeoutMessage(_writingCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", _independentWritingTemplateTitle);
            }
        }
        catch (Exception ex)
        {
            // Membership or package errors get their own handling. Every other failure is shown as
            // a formatted message.
            if (!HandleVipOrOilPackageRequired(ex, _independentWritingTemplateTitle))
            {
                MessageBox.Show(FormatWritingErrorMessage(ex), _independentWritingTemplateTitle);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation, so the generating state is always cleared
            // and the editor scrolled to its end.
            SetIndependentGeneratingState(false, string.Empty);
            ScrollRichTextBoxToEnd(IndependentWritingResultEditor, true);
        }
    }

    /// <summary>
    /// Conditions are positional. The creator form sends the title followed by the creator field
    /// conditions. The classic form sends title, template title and the comma-joined keywords, for
    /// example keywords "a" and "b" become "a,b".
    /// </summary>
    private IReadOnlyList<string> BuildSummaryConditions(string title)
    {
        if (UsesIndependentCreatorForm())
        {
            return [title, .. BuildCreatorStepConditions(title)];
        }

        string keywords = string.Join(",", _independentSelectedKeywords);
        return [title, _independentWritingTemplateTitle, keywords];
    }

    /// <summary>
    /// The outline conditions are the summary followed by the same list the summary step used,
    /// rebuilt from the current inputs.
    /// </summary>
    private IReadOnlyList<string> BuildOutlineConditions(string summary)
    {
        if (UsesIndependentCreatorForm())
        {
            return [summary, .. BuildCreatorStepConditions(GetIndependentTitleValue())];
        }

        return [summary, .. BuildSummaryConditions(IndependentTitleInputBox.Text.Trim())];
    }

    /// <summary>
    /// In the creator form the word count comes from GetIndependentWordsValue. Default-prompt
    /// templates send only outline and summary.
    /// </summary>
    private IReadOnlyList<string> BuildContentConditions(string outline, string summary, int outlineCount)
    {
        if (UsesIndependentCreatorForm())
        {
            string words = GetIndependentWordsValue();
            IReadOnlyList<string> creatorConditions = BuildCreatorStepConditions(GetIndependentTitleValue());
            return UsesSpecificStepPromptTemplate()
                ? [summary, outline]
                : new List<string> { outline, words, summary }.Concat(creatorConditions).ToList();
        }

        if (UsesDefaultWritingPrompts())
        {
            return [outline, summary];
        }

        // Each outline item gets an equal share of IndependentSummaryMaxLength, never below 200.
        // Example: with a length of 1000 and 3 items each gets 333, while with 8 items the share
        // of 125 is raised to 200. Max(1, outlineCount) avoids dividing by zero.
        string wordsPerItem = Math.Max(200, IndependentSummaryMaxLength / Math.Max(1, outlineCount)).ToString();
        return new List<string> { outline, wordsPerItem, summary }.Concat(BuildSummaryConditions(IndependentTitleInputBox.Text.Trim())).ToList();
    }

    /// <summary>
    /// A template counts as using default prompts when its PromptId is blank, equals
    /// DefaultWritingTemplatePromptIds, or holds a single id with no comma.
    /// </summary>
    private bool UsesDefaultWritingPrompts()
    {
        return string.IsNullOrWhiteSpace(_independentWritingTemplate?.PromptId) ||
               _independentWritingTemplate?.PromptId == DefaultWritingTemplatePromptIds ||
               !_independentWritingTemplate.PromptId.Contains(',');
    }

    private bool UsesSpecificStepPromptTemplate()
    {
        return IsSpecificStepPromptTemplate(_independentWritingTemplate?.PromptId);
    }
    private bool UsesIndependentKeywordSelection()
    {
        return !UsesIndependentCreatorForm();
    }

    /// <summary>
    /// The creator form is used only when a template exists and has at least one Creator. A null
    /// template compares as null and yields false.
    /// </summary>
    private bool UsesIndependentCreatorForm()
    {
        return _independentWritingTemplate?.Creators.Count > 0;
    }

    /// <summary>
    /// Returns without changes when either form panel is not set. Otherwise the previous creator
    /// controls and field map are cleared before the form is rebuilt.
    /// </summary>
    private void BuildIndependentStepOneUI(WritingTemplateItem? template)
    {
        if (IndependentClassicFormPanel == null || IndependentCreatorFormPanel == null)
        {
            return;
        }

        IndependentCreatorFormPanel.Children.Clear();
        _independentWritingFields.Clear();

        if (template == null || template.Creators.Count == 0)
        {
            IndependentClassicFormPanel.Visibility = Visibility.Visible;
            IndependentCreatorFormPanel.Visibility = Visibility.Collapsed;
            // The classic form's title defaults to the first title option, then the template
            // title, then empty. With no title options, the template's display title becomes the
            // only option.
            IndependentTitleInputBox.Text = template?.TitleOptions.FirstOrDefault() ?? template?.Title ?? string.Empty;
            IndependentKeywordInputBox.Clear();
            IndependentTitleOptionsItemsControl.ItemsSource = template?.TitleOptions.Count > 0 ? template.TitleOptions : new[] { _independentWritingTemplateTitle };
            IndependentKeywordOptionsItemsControl.ItemsSource = template?.KeywordOptions.Count > 0 ? template.KeywordOptions : BuildFallbackKeywordOptions(template);
            return;
        }

        IndependentClassicFormPanel.Visibility = Visibility.Collapsed;
        IndependentCreatorFormPanel.Visibility = Visibility.Visible;
        IndependentTitleInputBox.Text = string.Empty;
        IndependentKeywordInputBox.Clear();

        // Each creator becomes a field and an input. Inputs are stored in
        // _independentWritingFields by title, so two creators with the same title both get a view
        // but only the later input stays in the map.
        foreach (WritingCreatorItem creator in template.Creators)
        {
            IndependentWritingField field = new(
                creator.Title,
                creator.IsRequired,
                creator.Hint,
                creator.IsNumber,
                creator.Limit,
                creator.InputHeight,
                creator.Options,
                creator.IsFirst);
            TextBox input = CreateIndependentWritingInput(field);
            _independentWritingFields[field.Title] = input;
            IndependentCreatorFormPanel.Children.Add(CreateIndependentWritingFieldView(field, input));
        }

        // Called after the form is built so the preview reflects the initial field values.
        SyncIndependentStepOnePreview();
    }

    /// <summary>
    /// Each field gets a header with its title, followed by a red asterisk when it is required.
    /// </summary>
    private FrameworkElement CreateIndependentWritingFieldView(IndependentWritingField field, TextBox input)
    {
        StackPanel container = new()
        {
            Margin = new Thickness(0, 0, 0, 14)
        };

        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 7)
        };
        header.Children.Add(new TextBlock
        {
            Text = field.Title,
            FontSize = FormatBaseFontSize,
            FontWeight = FontWeights.Bold,
            Foreground = BrushFromHex("#263348"),
            VerticalAlignment = VerticalAlignment.Center
        });
        if (field.IsRequired)
        {
            header.Children.Add(new TextBlock
            {
                Text = "*",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex("#F23728"),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        container.Children.Add(header);

        // A field with options and a zero or negative InputHeight is shown as option buttons only.
        // Its input is still added to the container but collapsed.
        if (field.Options.Count > 0 && field.InputHeight <= 0)
        {
            WrapPanel optionButtons = new()
            {
                Margin = new Thickness(0, 0, 0, 4)
            };
            foreach (string option in field.Options)
            {
                optionButtons.Children.Add(CreateIndependentFieldOptionButton(field.Title, option));
            }

            container.Children.Add(optionButtons);
            container.Children.Add(input);
            input.Visibility = Visibility.Collapsed;
            return container;
        }

        // The input height is fixed by clamping InputHeight to 42 through 240. Example: 0 becomes
        // 42, 120 stays 120 and 300 becomes 240.
        Border inputBorder = new()
        {
            MinHeight = Math.Min(Math.Max(42, field.InputHeight), 240),
            MaxHeight = Math.Min(Math.Max(42, field.InputHeight), 240),
            BorderBrush = BrushFromHex("#DDE5F1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = input
        };
        container.Children.Add(inputBorder);

        // Example buttons appear under the input only for the field flagged IsFirst. Each button
        // gets the option's index along with its value.
        if (field.Options.Count > 0 && field.IsFirst)
        {
            WrapPanel exampleButtons = new()
            {
                Margin = new Thickness(0, 8, 0, 0)
            };
            foreach ((string value, int index) in field.Options.Select((value, index) => (value, index)))
            {
                exampleButtons.Children.Add(CreateIndependentFirstExampleButton(field.Title, value, index));
            }

            container.Children.Add(exampleButtons);
        }

        return container;
    }
}
