/*
 * Builds the main window's home shortcut buttons and its document-template and material catalogs.
 * Each catalog is first filled from a bundled JSON file found by FindResourceFile. A hard-coded
 * list is used instead when that file is missing, cannot be parsed, or yields no usable category.
 * An API call can later merge remote data into the template items already in the catalog, matching
 * them by title, so the local catalog must be initialized before the merge runs. The category
 * list, the visible `_documentTemplates` list and the loading flags are shared between selection,
 * merging and detail restoring.
 */
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using welvatia.Models;
using welvatia.Services;

namespace welvatia;

public partial class MainWindow
{

    private const string MaterialSearchPlaceholder = "搜索素材";

    private SampleArticleItem? _currentSampleArticle;
    /// <summary>
    /// Template shown in the detail panel; after an API merge, LoadDocumentTemplatesFromApiAsync
    /// looks it up again by title and reopens it.
    /// </summary>
    private DocumentTemplateItem? _currentDocumentTemplate;
    private MaterialResourceItem? _currentMaterialResource;
    /// <summary>
    /// Set only after a non-empty remote result has been merged; once true, both loaders return at
    /// once and no further request is made.
    /// </summary>
    private bool _documentTemplatesLoadedFromApi;
    /// <summary>
    /// True while a request is in flight, so a second call made before the first finishes returns
    /// instead of starting an overlapping fetch.
    /// </summary>
    private bool _documentTemplatesLoadingFromApi;
    /// <summary>
    /// Set after a non-empty material result has been merged into the catalog.
    /// </summary>
    private bool _materialResourcesLoadedFromApi;

    /// <summary>
    /// A blank title uses `fallbackName` unchanged, and only a real title is sanitized. For
    /// example, (null, "模板", ".docx") gives "模板.docx", while ("a/b", …) gives the helper's cleaned
    /// form plus ".docx".
    /// </summary>
    private static string BuildDownloadFileName(string? title, string fallbackName, string extension)
    {
        return (string.IsNullOrWhiteSpace(title) ? fallbackName : SanitizeFileName(title)) + extension;
    }

    /// <summary>
    /// Substitutes "文档" when the helper strips the whole name, so a download file name is never
    /// just an extension.
    /// </summary>
    private static string SanitizeFileName(string? name)
    {
        var cleaned = Utils.DocxExportHelper.SanitizeFileName(name);
        return cleaned.Length == 0 ? "文档" : cleaned;
    }

    /// <summary>
    /// Rebuilds both home grids; call it again whenever the sample or template catalogs change.
    /// </summary>
    private void RefreshHomeDocEntries()
    {
        RefreshHomeSampleEntries();
        RefreshHomeTemplateEntries();
    }

    private void RefreshHomeSampleEntries()
    {
        // Returns without error when the grid has not been created.
        if (HomeSampleGrid == null) return;

        HomeSampleGrid.Children.Clear();

        // Icons cycle through "Group 137" to "Group 147", which is eleven images. With at most
        // eleven entries each gets a distinct icon, and the twelfth would wrap back to 137. "Group
        // 148" is kept for the trailing "更多" button.
        var iconNumber = 137;
        foreach (var category in _sampleCategories.Take(11))
        {
            HomeSampleGrid.Children.Add(CreateHomeDocEntryButton(
                category.Name,
                $"Assets/Home/Group {iconNumber}.png",
                category,
                HomeSampleEntry_OnClick));

            iconNumber = iconNumber >= 147 ? 137 : iconNumber + 1;
        }

        // The "更多" button has a null Tag, so its handler must not expect a category.
        HomeSampleGrid.Children.Add(CreateHomeDocEntryButton("更多", "Assets/Home/Group 148.png", null, MoreExamplesButton_OnClick));
    }

