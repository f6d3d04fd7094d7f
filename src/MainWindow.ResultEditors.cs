/*
 * Sizes the main window's pages and drives its rich-text result editors, then loads the user
 * session into the header and the account dialog. Pages that scroll inside themselves get a fixed
 * height equal to the outer scroll viewer's viewport, and the outer vertical scrollbar is switched
 * off for exactly those pages, so only one scroll region is active at a time. Each result editor
 * is a RichTextBox. Reset and Set methods rebuild its document from paragraphs made by
 * CreateEditorParagraph, and Append methods stream text onto the trailing run. After each change
 * the empty-state overlay and counters are refreshed, throttled per key while streaming.
 * Auto-scroll to the end is throttled per editor and is skipped while the user is selecting or
 * typing in that editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using welvatia.Services;
using WinLabel = System.Windows.Controls.Label;
using WinWindowState = System.Windows.WindowState;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinGrid = System.Windows.Controls.Grid;
using WinStackPanel = System.Windows.Controls.StackPanel;
using WinButton = System.Windows.Controls.Button;

namespace welvatia
{
    [SupportedOSPlatform("windows10.0.17763.0")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pages given a fixed height hand scrolling to their own inner scroll viewers. Pages given
        /// NaN go back to automatic height and scroll with the outer viewer. Example: a viewport of
        /// 800 with host margins of 20 top and 20 bottom gives 760.
        /// </summary>
        private void UpdateInternalScrollingPageHeight()
        {
            double hostVerticalMargin = MainContentPanel.Margin.Top + MainContentPanel.Margin.Bottom;
            double availablePageHeight = Math.Max(0d, MainContentScrollViewer.ViewportHeight - hostVerticalMargin);
            // Before the viewport has been measured it is 0, so every height is left as it was
            // rather than collapsing the pages to zero.
            if (availablePageHeight <= 0)
            {
                return;
            }

            GwWritingPagePanel.Height = availablePageHeight;
            // The Works page also subtracts its own margins, so the panel plus its margins fits
            // the viewport exactly. Example: viewport 800, host margins 20 and 20, page margins 10
            // and 10 gives 740. The result is clamped at zero.
            WorksPagePanel.Height = Math.Max(
                0d,
                MainContentScrollViewer.ViewportHeight
                    - MainContentPanel.Margin.Top
                    - WorksPagePanel.Margin.Top
                    - MainContentPanel.Margin.Bottom
                    - WorksPagePanel.Margin.Bottom);
            DocumentPolishPagePanel.Height = availablePageHeight;
            VoiceToTextPagePanel.Height = availablePageHeight;
            KeywordExtractPagePanel.Height = availablePageHeight;
            CopyExtractPagePanel.Height = availablePageHeight;
            FormatConvertPagePanel.Height = availablePageHeight;
            ToolResultPagePanel.Height = availablePageHeight;
            SavedWorkResultPagePanel.Height = availablePageHeight;
            ImitationPagePanel.Height = availablePageHeight;
            // The AIPPT and writing pages are fixed-height only while their outline/result views
            // or workspace are showing; otherwise NaN restores automatic height.
            AipptPagePanel.Height = IsAipptInternalScrollingPage() ? availablePageHeight : double.NaN;
            WritingPagePanel.Height = IsWritingWorkspaceOpen() ? availablePageHeight : double.NaN;
        }

        /// <summary>
        /// The page set here must match the one in UpdateInternalScrollingPageHeight. A
        /// fixed-height page under an enabled outer scrollbar would scroll twice, and an
        /// auto-height page with the scrollbar disabled would be clipped.
        /// </summary>
        private void UpdateMainContentScrollingMode()
        {
            // The first visible entry in _pagePanels counts as the active page. If no panel is
            // visible, Key is null and only the AIPPT and writing checks can turn internal
            // scrolling on.
            var activePage = _pagePanels.FirstOrDefault(pair => pair.Value.Visibility == Visibility.Visible).Key;
            bool usesInternalScrolling = activePage is
                "Works" or "GwWriting" or "Imitation"
                or "DocumentPolish" or "KeywordExtract"
                or "VoiceToText" or "CopyExtract" or "FormatConvert"
                or "ToolResult" or "SavedWorkResult"
                || IsAipptInternalScrollingPage()
                || IsWritingWorkspaceOpen();
            MainContentScrollViewer.VerticalScrollBarVisibility = usesInternalScrolling
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
        }

        /// <summary>
        /// True only when the writing page shows one of its two workspaces and the catalog panel is
        /// not visible over it.
        /// </summary>
        private bool IsWritingWorkspaceOpen()
        {
            return WritingPagePanel.Visibility == Visibility.Visible &&
                   (WritingWorkspacePanel.Visibility == Visibility.Visible ||
                    WritingFormWorkspacePanel.Visibility == Visibility.Visible) &&
                   WritingCatalogPanel.Visibility != Visibility.Visible;
        }

        private bool IsAipptInternalScrollingPage()
        {
            return AipptPagePanel.Visibility == Visibility.Visible &&
                   (AipptOutlineView.Visibility == Visibility.Visible ||
                    AipptResultView.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Any key other than "Sample" selects the template tab.
        /// </summary>
        private void SetHomeDocTab(string tabKey)
        {
            bool sampleActive = tabKey == "Sample";
            HomeSampleGrid.Visibility = sampleActive ? Visibility.Visible : Visibility.Collapsed;
            HomeTemplateGrid.Visibility = sampleActive ? Visibility.Collapsed : Visibility.Visible;
            // The active tab gets darker bold text and a colored indicator bar. The inactive tab
            // gets lighter semibold text and a transparent bar.
            DocSampleTabText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(sampleActive ? "#2F3F5B" : "#7A879B"));
            DocSampleTabText.FontWeight = sampleActive ? FontWeights.Bold : FontWeights.SemiBold;
            DocTemplateTabText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(sampleActive ? "#7A879B" : "#2F3F5B"));
            DocTemplateTabText.FontWeight = sampleActive ? FontWeights.SemiBold : FontWeights.Bold;
            DocSampleTabIndicator.Background = sampleActive
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5A3D"))
                : Brushes.Transparent;
            DocTemplateTabIndicator.Background = sampleActive
                ? Brushes.Transparent
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5A3D"));
        }

        /// <summary>
        /// Leaves the document with no blocks at all, unlike ResetWritingResult, which adds an
        /// empty styled paragraph.
        /// </summary>
        private void InitializeWritingEditor()
        {
            WritingResultEditor.Document.Blocks.Clear();
            UpdateWritingResultEmptyState();
            UpdateWritingResultCount();
        }

        private void InitializePolishEditor()
        {
            PolishResultEditor.Document.Blocks.Clear();
            UpdatePolishResultEmptyState();
        }

        /// <summary>
        /// Leaves one empty styled paragraph with the caret inside it. Later appends and typing
        /// then land in a paragraph that already has the base font size, line height and color.
        /// </summary>
        private void ResetWritingResult()
        {
            WritingResultEditor.Document.Blocks.Clear();
            var p = CreateEditorParagraph();
            WritingResultEditor.Document.Blocks.Add(p);
            WritingResultEditor.CaretPosition = p.ContentEnd;
            UpdateWritingResultEmptyState();
            UpdateWritingResultCount();
        }

        /// <summary>
        /// Streaming entry point for writing output. Text is merged into the last plain run, and
        /// scrolling is throttled. The empty state and the character count refresh at most once per
        /// 250 ms under the key "writing"; calls inside that window are dropped, not queued.
        /// </summary>
        private void AppendEditorText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            AppendToEditorTrailingRun(WritingResultEditor, text);
            ScrollRichTextBoxToEnd(WritingResultEditor);
            ThrottledRefreshResultMeta(
                "writing",
                () =>
                {
                    UpdateWritingResultEmptyState();
                    UpdateWritingResultCount();
                },
                250);
        }

        /// <summary>
        /// Trimmed, so leading and trailing whitespace, including the paragraph break TextRange
        /// adds at the end, is not counted.
        /// </summary>
        private string GetEditorPlainText()
        {
            var range = new TextRange(WritingResultEditor.Document.ContentStart, WritingResultEditor.Document.ContentEnd);
            return range.Text.Trim();
        }

        private void UpdateWritingResultEmptyState()
        {
            WritingResultEmptyState.Visibility = string.IsNullOrWhiteSpace(GetEditorPlainText())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateWritingResultCount()
        {
            if (WritingResultCountTextBlock == null)
            {
                return;
            }

            // Counts the trimmed text's Length, that is, UTF-16 code units, including line breaks
            // and spaces inside the text.
            WritingResultCountTextBlock.Text = $"共{GetEditorPlainText().Length}字";
        }

        private void UpdateWritingInputCount()
        {
            UpdateInputCount(GwWritingInputBox, WritingInputCountTextBlock);
        }

        private void UpdatePolishInputCount()
        {
            UpdateInputCount(PolishInputBox, PolishInputCountTextBlock);
        }

        private void UpdateImitationInputState()
        {
            if (ImitationThemePlaceholderText is not null)
            {
                // Each placeholder shows while its box is empty or whitespace only.
                ImitationThemePlaceholderText.Visibility = string.IsNullOrWhiteSpace(ImitationThemeTextBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (ImitationSourcePlaceholderText is not null)
            {
                ImitationSourcePlaceholderText.Visibility = string.IsNullOrWhiteSpace(ImitationSourceTextBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (ImitationSourceCountText is not null)
            {
                // Shows the source length against InputMaxLength but does not truncate the text.
                ImitationSourceCountText.Text = $"{ImitationSourceTextBox.Text.Length}/{InputMaxLength}";
            }
        }

        private string GetPolishToolPageTitle()
        {
            // Any mode other than Rewrite or Proofread falls back to the polish wording; the two
            // methods below follow the same mapping.
            return _activePolishToolMode switch
            {
                PolishToolMode.Rewrite => "AI改写",
                PolishToolMode.Proofread => "公文校对",
                _ => "公文润色"
            };
        }

        private string GetPolishToolResultTitle()
        {
            return _activePolishToolMode switch
            {
                PolishToolMode.Rewrite => "改写结果",
                PolishToolMode.Proofread => "校对结果",
                _ => "润色结果"
            };
        }

        private string GetPolishToolEmptyInputMessage()
        {
            return _activePolishToolMode switch
            {
                PolishToolMode.Rewrite => "请输入需要改写的内容！",
                PolishToolMode.Proofread => "请输入需要进行校对的文本",
                _ => "请输入需要润色的内容！"
            };
        }

        /// <summary>
        /// Text longer than the limit is cut to the limit and the method returns without touching
        /// the counter. The counter is updated only on a call that finds the text within the limit.
        /// </summary>
        private void UpdateAipptThemeCount()
        {
            if (AipptThemeInputBox == null || AipptThemeCountTextBlock == null)
            {
                return;
            }

            if (AipptThemeInputBox.Text.Length > AipptThemeMaxLength)
            {
                // The caret is clamped to the new end. A caret inside the kept text stays where it
                // was.
                int caretIndex = Math.Min(AipptThemeInputBox.CaretIndex, AipptThemeMaxLength);
                AipptThemeInputBox.Text = AipptThemeInputBox.Text.Substring(0, AipptThemeMaxLength);
                AipptThemeInputBox.CaretIndex = caretIndex;
                return;
            }

            AipptThemeCountTextBlock.Text = $"{AipptThemeInputBox.Text.Length}/{AipptThemeMaxLength}";
        }

        /// <summary>
        /// Applies the same cut-then-count rule against InputMaxLength to any text box. A null box
        /// or counter does nothing.
        /// </summary>
        private static void UpdateInputCount(TextBox textBox, TextBlock? counter)
        {
            if (textBox == null || counter == null)
            {
                return;
            }

            if (textBox.Text.Length > InputMaxLength)
            {
                // Example: if a paste leaves the caret past the limit, the text keeps its first
                // InputMaxLength characters and the caret moves to their end.
                int caretIndex = Math.Min(textBox.CaretIndex, InputMaxLength);
                textBox.Text = textBox.Text.Substring(0, InputMaxLength);
                textBox.CaretIndex = caretIndex;
                return;
            }

            counter.Text = $"{textBox.Text.Length}/{InputMaxLength}";
        }

        /// <summary>
        /// Same as ResetWritingResult but without a character count, since the polish result has
        /// none.
        /// </summary>
        private void ResetPolishResult()
        {
            PolishResultEditor.Document.Blocks.Clear();
            var p = CreateEditorParagraph();
            PolishResultEditor.Document.Blocks.Add(p);
            PolishResultEditor.CaretPosition = p.ContentEnd;
            UpdatePolishResultEmptyState();
        }

        private void ResetImitationResult()
        {
            ImitationResultEditor.Document.Blocks.Clear();
            var p = CreateEditorParagraph();
            ImitationResultEditor.Document.Blocks.Add(p);
            ImitationResultEditor.CaretPosition = p.ContentEnd;
            UpdateImitationResultEmptyState();
        }

        /// <summary>
        /// Polish streaming uses the default 250 ms throttle under the key "polish" and refreshes
        /// only the empty state.
        /// </summary>
        private void AppendPolishEditorText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            AppendToEditorTrailingRun(PolishResultEditor, text);
            ScrollRichTextBoxToEnd(PolishResultEditor);
            ThrottledRefreshResultMeta("polish", UpdatePolishResultEmptyState);
        }

        /// <summary>
        /// richText is tried first through TryApplyEditorRichText. Only if that returns false is
        /// the plain text added as a single run in one paragraph, so any line breaks stay inside
        /// that run. The caret goes to the end, but the view is scrolled to the top.
        /// </summary>
        private void SetPolishEditorText(string text, string? richText = null)
        {
            PolishResultEditor.Document.Blocks.Clear();
            if (!TryApplyEditorRichText(PolishResultEditor, richText))
            {
                var p = CreateEditorParagraph();
                p.Inlines.Add(new Run(text));
                PolishResultEditor.Document.Blocks.Add(p);
            }
            PolishResultEditor.CaretPosition = PolishResultEditor.Document.ContentEnd;
            PolishResultEditor.ScrollToHome();
            UpdatePolishResultEmptyState();
        }

        private void AppendImitationEditorText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            AppendToEditorTrailingRun(ImitationResultEditor, text);
            ScrollRichTextBoxToEnd(ImitationResultEditor);
            ThrottledRefreshResultMeta("imitation", UpdateImitationResultEmptyState);
        }

        private bool ShouldDeferStreamingUiWrite()
        {
            // True only while the window is minimized.
            return WindowState == WindowState.Minimized;
        }

        /// <summary>
        /// Scrolls in two stages: once immediately, then once more at Background priority after
        /// pending layout, so freshly appended text has been measured. Calls are throttled per
        /// editor by MinEditorScrollInterval unless force is set.
        /// </summary>
        private void ScrollRichTextBoxToEnd(RichTextBox editor, bool force = false)
        {
            if (editor == null)
            {
                return;
            }

            var nowUtc = DateTime.UtcNow;
            if (!force && _lastEditorScrollUtc.TryGetValue(editor, out var lastScrollUtc)
                && nowUtc - lastScrollUtc < MinEditorScrollInterval)
            {
                return;
            }

            // The timestamp is recorded before scrolling. A call that is then skipped because the
            // user is selecting or typing still starts a new throttle window.
            _lastEditorScrollUtc[editor] = nowUtc;
            ScrollEditorToEndIfIdle(editor);

            // HashSet.Add returns false when a follow-up is already queued for this editor, so a
            // burst of appends queues only one dispatcher callback.
            if (!_pendingScrollEditors.Add(editor))
            {
                return;
            }

            editor.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Removed before scrolling so that the next call can queue a fresh follow-up.
                _pendingScrollEditors.Remove(editor);
                ScrollEditorToEndIfIdle(editor);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Appends to the last run of the last paragraph when that run has no local formatting,
        /// which avoids creating one Run per streamed chunk. A formatted run, or a last inline that
        /// is not a Run, gets a new Run after it so the new text does not take on its bold, color
        /// or size.
        /// </summary>
        private static void AppendToEditorTrailingRun(RichTextBox editor, string text)
        {
            var paragraph = editor.Document.Blocks.LastBlock as Paragraph;
            // When the last block is not a Paragraph (for example a list or table from rich text),
            // or the document is empty, a new styled paragraph is added.
            if (paragraph == null)
            {
                paragraph = CreateEditorParagraph();
                editor.Document.Blocks.Add(paragraph);
            }

            var last = paragraph.Inlines.LastInline as Run;
            if (last != null && HasNoLocalTextFormat(last))
            {
                last.Text += text;
                return;
            }

            paragraph.Inlines.Add(new Run(text));
        }

        /// <summary>
        /// Checks only locally set values on five properties. Formatting inherited from the
        /// paragraph does not count, so runs in styled paragraphs can still be extended.
        /// </summary>
        private static bool HasNoLocalTextFormat(Run run)
        {
            return run.ReadLocalValue(TextElement.FontWeightProperty) == DependencyProperty.UnsetValue
                && run.ReadLocalValue(TextElement.FontStyleProperty) == DependencyProperty.UnsetValue
                && run.ReadLocalValue(TextElement.FontSizeProperty) == DependencyProperty.UnsetValue
                && run.ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue
                && run.ReadLocalValue(Inline.TextDecorationsProperty) == DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Time gate per key; the first call for a key always runs. Example: calls at 0, 100 and
        /// 300 ms with the 250 ms default run at 0 and 300; the call at 100 is dropped and never
        /// rescheduled.
        /// </summary>
        private void ThrottledRefreshResultMeta(string key, Action refresh, int minIntervalMs = 250)
        {
            var now = DateTime.UtcNow;
            if (_lastResultMetaRefreshUtc.TryGetValue(key, out var last)
                && (now - last).TotalMilliseconds < minIntervalMs)
            {
                return;
            }

            _lastResultMetaRefreshUtc[key] = now;
            refresh();
        }

        /// <summary>
        /// Auto-scroll gives way to the user. While text is selected or keyboard focus is inside
        /// the editor, caret and scroll position are left alone, so the editing position is not
        /// taken away.
        /// </summary>
        private static void ScrollEditorToEndIfIdle(RichTextBox editor)
        {
            if (!editor.Selection.IsEmpty || editor.IsKeyboardFocusWithin)
            {
                return;
            }

            editor.CaretPosition = editor.Document.ContentEnd;
            editor.ScrollToEnd();
        }

        private void SetImitationEditorText(string text, string? richText = null)
        {
            // Same flow as SetPolishEditorText, applied to the imitation editor.
            ImitationResultEditor.Document.Blocks.Clear();
            if (!TryApplyEditorRichText(ImitationResultEditor, richText))
            {
                var p = CreateEditorParagraph();
                p.Inlines.Add(new Run(text));
                ImitationResultEditor.Document.Blocks.Add(p);
            }
            ImitationResultEditor.CaretPosition = ImitationResultEditor.Document.ContentEnd;
            ImitationResultEditor.ScrollToHome();
            UpdateImitationResultEmptyState();
        }

        private string GetPolishEditorPlainText()
        {
            var range = new TextRange(PolishResultEditor.Document.ContentStart, PolishResultEditor.Document.ContentEnd);
            return range.Text.Trim();
        }

        private string GetImitationEditorPlainText()
        {
            var range = new TextRange(ImitationResultEditor.Document.ContentStart, ImitationResultEditor.Document.ContentEnd);
            return range.Text.Trim();
        }

        private void ResetVoiceToTextResult()
        {
            VoiceToTextResultEditor.Document.Blocks.Clear();
            var paragraph = CreateEditorParagraph();
            VoiceToTextResultEditor.Document.Blocks.Add(paragraph);
            VoiceToTextResultEditor.CaretPosition = paragraph.ContentEnd;
            UpdateVoiceToTextEmptyState();
        }

        /// <summary>
        /// Each line becomes its own paragraph. CRLF is normalized first so no stray carriage
        /// returns remain. A trailing newline adds a final empty paragraph, and an empty string
        /// yields one empty paragraph.
        /// </summary>
        private void SetVoiceToTextResult(string text)
        {
            VoiceToTextResultEditor.Document.Blocks.Clear();
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                var paragraph = CreateEditorParagraph();
                paragraph.Inlines.Add(new Run(line));
                VoiceToTextResultEditor.Document.Blocks.Add(paragraph);
            }

            VoiceToTextResultEditor.CaretPosition = VoiceToTextResultEditor.Document.ContentEnd;
            VoiceToTextResultEditor.ScrollToHome();
            UpdateVoiceToTextEmptyState();
        }

        private string GetVoiceToTextResult()
        {
            var range = new TextRange(VoiceToTextResultEditor.Document.ContentStart, VoiceToTextResultEditor.Document.ContentEnd);
            return range.Text.Trim();
        }

        private void UpdateVoiceToTextEmptyState()
        {
            VoiceToTextEmptyState.Visibility = string.IsNullOrWhiteSpace(GetVoiceToTextResult())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Same line-per-paragraph rebuild as SetVoiceToTextResult, for the tool result editor.
        /// </summary>
        private void SetToolResult(string text)
        {
            ToolResultEditor.Document.Blocks.Clear();
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                var paragraph = CreateEditorParagraph();
                paragraph.Inlines.Add(new Run(line));
                ToolResultEditor.Document.Blocks.Add(paragraph);
            }

            ToolResultEditor.CaretPosition = ToolResultEditor.Document.ContentEnd;
            ToolResultEditor.ScrollToHome();
            UpdateToolResultEmptyState();
        }

        private string GetToolResult()
        {
            var range = new TextRange(ToolResultEditor.Document.ContentStart, ToolResultEditor.Document.ContentEnd);
            return range.Text.Trim();
        }

        private void UpdateToolResultEmptyState()
        {
            ToolResultEmptyState.Visibility = string.IsNullOrWhiteSpace(GetToolResult())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdatePolishResultEmptyState()
        {
            PolishResultEmptyState.Visibility = string.IsNullOrWhiteSpace(GetPolishEditorPlainText())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateImitationResultEmptyState()
        {
            ImitationResultEmptyState.Visibility = string.IsNullOrWhiteSpace(GetImitationEditorPlainText())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ShowImitationLoading(string message)
        {
            // A blank or whitespace message falls back to the default loading text.
            ImitationLoadingText.Text = string.IsNullOrWhiteSpace(message) ? "仿写中..." : message;
            ImitationLoadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideImitationLoading()
        {
            if (ImitationLoadingOverlay is not null)
            {
                ImitationLoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Picks the reader from the extension, ignoring case. .txt is read as UTF-8. .docx is
        /// opened read-only and its body's InnerText is returned; it joins the text of all elements
        /// without adding paragraph separators. A document with no main part or body yields an
        /// empty string.
        /// </summary>
        private static string ReadImitationDocumentText(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            if (string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                return File.ReadAllText(filePath, Encoding.UTF8);
            }

            if (string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase))
            {
                using var document = WordprocessingDocument.Open(filePath, false);
                return document.MainDocumentPart?.Document.Body?.InnerText ?? string.Empty;
            }

            // Every other extension, .doc included, ends here with NotSupportedException.
            throw new NotSupportedException("仅支持 txt、docx 文档。");
        }

        /// <summary>
        /// Zero margin and the base line height and font size make streamed paragraphs stack
        /// tightly at the editor's base style. Each paragraph gets its own brush.
        /// </summary>
        private static Paragraph CreateEditorParagraph()
        {
            var paragraph = new Paragraph();
            paragraph.Margin = new Thickness(0);
            paragraph.LineHeight = FormatBaseLineHeight;
            paragraph.FontSize = FormatBaseFontSize;
            paragraph.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#31445F"));
            return paragraph;
        }

        /// <summary>
        /// Unlike CreateEditorParagraph, adds an 8-unit bottom gap, sets no LineHeight, holds its
        /// text up front and always writes into the writing editor.
        /// </summary>
        private void AddEditorParagraph(string text, bool isBold = false, double fontSize = FormatBaseFontSize)
        {
            var paragraph = new Paragraph(new Run(text));
            paragraph.Margin = new Thickness(0, 0, 0, 8);
            paragraph.FontSize = fontSize;
            paragraph.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#31445F"));

            if (isBold)
            {
                paragraph.FontWeight = FontWeights.Bold;
            }

            WritingResultEditor.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Reloads the session, then passes the user id and sid to ApiContext before any UI work.
        /// The header and the dialog are filled from the same session object, and one avatar image
        /// is shared by both.
        /// </summary>
        private void ApplyUserSession()
        {
            _userSession = UserSession.Load();
            ApiContext.SetUserId(_userSession.UserId);
            ApiContext.SetSid(_userSession.Sid);
            TopUserAvatarPanel.Visibility = _userSession.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            TopUserIdTextBlock.Text = _userSession.IsLoggedIn ? GetUserDisplayName() : "登录/注册";
            TopUserIdTextBlock.Margin = _userSession.IsLoggedIn ? new Thickness(8, 0, 0, 0) : new Thickness(0);
            // When logged out, the user menu and info overlay are hidden so no account view stays
            // open.
            if (!_userSession.IsLoggedIn)
            {
                UserMenuPopup.Visibility = Visibility.Collapsed;
                UserInfoOverlay.Visibility = Visibility.Collapsed;
            }

            var avatarImage = CreateUserAvatarImage(_userSession.UserImage);
            TopUserAvatarImage.Source = avatarImage;
            DialogUserAvatarImage.Source = avatarImage;
            DialogUserNameTextBlock.Text = GetUserDisplayName();
            DialogUserIdTextBlock.Text = _userSession.IsLoggedIn
                ? _userSession.UserId.ToString()
                : string.Empty;
            ApplySampleDetailAccessState();
            ApplyTemplateDetailAccessState();
            DialogVipStatusTextBlock.Text = GetVipInfoText();
            // The bind-account button shows only when GuestId is positive. Both VIP badges show
            // only when VipStatus is exactly "1".
            BindAccountButton.Visibility = _userSession.GuestId > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            TopVipBadgeImage.Visibility = _userSession.VipStatus == "1"
                ? Visibility.Visible
                : Visibility.Collapsed;
            DialogVipBadgeImage.Visibility = _userSession.VipStatus == "1"
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// A logged-out user is sent to the login flow instead. Otherwise the session is reloaded
        /// so the dialog is current. Only the panel and tab that match section are shown, and an
        /// unknown section opens the overlay with every panel hidden.
        /// </summary>
        private void ShowUserInfoOverlay(string section)
        {
            if (!_userSession.IsLoggedIn)
            {
                UserMenuPopup.Visibility = Visibility.Collapsed;
                LoginEntry_OnClick(this, new RoutedEventArgs());
                return;
            }

            UserMenuPopup.Visibility = Visibility.Collapsed;
            ApplyUserSession();
            UserInfoPanel.Visibility = section == "Info" ? Visibility.Visible : Visibility.Collapsed;
            UserPointsPanel.Visibility = section == "Points" ? Visibility.Visible : Visibility.Collapsed;
            ConsumptionRecordsPanel.Visibility = section == "Records" ? Visibility.Visible : Visibility.Collapsed;
            InvoicePanel.Visibility = section == "Invoice" ? Visibility.Visible : Visibility.Collapsed;
            AboutUsPanel.Visibility = section == "About" ? Visibility.Visible : Visibility.Collapsed;
            ComplaintReportDialogPanel.Visibility = section == "Complaint" ? Visibility.Visible : Visibility.Collapsed;
            SetUserDialogTabState(UserInfoTabButton, section == "Info");
            SetUserDialogTabState(UserPointsTabButton, section == "Points");
            SetUserDialogTabState(ConsumptionRecordsTabButton, section == "Records");
            SetUserDialogTabState(InvoiceTabButton, section == "Invoice");
            SetUserDialogTabState(ComplaintReportTabButton, section == "Complaint");
            SetUserDialogTabState(AboutUsTabButton, section == "About");
            UserInfoOverlay.Visibility = Visibility.Visible;

            // The per-section loads are started without awaiting them, so the overlay is visible
            // before their data arrives.
            if (section == "Points")
            {
                LoadUserPointsAsync();
            }
            if (section == "Complaint")
            {
                ComplaintReportContent.Reset();
            }
            if (section == "Records")
            {
                LoadConsumptionRecordsAsync();
            }
            if (section == "Info")
            {
                RefreshVipStatusAsync(showErrors: false);
            }
        }

        /// <summary>
        /// Minimum gap between unforced VIP status refreshes.
        /// </summary>
        private static readonly TimeSpan VipStatusRefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Does nothing while logged out. Unforced calls are skipped within five minutes of the
        /// last one.
        /// </summary>
        private void RequestVipStatusRefresh(bool force)
        {
            if (!_userSession.IsLoggedIn)
            {
                return;
            }

            if (!force && DateTime.UtcNow - _lastVipStatusRefreshUtc < VipStatusRefreshInterval)
            {
                return;
            }

            // The time is stamped before the request starts, so calls made during those five
            // minutes are skipped even if the request fails.
            _lastVipStatusRefreshUtc = DateTime.UtcNow;
            _ = RefreshVipStatusAsync(showErrors: false);
        }
    }
}
