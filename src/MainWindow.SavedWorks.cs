/*
 * Drives the saved-works list and its result page. List rows can be copied, exported, deleted or
 * opened. Opening a work routes it by its category string: imitation first, then proofread,
 * rewrite or polish, then a matching writing template, and otherwise the official writing editor.
 * Most result actions first call BlockResultActionWhileGenerating, and copy and export also need
 * EnsureVipForResultAction. Saving goes through _savedWorkRepository and avoids duplicates: it
 * updates a record found by id or by category and content, and inserts a new record only when
 * neither exists. The Works tabs filter the list by mapping the selected category constant to one
 * of the category predicates.
 */
using welvatia.Models;
using welvatia.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DragEventArgs = System.Windows.DragEventArgs;
using Path = System.IO.Path;
using WPFApp = System.Windows.Application;
using WPFClipboard = System.Windows.Clipboard;
using WPFFlowDocument = System.Windows.Documents.FlowDocument;
using WPFMediaMatrix = System.Windows.Media.Matrix;

namespace welvatia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passed to both docx export paths, the list-row export and ExportWritingDocument, so
        /// every exported file gets the same notice text.
        /// </summary>
        private const string AiGeneratedNotice = "（当前结果为AI生成，仅供参考）";

        // The Works tabs' Tags; "Writing" is also the Writing page and nav key.
        private const string SavedWorksAllCategory = "All";
        private const string SavedWorksOfficialCategory = "Official";
        private const string SavedWorksRewriteCategory = "Rewrite";
        private const string SavedWorksWritingCategory = "Writing";

        /// <summary>
        /// Id of the work shown on the result page, set by ShowSavedWorkResultPage; when it is null
        /// or empty, saving from that page skips the update-by-id path and goes to
        /// SaveWritingDocument.
        /// </summary>
        private string? _savedWorkResultId;

        private WritingWorkListItem? _pendingOpenWorkItem;

        private void OpenSavedWork_OnClick(object sender, RoutedEventArgs e)
        {
            // Only a Button whose DataContext is a list item opens a work; the other row handlers
            // accept any FrameworkElement.
            if (sender is not System.Windows.Controls.Button element || element.DataContext is not WritingWorkListItem item)
            {
                return;
            }

            OpenSavedWork(item);
        }

        private async void CopySavedWork_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            // Marking the routed event handled stops it from bubbling further up the tree; this
            // happens only after the generating check passes.
            e.Handled = true;
            if (!EnsureVipForResultAction())
            {
                return;
            }
            // Missing item and blank content give the same message, so a whitespace-only work is
            // treated as having nothing to copy.
            if (sender is not FrameworkElement element ||
                element.DataContext is not WritingWorkListItem item ||
                string.IsNullOrWhiteSpace(item.Content))
            {
                System.Windows.MessageBox.Show("暂无可复制的内容。", "复制");
                return;
            }

            await CopyTextToClipboardAsync(item.Content, "复制");
        }

        private void ExportSavedWork_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            e.Handled = true;
            if (!EnsureVipForResultAction())
            {
                return;
            }
            if (sender is not FrameworkElement element ||
                element.DataContext is not WritingWorkListItem item ||
                string.IsNullOrWhiteSpace(item.Content))
            {
                System.Windows.MessageBox.Show("暂无可导出的内容。", "导出");
                return;
            }

            // The suggested file name is built from the work's title and content; the user can
            // still change it, and cancelling the dialog returns without exporting.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = DocxExportHelper.BuildFileName(item.Title, item.Content, ".docx"),
                DefaultExt = ".docx",
                Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The stored XAML and the plain content both go to the helper, unlike the
                // result-page export, which hands over the live FlowDocument.
                DocxExportHelper.ExportDocument(dialog.FileName, item.ContentXaml, item.Content, AiGeneratedNotice);
                System.Windows.MessageBox.Show("导出成功。", "导出");
            }
            catch (Exception ex)
            {
                // Only failures during export are caught here; the user sees FriendlyErrorText's
                // wording, not the raw exception.
                System.Windows.MessageBox.Show("导出失败：" + FriendlyErrorText.From(ex), "导出");
            }
        }

        /// <summary>
        /// Deleting does not check the generating state or VIP status, unlike copy and export.
        /// </summary>
        private void DeleteSavedWork_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement element ||
                element.DataContext is not WritingWorkListItem item)
            {
                return;
            }

            var result = System.Windows.MessageBox.Show(
                "是否确定删除该作品？",
                "作品",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            // The list refreshes and success is shown only when Delete returns true; a false
            // result closes silently with no message.
            if (_savedWorkRepository.Delete(item.Id))
            {
                RefreshSavedWorksOnDemand();
                System.Windows.MessageBox.Show("删除成功。", "作品");
            }
        }

        /// <summary>
        /// The order of checks decides the target page: a category containing both 仿写 and 校对 opens
        /// the imitation page, and one with both 校对 and 改写 opens the polish tool in Proofread mode.
        /// </summary>
        private void OpenSavedWork(WritingWorkListItem item)
        {
            if (IsImitationSavedWork(item))
            {
                // Records Works as the return page key before navigating, so the function page
                // knows where it was opened from.
                _functionReturnPageKey = "Works";
                // The imitation inputs are emptied so that only the saved result is loaded, with
                // no leftover theme or source text.
                ImitationThemeTextBox.Clear();
                ImitationSourceTextBox.Clear();
                UpdateImitationInputState();
                HideImitationLoading();
                SetImitationEditorText(item.Content, item.ContentXaml);
                SetActivePrimaryNav("Imitation", "Works");
                return;
            }

            if (TryOpenPolishSavedWork(item))
            {
                return;
            }
            if (TryOpenTemplateSavedWork(item))
            {
                return;
            }

            // Fallback for anything not claimed above, including official works that
            // TryOpenTemplateSavedWork declines.
            _functionReturnPageKey = "Works";
            SetActivePrimaryNav("GwWriting", "Works");
            GwWritingInputBox.Clear();
            // Restores the topic that SaveWritingResultLegacyCompat_OnClick stored as InputText; a
            // null value becomes an empty box.
            WritingTopicBox.Text = item.InputText ?? string.Empty;
            UpdateWritingInputCount();
            WritingResultEditor.Document.Blocks.Clear();
            // If the stored rich text cannot be applied, the plain content goes in as one
            // paragraph; line breaks stay inside that single Run and are not split the way
            // SetSavedWorkResult splits them.
            if (!TryApplyEditorRichText(WritingResultEditor, item.ContentXaml))
            {
                WritingResultEditor.Document.Blocks.Add(new Paragraph(new Run(item.Content)));
            }
            UpdateWritingResultEmptyState();
            UpdateWritingResultCount();
        }

        /// <summary>
        /// Returns false both when no template matches and when the match is the official writing
        /// template, so official works fall through to the GwWriting editor in OpenSavedWork.
        /// </summary>
        private bool TryOpenTemplateSavedWork(WritingWorkListItem item)
        {
            var template = GetSavedWorkTemplate(item);
            if (template == null)
            {
                return false;
            }

            if (template.Title is "公文写作" or OfficialDocumentWritingCategory)
            {
                return false;
            }

            // The work id is passed along so a later save on the result page can update this
            // record in place.
            ShowSavedWorkResultPage(template.Title, item.Content, item.Category, item.ContentXaml, item.Id);
            return true;
        }

        /// <summary>
        /// Loads a work into the generic result page and remembers its id and category for
        /// SaveSavedWorkResult_OnClick.
        /// </summary>
        private void ShowSavedWorkResultPage(string title, string content, string category, string? richText = null, string? workId = null)
        {
            SavedWorkResultTitleText.Text = string.IsNullOrWhiteSpace(title) ? "作品结果" : title;
            // An empty category falls back to the displayed title: with a blank title and a blank
            // category, both become "作品结果".
            _savedWorkResultCategory = string.IsNullOrWhiteSpace(category) ? SavedWorkResultTitleText.Text : category;
            _savedWorkResultId = workId;
            SetSavedWorkResult(content, richText);
            SetActivePrimaryNav("SavedWorkResult", "Works");
        }

        private void BackFromSavedWorkResult_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            // Goes back to the list without saving, so unsaved edits on the result page are
            // dropped from view.
            SetActivePrimaryNav("Works", null);
        }

        private void ExportSavedWorkResult_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            // The trimmed plain text is only used for the emptiness check and the file name; the
            // FlowDocument itself is what gets exported.
            ExportWritingDocument(GetSavedWorkResult(), SavedWorkResultEditor.Document, SavedWorkResultTitleText.Text);
        }

        private void SaveSavedWorkResult_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            var result = GetSavedWorkResult();
            if (string.IsNullOrWhiteSpace(result))
            {
                System.Windows.MessageBox.Show("暂无可保存的内容。", "保存");
                return;
            }
            // Captured before the repository checks so that both the comparison and the update use
            // the same snapshot of the formatting.
            var richText = GetEditorRichText(SavedWorkResultEditor);
            // With a known id, identical text and formatting count as a duplicate and anything
            // else updates the record. If the record is gone (Content is null) or Update returns
            // false, control falls through and saves under the remembered category.
            if (!string.IsNullOrWhiteSpace(_savedWorkResultId))
            {
                var existingSnapshot = _savedWorkRepository.GetSnapshotById(_savedWorkResultId);
                if (existingSnapshot.Content != null)
                {
                    if (string.Equals(existingSnapshot.Content, result, StringComparison.Ordinal) &&
                        string.Equals(existingSnapshot.ContentXaml, richText, StringComparison.Ordinal))
                    {
                        System.Windows.MessageBox.Show("重复保存。", "保存");
                        return;
                    }

                    if (_savedWorkRepository.Update(_savedWorkResultId, result, richText))
                    {
                        System.Windows.MessageBox.Show("已保存。", "保存");
                        RefreshSavedWorksOnDemand();
                        return;
                    }
                }
            }

            // Fallback path: SaveWritingDocument looks for a record by category and content and
            // may insert a new one.
            SaveWritingDocument(result, _savedWorkResultCategory, richText);
        }

        private async void CopySavedWorkResult_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            if (!EnsureVipForResultAction())
            {
                return;
            }

            // Copies the editor with its formatting, whereas the list-row copy puts only the plain
            // Content on the clipboard.
            await CopyEditorAsRichTextAsync(SavedWorkResultEditor, "复制");
        }

        private void SavedWorkResultFormatBold_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ToggleInlineFormat(SavedWorkResultEditor, TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);
        }

        private void SavedWorkResultFormatItalic_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ToggleInlineFormat(SavedWorkResultEditor, TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);
        }

        private void SavedWorkResultFormatUnderline_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ToggleTextDecoration(SavedWorkResultEditor, TextDecorationLocation.Underline);
        }

        private void SavedWorkResultApplyHeading1_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            // Heading 1 uses size 24 and Heading 2 uses size 18; both call the same helper.
            ApplyHeadingFormat(SavedWorkResultEditor, 24);
        }

        private void SavedWorkResultApplyHeading2_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ApplyHeadingFormat(SavedWorkResultEditor, 18);
        }

        private void SavedWorkResultClearFormatting_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ClearRichTextBoxFormatting(SavedWorkResultEditor);
        }

        private void SetSavedWorkResult(string text, string? richText = null)
        {
            // Cleared first so that neither the rich-text path nor the plain path adds to the
            // previous work's blocks.
            SavedWorkResultEditor.Document.Blocks.Clear();
            if (!TryApplyEditorRichText(SavedWorkResultEditor, richText))
            {
                // CRLF is normalised before splitting, so "a\r\n\r\nb" becomes three paragraphs,
                // "a", "" and "b"; empty lines are kept as empty paragraphs.
                foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                {
                    var paragraph = CreateEditorParagraph();
                    paragraph.Inlines.Add(new Run(line));
                    SavedWorkResultEditor.Document.Blocks.Add(paragraph);
                }
            }

            // The caret goes to the end of the text while the view scrolls to the top, so the
            // reader starts at the beginning.
            SavedWorkResultEditor.CaretPosition = SavedWorkResultEditor.Document.ContentEnd;
            SavedWorkResultEditor.ScrollToHome();
            UpdateSavedWorkResultEmptyState();
        }

        private string GetSavedWorkResult()
        {
            // Trimmed so that a document holding only blank paragraphs counts as empty for the
            // empty state and for save.
            return new TextRange(SavedWorkResultEditor.Document.ContentStart, SavedWorkResultEditor.Document.ContentEnd)
                .Text
                .Trim();
        }

        private void UpdateSavedWorkResultEmptyState()
        {
            SavedWorkResultEmptyState.Visibility = string.IsNullOrWhiteSpace(GetSavedWorkResult())
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private WritingTemplateItem? GetSavedWorkTemplate(WritingWorkListItem item)
        {
            // A null or whitespace category matches no template, which makes
            // TryOpenTemplateSavedWork return false.
            var category = item.Category?.Trim();
            if (string.IsNullOrWhiteSpace(category))
            {
                return null;
            }

            // Exact title matches (ignoring case) always win over partial matches; the substring
            // search runs only when no exact match exists. Within either set, Step templates come
            // before other kinds, then the lowest Num wins. For example, a category "改写"
            // matches no title exactly but would still find a template titled "公文改写".
            return GetHomeWritingTemplate(category)
                   ?? _writingTemplates
                      .Where(template => template.Title.Contains(category, StringComparison.OrdinalIgnoreCase) ||
                                         category.Contains(template.Title, StringComparison.OrdinalIgnoreCase))
                      .OrderBy(template => template.Kind == WritingTemplateKind.Step ? 0 : 1)
                      .ThenBy(template => template.Num)
                      .FirstOrDefault();
        }

        /// <summary>
        /// Checks Proofread, then Rewrite, then Polish; only after one of them has configured the
        /// tool do the shared clear, load and navigate steps run.
        /// </summary>
        private bool TryOpenPolishSavedWork(WritingWorkListItem item)
        {
            if (IsProofreadSavedWork(item))
            {
                _functionReturnPageKey = "Works";
                ConfigurePolishTool(PolishToolMode.Proofread);
            }
            else if (IsRewriteSavedWork(item))
            {
                _functionReturnPageKey = "Works";
                ConfigurePolishTool(PolishToolMode.Rewrite);
            }
            else if (IsPolishSavedWork(item))
            {
                _functionReturnPageKey = "Works";
                ConfigurePolishTool(PolishToolMode.Polish);
            }
            else
            {
                return false;
            }
            // The source input is emptied and the saved result goes into the editor, with rich
            // text when it is available.
            PolishInputBox.Clear();
            SetPolishEditorText(item.Content, item.ContentXaml);
            SetActivePrimaryNav("DocumentPolish", "Works");
            return true;
        }

        private void RefreshSavedWorksTabStyles()
        {
            // Returns early while any of the four tab buttons is still null, so calls made before
            // the buttons exist do nothing.
            if (SavedWorksAllTabButton == null ||
                SavedWorksOfficialTabButton == null ||
                SavedWorksRewriteTabButton == null ||
                SavedWorksWritingTabButton == null)
            {
                return;
            }

            SetSavedWorksTabStyle(SavedWorksAllTabButton, SavedWorksAllCategory);
            SetSavedWorksTabStyle(SavedWorksOfficialTabButton, SavedWorksOfficialCategory);
            SetSavedWorksTabStyle(SavedWorksRewriteTabButton, SavedWorksRewriteCategory);
            SetSavedWorksTabStyle(SavedWorksWritingTabButton, SavedWorksWritingCategory);
        }

        private void SetSavedWorksTabStyle(System.Windows.Controls.Button button, string category)
        {
            // Ordinal match against the selected category: exactly one tab gets the active style
            // whenever the selection equals one of the four constants.
            button.Style = (Style)button.FindResource(string.Equals(_selectedSavedWorksCategory, category, StringComparison.Ordinal)
                ? "SavedWorkActiveTabButtonStyle"
                : "SavedWorkTabButtonStyle");
        }

        private bool IsSavedWorkInSelectedCategory(WritingWorkListItem item)
        {
            // "All" and any unrecognised value fall to the default arm, which shows every work.
            return _selectedSavedWorksCategory switch
            {
                SavedWorksOfficialCategory => IsOfficialSavedWork(item),
                SavedWorksRewriteCategory => IsRewriteSavedWork(item),
                SavedWorksWritingCategory => IsOtherWritingSavedWork(item),
                _ => true
            };
        }

        private static bool IsOfficialSavedWork(WritingWorkListItem item)
        {
            // Exact, case-sensitive matches against the official category constant or the literal
            // 公文写作.
            return string.Equals(item.Category, OfficialDocumentWritingCategory, StringComparison.Ordinal) ||
                   string.Equals(item.Category, "公文写作", StringComparison.Ordinal);
        }

        private static bool IsRewriteSavedWork(WritingWorkListItem item)
        {
            // Any category that contains 改写 counts, such as "AI改写" or "公文改写"; these works show
            // under the Rewrite tab and open in Rewrite mode.
            return string.Equals(item.Category, "公文改写", StringComparison.Ordinal) ||
                   string.Equals(item.Category, "AI改写", StringComparison.Ordinal) ||
                   item.Category.Contains("改写", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImitationSavedWork(WritingWorkListItem item)
        {
            // Any category that contains 仿写 opens on the imitation page, ahead of every other
            // check in OpenSavedWork.
            return string.Equals(item.Category, "文风仿写", StringComparison.Ordinal) ||
                   item.Category.Contains("仿写", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProofreadSavedWork(WritingWorkListItem item)
        {
            return string.Equals(item.Category, "公文校对", StringComparison.Ordinal) ||
                   string.Equals(item.Category, "AI校对", StringComparison.Ordinal) ||
                   item.Category.Contains("校对", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPolishSavedWork(WritingWorkListItem item)
        {
            return string.Equals(item.Category, "公文润色", StringComparison.Ordinal) ||
                   string.Equals(item.Category, "AI润色", StringComparison.Ordinal) ||
                   item.Category.Contains("润色", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOtherWritingSavedWork(WritingWorkListItem item)
        {
            // The Writing tab shows everything that is neither official nor rewrite, so imitation,
            // proofread, polish and template works all appear there.
            return !IsOfficialSavedWork(item) && !IsRewriteSavedWork(item);
        }

        private void ExportWritingResultLegacyCompat_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            // Exports the main writing editor under the official category as the title used for
            // the file name.
            ExportWritingDocument(GetEditorPlainText(), WritingResultEditor.Document, OfficialDocumentWritingCategory);
        }

        private void SaveWritingResultLegacyCompat_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            // Passes the topic box text as InputText so that reopening the work in OpenSavedWork
            // restores the topic.
            SaveWritingDocument(GetEditorPlainText(), OfficialDocumentWritingCategory, GetEditorRichText(WritingResultEditor), WritingTopicBox?.Text);
        }

        /// <summary>
        /// Shared export for editor-backed results: it checks the generating state, then VIP
        /// status, then empty text, before showing the save dialog.
        /// </summary>
        private void ExportWritingDocument(string text, WPFFlowDocument document, string title)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            if (!EnsureVipForResultAction())
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                System.Windows.MessageBox.Show("暂无可导出的内容。", "导出");
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = DocxExportHelper.BuildFileName(title, text, ".docx"),
                DefaultExt = ".docx",
                Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Exports from the live FlowDocument, so formatting edits made since the last save
                // are included.
                DocxExportHelper.ExportRichText(dialog.FileName, document, AiGeneratedNotice);
                System.Windows.MessageBox.Show("导出成功。", "导出");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("导出失败：" + FriendlyErrorText.From(ex), "导出");
            }
        }

        /// <summary>
        /// Deduplicates by category plus exact text. The same text with the same rich text is a
        /// duplicate, the same text with different rich text updates the formatting in place, and
        /// new text is inserted with a short title.
        /// </summary>
        private void SaveWritingDocument(string text, string category, string? richText = null, string? inputText = null)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                System.Windows.MessageBox.Show("暂无可保存的内容。", "保存");
                return;
            }

            // If Exists reports a match but no id can be resolved, the outcome is still the
            // duplicate message rather than an insert.
            if (_savedWorkRepository.Exists(category, text))
            {
                var existingId = _savedWorkRepository.TryGetIdByContent(category, text);
                if (existingId != null)
                {
                    var existingItem = _savedWorkRepository.GetSnapshotById(existingId);
                    // Ordinal comparison, so two null rich-text values also count as equal and
                    // lead to the duplicate message.
                    if (string.Equals(existingItem.ContentXaml, richText, StringComparison.Ordinal))
                    {
                        System.Windows.MessageBox.Show("重复保存。", "保存");
                        return;
                    }

                    if (_savedWorkRepository.Update(existingId, text, richText))
                    {
                        System.Windows.MessageBox.Show("已保存。", "保存");
                        RefreshSavedWorksOnDemand();
                        return;
                    }
                }

                System.Windows.MessageBox.Show("重复保存。", "保存");
                return;
            }

            // A false result from Save is reported as a duplicate, the same message as the checks
            // above.
            var saved = _savedWorkRepository.Save(category, BuildSavedWorkTitle(text), text, richText, inputText);
            if (!saved)
            {
                System.Windows.MessageBox.Show("重复保存。", "保存");
                return;
            }

            System.Windows.MessageBox.Show("已保存。", "保存");
            RefreshSavedWorksOnDemand();
        }

        /// <summary>
        /// The title is the trimmed text cut to 10 characters: a 50-character text gives its first
        /// 10 characters, and an 8-character text is kept whole.
        /// </summary>
        private static string BuildSavedWorkTitle(string text)
        {
            var trimmed = text.Trim();
            return trimmed.Length <= 10
                ? trimmed
                : trimmed[..10];
        }

        /// <summary>
        /// Decoded again on every access; nothing caches the resulting string.
        /// </summary>
        private static string BuiltInWritingSortJson => DecodeBuiltInWritingJson(BuiltInWritingSortJsonBase64);

        private static string BuiltInWritingTemplatesJson => DecodeBuiltInWritingJson(BuiltInWritingTemplatesJsonBase64);

        private static string DecodeBuiltInWritingJson(string base64)
        {
            // The base64 text is decoded to bytes and read as UTF-8; invalid base64 makes
            // Convert.FromBase64String throw FormatException.
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private static string AppVersion
        {
            get
            {
                var version = typeof(MainWindow).Assembly
                                   .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                   ?.InformationalVersion;

                return version ?? typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.1";
            }
        }
    }
}