    private void RefreshHomeTemplateEntries()
    {
        if (HomeTemplateGrid == null) return;

        HomeTemplateGrid.Children.Clear();

        // Templates are flattened across categories in catalog order, so the home row shows the
        // first eleven templates overall, not a few from each category.
        var templates = _documentTemplateCategories
            .SelectMany(category => category.Items)
            .Take(11)
            .ToList();

        var iconNumber = 137;
        foreach (var template in templates)
        {
            HomeTemplateGrid.Children.Add(CreateHomeDocEntryButton(
                template.Title,
                $"Assets/Home/Group {iconNumber}.png",
                template,
                HomeTemplateEntry_OnClick));

            iconNumber = iconNumber >= 147 ? 137 : iconNumber + 1;
        }

        HomeTemplateGrid.Children.Add(CreateHomeDocEntryButton("更多", "Assets/Home/Group 148.png", null, MoreTemplatesButton_OnClick));
    }

    /// <summary>
    /// Tag carries the category or template that the click handler reads back from the button.
    /// FindResource throws if "DocItemButtonStyle" is not defined in scope. The relative icon URI
    /// is resolved by WPF against the application's pack base.
    /// </summary>
    private Button CreateHomeDocEntryButton(string title, string iconPath, object? tag, RoutedEventHandler clickHandler)
    {
        var button = new Button
        {
            Style = (Style)FindResource("DocItemButtonStyle"),
            Tag = tag,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += clickHandler;

        var content = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        content.Children.Add(new System.Windows.Controls.Image
        {
            Width = 58,
            Height = 58,
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath, UriKind.Relative))
        });
        // Titles wider than 82 units are trimmed with an ellipsis, so long names cannot widen the
        // grid cell.
        content.Children.Add(new TextBlock
        {
            Text = title,
            Margin = new Thickness(0, 10, 0, 0),
            FontSize = FormatBaseFontSize,
            Foreground = BrushFromHex("#495B77"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            MaxWidth = 82
        });

        button.Content = content;
        return button;
    }

    /// <summary>
    /// Hard-coded sample categories. List order, not Id, decides the display order, which is why Id
    /// 9 appears last.
    /// </summary>
    private static IReadOnlyList<SampleCategoryItem> BuildFallbackSampleCategories()
    {
        return
        [
            new SampleCategoryItem { Id = 10, Name = "承诺书" },
            new SampleCategoryItem { Id = 11, Name = "材料解读" },
            new SampleCategoryItem { Id = 12, Name = "调研报告" },
            new SampleCategoryItem { Id = 13, Name = "领导讲话" },
            new SampleCategoryItem { Id = 14, Name = "自荐信" },
            new SampleCategoryItem { Id = 15, Name = "请示" },
            new SampleCategoryItem { Id = 16, Name = "公告" },
            new SampleCategoryItem { Id = 17, Name = "公报" },
            new SampleCategoryItem { Id = 19, Name = "感谢信" },
            new SampleCategoryItem { Id = 20, Name = "责任书" },
            new SampleCategoryItem { Id = 21, Name = "工作汇报" },
            new SampleCategoryItem { Id = 22, Name = "事迹材料" },
            new SampleCategoryItem { Id = 23, Name = "总结报告" },
            new SampleCategoryItem { Id = 24, Name = "工作计划" },
            new SampleCategoryItem { Id = 25, Name = "思想汇报" },
            new SampleCategoryItem { Id = 26, Name = "竞聘材料" },
            new SampleCategoryItem { Id = 27, Name = "演讲稿" },
            new SampleCategoryItem { Id = 28, Name = "述职报告" },
            new SampleCategoryItem { Id = 29, Name = "致辞" },
            new SampleCategoryItem { Id = 30, Name = "批复" },
            new SampleCategoryItem { Id = 31, Name = "报告" },
            new SampleCategoryItem { Id = 32, Name = "通报" },
            new SampleCategoryItem { Id = 33, Name = "纪要" },
            new SampleCategoryItem { Id = 34, Name = "观后感" },
            new SampleCategoryItem { Id = 35, Name = "工作方案" },
            new SampleCategoryItem { Id = 9, Name = "发言稿" }
        ];
    }

