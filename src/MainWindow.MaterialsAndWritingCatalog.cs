/*
 * Keeps two catalogs on the main window: material resources and writing templates. Remote material
 * categories are merged into _materialResourceCategories, keeping the local icons and the current
 * selection. Two copies are then rebuilt for binding: the category strip and _materialResources,
 * the list of visible items. Writing templates are drawn as a category strip plus a grid of cards,
 * both filtered by _selectedWritingCategoryType and _writingSearchText. The reset and open methods
 * switch between the catalog, the prompt workspace and the form workspace panels. A separate
 * helper finds a JSON resource file by probing Resources folders up the directory tree.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using welvatia.Models;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using Microsoft.Data.Sqlite;
using Path = System.IO.Path;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPoint = System.Windows.Point;

namespace welvatia
{
    [SupportedOSPlatform("windows10.0.17763.0")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Template behind the form workspace, set by OpenFormWritingWorkspace and set to null by
        /// ResetGwWritingTemplateState.
        /// </summary>
        private WritingTemplateItem? _independentWritingTemplate;
        private const int IndependentOutlineMaxCount = 10;
        /// <summary>
        /// Cancelled whenever the catalog is shown again. OpenFormWritingWorkspace also disposes it
        /// and sets it to null, so the next writing run needs a new source.
        /// </summary>
        private CancellationTokenSource? _writingCancellationTokenSource;
        private const double FormatBaseFontSize = 15;
        private void MergeMaterialResourceCategories(IReadOnlyList<MaterialResourceCategoryItem> remoteCategories)
        {
            // The selected name is read before the list is cleared, because the old category
            // objects are dropped below.
            var selectedCategoryName = _materialResourceCategories.FirstOrDefault(category => category.IsSelected)?.Name;
            // Title-to-icon map built from the old items before Clear. Titles are compared
            // ignoring case, and when titles repeat the first item's icon wins. A remote item with
            // no matching title keeps its own Icon.
            var localIconMap = _materialResourceCategories
                .SelectMany(category => category.Items)
                .GroupBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Icon, StringComparer.OrdinalIgnoreCase);
            _materialResourceCategories.Clear();
            foreach (var remoteCategory in remoteCategories)
            {
                foreach (var item in remoteCategory.Items)
                {
                    // Each remote item is stamped with its category name, which the material
                    // search filters on.
                    item.CategoryName = remoteCategory.Name;
                    if (localIconMap.TryGetValue(item.Title, out var icon))
                    {
                        item.Icon = icon;
                    }
                }

                _materialResourceCategories.Add(remoteCategory);
            }

            // The old selection is restored in three steps: an exact case-insensitive name match,
            // then a match that ignores the literal 材料, then the first category. For example, an
            // old selection of "公文规范类材料" still selects a remote "公文规范类".
            var targetCategory =
                _materialResourceCategories.FirstOrDefault(category => string.Equals(category.Name, selectedCategoryName, StringComparison.OrdinalIgnoreCase)) ??
                _materialResourceCategories.FirstOrDefault(category => CategoryNamesEquivalent(category.Name, selectedCategoryName)) ??
                _materialResourceCategories.FirstOrDefault();

            // Only an empty remote list leaves targetCategory null. In that case no category is
            // marked selected.
            if (targetCategory != null)
            {
                foreach (var category in _materialResourceCategories)
                {
                    // Reference equality leaves exactly one category selected, even if two remote
                    // categories share a name.
                    category.IsSelected = ReferenceEquals(category, targetCategory);
                }
            }
        }

        private static bool CategoryNamesEquivalent(string? categoryName, string? selectedCategoryName)
        {
            // A blank old selection never matches, so the fallback goes straight to the first
            // category.
            if (string.IsNullOrWhiteSpace(selectedCategoryName))
            {
                return false;
            }

            // Every occurrence of the literal is removed from both names, ignoring case, before
            // they are compared.
            var normalizedCategoryName = categoryName.Replace("材料", string.Empty, StringComparison.OrdinalIgnoreCase);
            var normalizedSelectedCategoryName = selectedCategoryName.Replace("材料", string.Empty, StringComparison.OrdinalIgnoreCase);
            return string.Equals(normalizedCategoryName, normalizedSelectedCategoryName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the merge, this matches only the exact name, ignoring case. An unknown name
        /// leaves nothing selected, so with no search text the list and its empty state show no
        /// items.
        /// </summary>
        private void SelectMaterialResourceCategory(string categoryName)
        {
            foreach (var category in _materialResourceCategories)
            {
                category.IsSelected = string.Equals(category.Name, categoryName, StringComparison.OrdinalIgnoreCase);
            }

            RefreshMaterialCategoryItems();
            RefreshMaterialResourceItems();
            // Any open detail view is closed so the refreshed list is what the user sees.
            MaterialDetailPanel.Visibility = Visibility.Collapsed;
            MaterialListPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Binds fresh copies that carry only Name and IsSelected. The strip never holds the real
        /// category objects or their items.
        /// </summary>
        private void RefreshMaterialCategoryItems()
        {
            // ItemsSource is set to null first so the control always rebuilds, even when the new
            // list has equal content.
            MaterialCategoryItemsControl.ItemsSource = null;
            MaterialCategoryItemsControl.ItemsSource = _materialResourceCategories
                .Select(item => new MaterialResourceCategoryItem
                {
                    Name = item.Name,
                    IsSelected = item.IsSelected
                })
                .ToList();
        }

        private void RefreshMaterialResourceItems()
        {
            // With no search text, the list shows the items of the selected category.
            IEnumerable<MaterialResourceItem> source = _materialResourceCategories
                .Where(category => category.IsSelected)
                .SelectMany(category => category.Items);
            if (!string.IsNullOrWhiteSpace(_materialSearchText))
            {
                // A search ignores the selected category and scans every category. An item matches
                // when the text appears in its title or its category name, so typing a category
                // name lists all of that category's items.
                source = _materialResourceCategories
                    .SelectMany(category => category.Items)
                    .Where(item => item.Title.Contains(_materialSearchText, StringComparison.OrdinalIgnoreCase) ||
                                   item.CategoryName.Contains(_materialSearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Items live on in the category lists after Clear, so their old selection flags are
            // reset first. A stale flag would otherwise reappear the next time the item is listed.
            foreach (var item in _materialResources)
            {
                item.IsSelected = false;
            }

            _materialResources.Clear();
            _materialResources.AddRange(source);
            if (_materialResources.Count > 0)
            {
                // The first visible item is selected by default, which gives at most one selected
                // item.
                _materialResources[0].IsSelected = true;
            }

            // _materialResources is the same list instance each time, so a null reset is needed to
            // make the control re-read it.
            MaterialResourceItemsControl.ItemsSource = null;
            MaterialResourceItemsControl.ItemsSource = _materialResources;
            MaterialEmptyState.Visibility = _materialResources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A built-in catalog with one category and four items and no icons. CategoryName is set on
        /// each item here, so search by category works without going through the merge.
        /// </summary>
        private static IReadOnlyList<MaterialResourceCategoryItem> BuildFallbackMaterialResourceCategories()
        {
            return new[]
            {
                new MaterialResourceCategoryItem
                {
                    Name = "公文规范类",
                    Items = new List<MaterialResourceItem>
                    {
                        CreateFallbackMaterialResource("公文规范类", "公文模板范例"),
                        CreateFallbackMaterialResource("公文规范类", "公文写作"),
                        CreateFallbackMaterialResource("公文规范类", "公文写作报告"),
                        CreateFallbackMaterialResource("公文规范类", "公文写作公报")
                    }
                }
            };
        }

        private static MaterialResourceItem CreateFallbackMaterialResource(string categoryName, string title)
        {
            return new MaterialResourceItem
            {
                Title = title,
                CategoryName = categoryName
            };
        }

        /// <summary>
        /// Returns the first existing candidate whose content starts like JSON, in probe order.
        /// Each existing candidate is logged before it is checked. Returns null when none
        /// qualifies.
        /// </summary>
        private static string? FindResourceFile(string fileName)
        {
            var candidates = EnumerateResourceFileCandidates(fileName)
                .Where(File.Exists)
                .ToList();

            foreach (var candidate in candidates)
            {
                LogWritingCatalog("RESOURCE_CANDIDATE", DescribeJsonCandidate(candidate));
                if (CanReadJsonFile(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static IEnumerable<string> EnumerateResourceFileCandidates(string fileName)
        {
            // The two base-directory paths come first and often resolve to the same path. The
            // Distinct call below keeps the first occurrence of each path and drops later ones.
            var candidates = new List<string>
            {
                Path.Combine(AppContext.BaseDirectory, "Resources", fileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", fileName)
            };

            // Walks up from the base directory and then from the working directory, so a Resources
            // or welvatia\Resources folder in any ancestor is also found, nearest first.
            AddResourceFileCandidates(candidates, AppContext.BaseDirectory, fileName);
            AddResourceFileCandidates(candidates, Environment.CurrentDirectory, fileName);

            return candidates.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static void AddResourceFileCandidates(List<string> candidates, string startPath, string fileName)
        {
            var directory = new DirectoryInfo(startPath);
            while (directory != null)
            {
                candidates.Add(Path.Combine(directory.FullName, "Resources", fileName));
                candidates.Add(Path.Combine(directory.FullName, "welvatia", "Resources", fileName));
                directory = directory.Parent;
            }
        }

        /// <summary>
        /// A quick content check, not a full parse. It skips leading whitespace bytes and accepts
        /// the file only if the next byte is '{' or '['. An empty or all-whitespace file returns
        /// false.
        /// </summary>
        private static bool CanReadJsonFile(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var bytes = ReadJsonBytes(path);
                var index = 0;
                // Each byte is cast straight to a char, so only single-byte whitespace is skipped.
                while (index < bytes.Length && char.IsWhiteSpace((char)bytes[index]))
                {
                    index++;
                }

                return index < bytes.Length && (bytes[index] == '{' || bytes[index] == '[');
            }
            catch
            {
                return false;
            }
        }

        private void RenderWritingCategories(string selectedType)
        {
            WritingCategoryGrid.Children.Clear();
            // One column per category, with at least one even when the list is empty.
            WritingCategoryGrid.Columns = Math.Max(1, _writingCategories.Count);
            foreach (var category in _writingCategories)
            {
                var isSelected = category.Type == selectedType;
                // Tag holds the category type, which WritingCategoryButton_OnClick reads back.
                var button = new Button
                {
                    Tag = category.Type,
                    Background = WpfBrushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                var content = new StackPanel
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                content.Children.Add(new TextBlock
                {
                    Text = category.Title,
                    FontSize = 15,
                    FontWeight = isSelected ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = BrushFromHex(isSelected ? "#43536D" : "#65738B")
                });
                content.Children.Add(new Border
                {
                    Width = 18,
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Background = isSelected ? BrushFromHex("#F23728") : WpfBrushes.Transparent,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                button.Content = content;
                button.Click += WritingCategoryButton_OnClick;
                WritingCategoryGrid.Children.Add(button);
            }
        }

        private void RenderWritingCards(string selectedType)
        {
            // With no search text, only templates of the selected type are shown.
            var items = _writingTemplates.Where(item => item.Type == selectedType);
            if (!string.IsNullOrWhiteSpace(_writingSearchText))
            {
                // A search replaces the type filter and matches titles across every template,
                // ignoring case.
                items = _writingTemplates.Where(item => item.Title.Contains(_writingSearchText, StringComparison.OrdinalIgnoreCase));
            }

            var list = items.ToList();
            if (list.Count == 0 && string.IsNullOrWhiteSpace(_writingSearchText))
            {
                list = _writingTemplates.Where(item => item.Type == selectedType).ToList();
            }

            LogWritingCatalog("RENDER_CARDS", $"selectedType={selectedType}, search={_writingSearchText}, templateCount={_writingTemplates.Count}, renderCount={list.Count}");

            WritingCardsGrid.Children.Clear();
            // The empty state shows only when nothing is rendered, including a search with no
            // match.
            WritingEmptyState.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (list.Count == 0)
            {
                return;
            }

            // The running index is passed on so each card's colours and right gap depend on its
            // position.
            foreach (var (template, index) in list.Select((item, index) => (item, index)))
            {
                WritingCardsGrid.Children.Add(CreateWritingCard(template, index));
            }
        }

        private WpfButton CreateWritingCard(WritingTemplateItem template, int index)
        {
            var accents = new[] { "#E4495C", "#647DEA", "#EE9A6F" };
            var backgrounds = new[] { "#EEF4FF", "#F0F3FB", "#F0F5FF" };
            var background = backgrounds[index % backgrounds.Length];

            // Cards sit four to a row. Every fourth card (index % 4 == 3) gets no right gap, and
            // the others get a gap of 10. For example, index 5 gets gap 10 and takes background
            // and accent from slot 5 % 3 = 2.
            var button = new Button
            {
                Tag = template,
                Style = (Style)FindResource("HeroCardButtonStyle"),
                Margin = new Thickness(0, 0, index % 4 == 3 ? 0 : 10, 12),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Tag holds the template itself, so the click handler can open it without a lookup.
            button.Click += OpenWritingPage_OnClick;

            var card = new Grid
            {
                Height = 86
            };
            card.Children.Add(new Border
            {
                Background = BrushFromHex(background),
                BorderBrush = BrushFromHex("#AEB9C9"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12)
            });

            var textPanel = new StackPanel
            {
                Margin = new Thickness(16, 18, 42, 0)
            };
            textPanel.Children.Add(new TextBlock
            {
                Text = template.Title,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = BrushFromHex("#4A5871"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(template.Description) ? "生成对应场景的文章" : template.Description,
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 12,
                Foreground = BrushFromHex("#8A96AA"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            card.Children.Add(textPanel);

            // Circular badge on the top right, with its colour cycling through the three accents
            // by index. A negative top margin places it 10 units above the card's top edge.
            var badge = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = BrushFromHex(accents[index % accents.Length]),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, -10, 10, 0),
                Child = new TextBlock
                {
                    Text = template.Title.Length > 0 ? template.Title.Substring(0, 1) : string.Empty,
                    Foreground = WpfBrushes.White,
                    FontWeight = System.Windows.FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            card.Children.Add(badge);

            button.Content = card;
            return button;
        }

        private void WritingCategoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from any sender that is not a button whose Tag is a string.
            if (sender is not WpfButton { Tag: string type })
            {
                return;
            }

            _selectedWritingCategoryType = type;
            // Choosing a category clears the search, so the cards show that category and not
            // search results.
            _writingSearchText = string.Empty;
            if (WritingSearchTextBox != null)
            {
                WritingSearchTextBox.Clear();
            }
            LogWritingCatalog("CATEGORY_CLICK", "selectedType=" + type);
            // Both parts are redrawn so the underline moves to the new category along with the
            // cards.
            RenderWritingCategories(type);
            RenderWritingCards(type);
        }

        private void WritingSearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            ExecuteWritingSearch();
        }

        private void WritingSearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards against TextChanged firing before these named elements have been assigned.
            if (WritingSearchTextBox == null || WritingCategoryGrid == null)
            {
                return;
            }

            ExecuteWritingSearch();
        }

        private void WritingSearchTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            ExecuteWritingSearch();
            // Marks Enter as handled so it is not processed further after the search runs.
            e.Handled = true;
        }

        private void ExecuteWritingSearch()
        {
            // A null box or text counts as an empty search, which restores the category view.
            ApplyWritingSearch(WritingSearchTextBox?.Text?.Trim() ?? string.Empty);
        }

        private void ResetGwWritingTemplateState()
        {
            // No catalog template opens this page, so a template left from the wizard or the form
            // must not lend its prompt id to StartWriting_OnClick.
            _independentWritingTemplate = null;
            ClearWritingInput_OnClick(this, new RoutedEventArgs());
            if (GwWritingInputBox != null)
            {
                GwWritingInputBox.Clear();
            }
            if (WritingResultEditor != null)
            {
                ResetWritingResult();
            }
            UpdateWritingInputCount();
        }

        private void ResetFormWritingTemplateState()
        {
            FormWritingTitleInputBox?.Clear();
            FormWritingKeywordInputBox?.Clear();
            _independentSelectedKeywords.Clear();
            _independentWritingFields.Clear();
            if (FormWritingCreatorFormPanel != null)
            {
                FormWritingCreatorFormPanel.Children.Clear();
            }
            if (FormWritingTitleOptionsItemsControl != null)
            {
                FormWritingTitleOptionsItemsControl.ItemsSource = null;
            }
            if (FormWritingKeywordOptionsItemsControl != null)
            {
                FormWritingKeywordOptionsItemsControl.ItemsSource = null;
            }
            if (FormWritingSelectedKeywordsItemsControl != null)
            {
                FormWritingSelectedKeywordsItemsControl.ItemsSource = _independentSelectedKeywords;
            }
            ResetFormWritingResult();
        }

        private void ResetWritingPagesState()
        {
            ResetGwWritingTemplateState();
            ClearIndependentWritingState();
            ResetFormWritingTemplateState();

            if (WritingWorkspacePanel != null)
            {
                WritingWorkspacePanel.Visibility = Visibility.Collapsed;
            }
            if (WritingFormWorkspacePanel != null)
            {
                WritingFormWorkspacePanel.Visibility = Visibility.Collapsed;
            }
            if (WritingCatalogPanel != null)
            {
                WritingCatalogPanel.Visibility = Visibility.Visible;
            }

            UpdateMainContentScrollingMode();
            UpdateInternalScrollingPageHeight();
        }

        private void ShowWritingCatalog()
        {
            CancelCancellationTokenSource(_writingCancellationTokenSource);
            WritingWorkspacePanel.Visibility = Visibility.Collapsed;
            WritingFormWorkspacePanel.Visibility = Visibility.Collapsed;
            WritingCatalogPanel.Visibility = Visibility.Visible;
            UpdateMainContentScrollingMode();
            UpdateInternalScrollingPageHeight();
            _writingSearchText = string.Empty;
            if (WritingSearchTextBox != null)
            {
                WritingSearchTextBox.Clear();
            }
            var selectedType = !string.IsNullOrWhiteSpace(_selectedWritingCategoryType)
                ? _selectedWritingCategoryType
                : _writingCategories.FirstOrDefault()?.Type ?? string.Empty;
            RenderWritingCategories(selectedType);
            RenderWritingCards(selectedType);
        }

        private void ApplyWritingSearch(string keyword)
        {
            // Any search text jumps the stored category to the first category. For example, with
            // "b" selected, typing "x" sets the type to the first category. Clearing the box then
            // shows the first category, not "b".
            _writingSearchText = keyword.Trim();
            var selectedType = !string.IsNullOrWhiteSpace(_writingSearchText)
                ? _writingCategories.FirstOrDefault()?.Type ?? _selectedWritingCategoryType
                : !string.IsNullOrWhiteSpace(_selectedWritingCategoryType)
                    ? _selectedWritingCategoryType
                    : _writingCategories.FirstOrDefault()?.Type ?? string.Empty;
            _selectedWritingCategoryType = selectedType;
            LogWritingCatalog("SEARCH", "selectedType=" + selectedType + ", keyword=" + _writingSearchText);
            if (WritingCategoryGrid != null)
            {
                // The category strip is hidden during a search because the cards then come from
                // all types.
                WritingCategoryGrid.Visibility = string.IsNullOrWhiteSpace(_writingSearchText) ? Visibility.Visible : Visibility.Collapsed;
            }
            RenderWritingCategories(selectedType);
            RenderWritingCards(selectedType);
        }

        private bool TryOpenWritingTemplateByTitle(string title, string? activeNavOverride)
        {
            // Returns false without changing any state when no template has this title.
            var template = GetHomeWritingTemplate(title);
            if (template == null)
            {
                return false;
            }

            OpenWritingTemplate(template, activeNavOverride);
            return true;
        }

        private void OpenFormWritingWorkspace(WritingTemplateItem template)
        {
            // Any running writing request is cancelled and its source released before the new
            // template's state is set up.
            CancelCancellationTokenSource(_writingCancellationTokenSource);
            _writingCancellationTokenSource?.Dispose();
            _writingCancellationTokenSource = null;

            _independentWritingTemplate = template;
            // A blank template title falls back to a fixed default, used for both title labels
            // below.
            _independentWritingTemplateTitle = string.IsNullOrWhiteSpace(template.Title) ? "普通写作" : template.Title;
            _independentSelectedKeywords.Clear();
            _independentOutlineItems.Clear();
            _independentWritingFields.Clear();

            WritingCatalogPanel.Visibility = Visibility.Collapsed;
            WritingWorkspacePanel.Visibility = Visibility.Collapsed;
            WritingFormWorkspacePanel.Visibility = Visibility.Visible;
            WritingWorkspaceTitleTextBlock.Text = _independentWritingTemplateTitle;
            FormWritingTitleTextBlock.Text = _independentWritingTemplateTitle;

            BuildFormWritingWorkspace(template);
            // Rebinds to the cleared keyword collection, so the control shows the current, empty
            // set.
            FormWritingSelectedKeywordsItemsControl.ItemsSource = _independentSelectedKeywords;
            ResetFormWritingResult();
            UpdateMainContentScrollingMode();
            // Focus goes to the first generated field when the template produced any. Otherwise it
            // goes to the title box with the caret at the end of its text.
            if (FormWritingCreatorFormPanel.Children.Count > 0)
            {
                FocusFormWritingFirstField();
            }
            else
            {
                FormWritingTitleInputBox.Focus();
                FormWritingTitleInputBox.CaretIndex = FormWritingTitleInputBox.Text.Length;
            }
        }
    }
}