    /// <summary>
    /// Generates ten placeholder articles for any category, all with the same title and text. Ids
    /// are "{category.Id}-{index}", so category 10 gives "10-1" to "10-10", and only the first is
    /// marked selected.
    /// </summary>
    private static IReadOnlyList<SampleArticleItem> BuildFallbackSampleArticles(SampleCategoryItem category)
    {
        var title = $"市政财局局长任职{category.Name}";
        var text = "今天，市人大常委会决定任命我为市财政局局长，这是市人大常委会对我的信任和厚望。我倍感荣幸，深感责任重大。\n\n在新的起点上，我将始终坚持依法履职、勤勉尽责，围绕中心、服务大局，认真落实财政改革发展各项任务。";
        return Enumerable.Range(1, 10)
            .Select(index => new SampleArticleItem
            {
                Id = $"{category.Id}-{index}",
                CategoryName = category.Name,
                Title = title,
                Text = text,
                Html = WebUtility.HtmlEncode(text).Replace("\n", "<br/>"),
                IsSelected = index == 1
            })
            .ToList();
    }

    /// <summary>
    /// Expects {"categories":[{"category":…,"items":[{"name":…,"icon":…}]}]}. Categories without a
    /// name or without an items array are skipped, as are items without a name. Parse errors are
    /// swallowed, and any categories added before the error stay in the catalog.
    /// </summary>
    private void InitializeDocumentTemplateCatalog()
    {
        _documentTemplateCategories.Clear();
        var templatePath = FindResourceFile("template_categories.json");
        if (templatePath != null)
        {
            try
            {
                // Trailing commas are accepted so that hand-edited JSON still parses. A comment in
                // the file would still throw.
                using var document = JsonDocument.Parse(ReadJsonBytes(templatePath), new JsonDocumentOptions
                {
                    AllowTrailingCommas = true
                });
                if (document.RootElement.TryGetProperty("categories", out var categories)
                    && categories.ValueKind == JsonValueKind.Array)
                {
                    foreach (var categoryElement in categories.EnumerateArray())
                    {
                        var categoryName = categoryElement.TryGetProperty("category", out var categoryProp)
                            ? categoryProp.GetString() ?? string.Empty
                            : string.Empty;
                        if (string.IsNullOrWhiteSpace(categoryName)) continue;
                        if (!categoryElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) continue;

                        var category = new DocumentTemplateCategoryItem { Name = categoryName };
                        foreach (var itemElement in items.EnumerateArray())
                        {
                            var title = itemElement.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty;
                            if (string.IsNullOrWhiteSpace(title)) continue;

                            // Ids combine category and title, e.g. "法定公文模版-通知". The download URL
                            // is derived from the title alone, so the same title in two categories
                            // maps to the same URL.
                            category.Items.Add(new DocumentTemplateItem
                            {
                                Id = $"{categoryName}-{title}",
                                Title = title,
                                CategoryName = categoryName,
                                Icon = itemElement.TryGetProperty("icon", out var iconProp) ? iconProp.GetString() ?? string.Empty : string.Empty,
                                DownloadUrl = DocumentTemplateService.BuildDownloadUrl(title)
                            });
                        }

                        // Categories whose items were all skipped are dropped, so every stored
                        // category has at least one item.
                        if (category.Items.Count > 0)
                            _documentTemplateCategories.Add(category);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // The fallback is used only when nothing at all was added. A partially parsed file is kept
        // as is.
        if (_documentTemplateCategories.Count == 0)
        {
            _documentTemplateCategories.AddRange(BuildFallbackDocumentTemplateCategories());
        }

        // Selects the first category and shows the list view. This also fills
        // `_documentTemplates`, which the home row and detail restore rely on.
        if (_documentTemplateCategories.Count > 0)
        {
            _documentTemplateCategories[0].IsSelected = true;
            SelectDocumentTemplateCategory(_documentTemplateCategories[0].Name, true);
        }
    }

    /// <summary>
    /// An empty remote result leaves the loaded flag false, so a later call fetches again.
    /// Exceptions are swallowed, and the finally block always clears the in-progress flag and hides
    /// the loading text.
    /// </summary>
    private async Task LoadDocumentTemplatesFromApiAsync()
    {
        if (_documentTemplatesLoadedFromApi || _documentTemplatesLoadingFromApi) return;

        _documentTemplatesLoadingFromApi = true;
        TemplateLoadingText.Visibility = Visibility.Visible;
        try
        {
            var remoteTemplates = await _documentTemplateService.GetTemplatesAsync();

            if (remoteTemplates.Count > 0)
            {
                // The detail state is captured before the merge and category reselection, because
                // reselecting with showList true would hide the detail panel.
                var restoreDetail = TemplateDetailPanel.Visibility == Visibility.Visible && _currentDocumentTemplate != null;
                var currentTemplateTitle = _currentDocumentTemplate?.Title;

                MergeDocumentTemplates(remoteTemplates);
                _documentTemplatesLoadedFromApi = true;
                RefreshHomeTemplateEntries();

                var targetCategory = _documentTemplateCategories.FirstOrDefault(item => item.IsSelected)
                    ?? _documentTemplateCategories.FirstOrDefault();
                if (targetCategory != null)
                    SelectDocumentTemplateCategory(targetCategory.Name, !restoreDetail);

                if (restoreDetail && !string.IsNullOrWhiteSpace(currentTemplateTitle))
                {
                    // Looks in the rebuilt `_documentTemplates` by case-insensitive title. If
                    // there is no match, it reopens the previously held object, which the merge
                    // may already have updated in place.
                    var template = _documentTemplates.FirstOrDefault(item =>
                            string.Equals(item.Title, currentTemplateTitle, StringComparison.OrdinalIgnoreCase))
                        ?? _currentDocumentTemplate!;
                    OpenDocumentTemplateDetail(template);
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _documentTemplatesLoadingFromApi = false;
            TemplateLoadingText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Starts the load without awaiting it. The fetch's exceptions are caught inside the load
    /// method, so the discarded task does not surface them.
    /// </summary>
    private void StartDocumentTemplateApiPreload()
    {
        if (_documentTemplatesLoadedFromApi || _documentTemplatesLoadingFromApi)
            return;

        _ = LoadDocumentTemplatesFromApiAsync();
    }

    /// <summary>
    /// Only updates templates already in the local catalog; remote templates whose title matches no
    /// local item are ignored. Duplicate remote titles are grouped case-insensitively and the first
    /// one wins, and a null title is keyed as "".
    /// </summary>
    private void MergeDocumentTemplates(IReadOnlyList<DocumentTemplateItem> remoteTemplates)
    {
        var remoteByTitle = remoteTemplates
            .GroupBy(item => item.Title ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var category in _documentTemplateCategories)
        foreach (var localTemplate in category.Items)
        {
            if (!remoteByTitle.TryGetValue(localTemplate.Title, out var remoteTemplate))
                continue;

                // Id, Icon and DownloadUrl keep their local value when the remote one is blank.
                // For example, a remote "通知" with an empty Icon keeps the local icon.
                localTemplate.Id = string.IsNullOrWhiteSpace(remoteTemplate.Id) ? localTemplate.Id : remoteTemplate.Id;
                // Type, Sample and PreviewImages are always overwritten with the remote values,
                // even when those are empty.
                localTemplate.Type = remoteTemplate.Type;
                localTemplate.Icon = string.IsNullOrWhiteSpace(remoteTemplate.Icon) ? localTemplate.Icon : remoteTemplate.Icon;
                localTemplate.Sample = remoteTemplate.Sample;
                localTemplate.DownloadUrl = string.IsNullOrWhiteSpace(remoteTemplate.DownloadUrl) ? localTemplate.DownloadUrl : remoteTemplate.DownloadUrl;                
                localTemplate.PreviewImages = remoteTemplate.PreviewImages;
        }
    }    

    /// <summary>
    /// Category names match case-insensitively. With no match, no category is selected, the
    /// template list is empty and the empty state is shown.
    /// </summary>
    private void SelectDocumentTemplateCategory(string categoryName, bool showList = true)
    {
        foreach (var category in _documentTemplateCategories)
            category.IsSelected = string.Equals(category.Name, categoryName, StringComparison.OrdinalIgnoreCase);

        RefreshDocumentTemplateCategoryItems();
        
        _documentTemplates.Clear();
        var selectedCategory = _documentTemplateCategories.FirstOrDefault(item => item.IsSelected);
        if (selectedCategory != null)
            _documentTemplates.AddRange(selectedCategory.Items);
        if (_documentTemplates.Count > 0)
            _documentTemplates[0].IsSelected = true;

        // The ItemsSource is reset to null before being reassigned because the list sends no
        // change notifications. Assigning the same instance again would not refresh the view.
        DocumentTemplateItemsControl.ItemsSource = null;
        DocumentTemplateItemsControl.ItemsSource = _documentTemplates;

        TemplateEmptyState.Visibility = _documentTemplates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // When showList is false, panel visibility is left alone so that an open detail view
        // survives the refresh.
        if (showList)
        {
            TemplateDetailPanel.Visibility = Visibility.Collapsed;
            TemplateListPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Binds new objects carrying only Name and IsSelected, so the category bar gets fresh
    /// instances each time. Those copies have empty Items and must not be used as catalog entries.
    /// </summary>
    private void RefreshDocumentTemplateCategoryItems()
    {
        DocumentTemplateCategoryItemsControl.ItemsSource = null;
        DocumentTemplateCategoryItemsControl.ItemsSource = _documentTemplateCategories
            .Select(item => new DocumentTemplateCategoryItem
            {
                Name = item.Name,
                IsSelected = item.IsSelected
            })
            .ToList();
    }

    /// <summary>
    /// Two built-in categories, used only when the JSON file produced none.
    /// </summary>
    private static IReadOnlyList<DocumentTemplateCategoryItem> BuildFallbackDocumentTemplateCategories()
    {
        return
        [
            new DocumentTemplateCategoryItem
            {
                Name = "法定公文模版",
                Items =
                [
                    CreateFallbackDocumentTemplate("法定公文模版", "命令"),
                    CreateFallbackDocumentTemplate("法定公文模版", "议案"),
                    CreateFallbackDocumentTemplate("法定公文模版", "公报"),
                    CreateFallbackDocumentTemplate("法定公文模版", "纪要"),
                    CreateFallbackDocumentTemplate("法定公文模版", "公告"),
                    CreateFallbackDocumentTemplate("法定公文模版", "通知"),
                    CreateFallbackDocumentTemplate("法定公文模版", "意见"),
                    CreateFallbackDocumentTemplate("法定公文模版", "通告"),
                    CreateFallbackDocumentTemplate("法定公文模版", "通报"),
                    CreateFallbackDocumentTemplate("法定公文模版", "报告"),
                    CreateFallbackDocumentTemplate("法定公文模版", "请示"),
                    CreateFallbackDocumentTemplate("法定公文模版", "批复"),
                    CreateFallbackDocumentTemplate("法定公文模版", "函"),
                    CreateFallbackDocumentTemplate("法定公文模版", "决议"),
                    CreateFallbackDocumentTemplate("法定公文模版", "决定")
                ]
            },
            new DocumentTemplateCategoryItem
            {
                Name = "规范公文模版",
                Items =
                [
                    CreateFallbackDocumentTemplate("规范公文模版", "条例"),
                    CreateFallbackDocumentTemplate("规范公文模版", "规定"),
                    CreateFallbackDocumentTemplate("规范公文模版", "办法"),
                    CreateFallbackDocumentTemplate("规范公文模版", "章程"),
                    CreateFallbackDocumentTemplate("规范公文模版", "守则"),
                    CreateFallbackDocumentTemplate("规范公文模版", "细则"),
                    CreateFallbackDocumentTemplate("规范公文模版", "启事"),
                    CreateFallbackDocumentTemplate("规范公文模版", "声明"),
                    CreateFallbackDocumentTemplate("规范公文模版", "公示"),
                    CreateFallbackDocumentTemplate("规范公文模版", "安排"),
                    CreateFallbackDocumentTemplate("规范公文模版", "规划"),
                    CreateFallbackDocumentTemplate("规范公文模版", "计划"),
                    CreateFallbackDocumentTemplate("规范公文模版", "总结")
                ]
            }
        ];
    }

    /// <summary>
    /// Fallback items have no Icon; a later API merge may supply one.
    /// </summary>
    private static DocumentTemplateItem CreateFallbackDocumentTemplate(string categoryName, string title)
    {
        return new DocumentTemplateItem
        {
            Id = $"{categoryName}-{title}",
            Title = title,
            CategoryName = categoryName,
            DownloadUrl = DocumentTemplateService.BuildDownloadUrl(title)
        };
    }

    /// <summary>
    /// Follows the same JSON shape and skip rules as the template catalog. Material items carry no
    /// Id or download URL, and parse errors likewise keep any categories added before the error.
    /// </summary>
    private void InitializeMaterialResourceCatalog()
    {
        _materialResourceCategories.Clear();
        var resourcePath = FindResourceFile("material_resources.json");
        if (resourcePath != null)
        {
            try
            {
                using var document = JsonDocument.Parse(ReadJsonBytes(resourcePath), new JsonDocumentOptions { AllowTrailingCommas = true });
                if (document.RootElement.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.Array)
                {
                    foreach (var categoryElement in categories.EnumerateArray())
                    {
                        var categoryName = categoryElement.TryGetProperty("category", out var categoryProp) ? categoryProp.GetString() ?? string.Empty : string.Empty;
                        if (string.IsNullOrWhiteSpace(categoryName)) continue;
                        if (!categoryElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) continue;
                        var category = new MaterialResourceCategoryItem { Name = categoryName };
                        foreach (var itemElement in items.EnumerateArray())
                        {
                            var title = itemElement.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty;
                            if (string.IsNullOrWhiteSpace(title)) continue;
                            category.Items.Add(new MaterialResourceItem
                            {
                                Title = title,
                                Icon = itemElement.TryGetProperty("icon", out var iconProp) ? iconProp.GetString() ?? string.Empty : string.Empty,
                                CategoryName = categoryName
                            });
                        }
                        if (category.Items.Count > 0) _materialResourceCategories.Add(category);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // The built-in material list is used only when the file yielded no category at all.
        if (_materialResourceCategories.Count == 0)
        {
            _materialResourceCategories.AddRange(BuildFallbackMaterialResourceCategories());
        }

        if (_materialResourceCategories.Count > 0)
        {
            _materialResourceCategories[0].IsSelected = true;
            SelectMaterialResourceCategory(_materialResourceCategories[0].Name);
        }
    }

    /// <summary>
    /// Every call fetches again. Only a non-empty result is merged and refreshes the visible items,
    /// and an empty result or an exception leaves the catalog unchanged.
    /// </summary>
    private async Task LoadMaterialResourcesFromApiAsync()
    {
        MaterialLoadingText.Visibility = Visibility.Visible;
        try
        {
            var remote = await _materialResourceService.GetCategoriesAsync();
            if (remote.Count > 0)
            {
                MergeMaterialResourceCategories(remote);
                _materialResourcesLoadedFromApi = true;
                RefreshMaterialResourceItems();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs in the finally block so the loading text is hidden even when the fetch throws.
            MaterialLoadingText.Visibility = Visibility.Collapsed;
        }
    }
}
