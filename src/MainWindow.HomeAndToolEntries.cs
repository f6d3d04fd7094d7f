/*
 * Sets up the main window and routes clicks from the title bar, the home page and the tools page
 * to the right page. The constructor pairs navigation keys with buttons, labels, icons and page
 * panels, applies the saved user session, and queues VIP, guest-binding and sample-loading work at
 * Loaded priority so it runs after the window has loaded. Most entry handlers read a string or
 * item from the clicked button's Tag, reset the target tool's workspace, then call
 * SetActivePrimaryNav with a page key and, optionally, the navigation key to highlight.
 * _functionReturnPageKey and _toolResultReturnPageKey record where back actions should return. The
 * five generation cancellation sources are cancelled together when the window closes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.Versioning;
using System.Text.Json;
using welvatia.Services;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DatePicker = System.Windows.Controls.DatePicker;
using RadioButton = System.Windows.Controls.RadioButton;
using Image = System.Windows.Controls.Image;
using System.Threading;
using welvatia.Models;


namespace welvatia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field names are matched case-insensitively, so "Title" and "title" find the same
        /// TextBox.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Controls.TextBox> _independentWritingFields = new(StringComparer.OrdinalIgnoreCase);
        private readonly ObservableCollection<string> _independentSelectedKeywords = new();
        private readonly ObservableCollection<IndependentOutlineItem> _independentOutlineItems = new();
        private string _independentWritingTemplateTitle = string.Empty;
        /// <summary>
        /// The independent-writing wizard starts at step 1; 1 is the first step, not 0.
        /// </summary>
        private int _independentWritingStep = 1;

        private string _selectedSavedWorksCategory = SavedWorksAllCategory;
        private string _savedWorkResultCategory = "作品";
        private readonly SavedWorkRepository _savedWorkRepository = new();
        /// <summary>
        /// Keys are compared ordinally (case-sensitive), and each value is a UTC time, so times
        /// stay comparable across time-zone and daylight-saving changes.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastResultMetaRefreshUtc = new(StringComparer.Ordinal);
        /// <summary>
        /// Both collections are keyed by the editor instance itself, so each RichTextBox gets its
        /// own timestamp and pending flag.
        /// </summary>
        private readonly Dictionary<RichTextBox, DateTime> _lastEditorScrollUtc = new();
        private readonly HashSet<RichTextBox> _pendingScrollEditors = new();
        private readonly GwWritingStreamService _gwWritingStreamService = new();
        private readonly AipptStreamService _aipptStreamService = new();
        private readonly UserRightsService _userRightsService = new();
        private readonly LoginService _loginService = new();
        private readonly SampleArticleService _sampleArticleService = new();
        private readonly DocumentTemplateService _documentTemplateService = new();
        private readonly MaterialResourceService _materialResourceService = new();
        private readonly VoiceToTextService _voiceToTextService = new();
        private readonly KeywordExtractionService _keywordExtractionService = new();
        private readonly FormatConversionService _formatConversionService = new();
        private readonly List<WritingCategoryItem> _writingCategories = new();
        private readonly List<WritingTemplateItem> _writingTemplates = new();
        private readonly List<SampleCategoryItem> _sampleCategories = new();
        private readonly List<SampleArticleItem> _sampleArticles = new();
        private readonly List<DocumentTemplateCategoryItem> _documentTemplateCategories = new();
        private readonly List<DocumentTemplateItem> _documentTemplates = new();
        private readonly List<MaterialResourceCategoryItem> _materialResourceCategories = new();
        private readonly List<MaterialResourceItem> _materialResources = new();
        private string _selectedVoiceAudioPath = string.Empty;
        private string _selectedCopyExtractMediaPath = string.Empty;
        private string _selectedFormatConvertFilePath = string.Empty;
        private string _formatConvertResultUrl = string.Empty;
        private string _selectedVideoOutputFormat = "MP4";
        /// <summary>
        /// Return targets for back actions: tool results go back to "Tools" by default, and
        /// function pages go back to "Home" unless an entry handler overrides this before
        /// navigating.
        /// </summary>
        private string _toolResultReturnPageKey = "Tools";
        private string _functionReturnPageKey = "Home";
        private string _materialSearchText = string.Empty;
        private string _writingSearchText = string.Empty;
        private string _selectedWritingCategoryType = string.Empty;
        /// <summary>
        /// Loaded during field initialisation, which runs before the constructor body, so
        /// _userSession is ready when ApplyUserSession and the GuestId checks run.
        /// </summary>
        private UserSession _userSession = UserSession.Load();
        private string _aipptOutlineId = string.Empty;
        private string _aipptPptName = string.Empty;
        private readonly List<PptOutlineChunk> _aipptOutlineChunks = new();
        private readonly List<AipptTemplateItem> _aipptAllTemplates = new();
        private readonly List<AipptTemplateCategoryItem> _aipptTemplateCategories = new();
        /// <summary>
        /// Holds one entry per CancellationTokenSource without keeping that source alive; when a
        /// source is collected, its entry goes with it.
        /// </summary>
        private readonly ConditionalWeakTable<CancellationTokenSource, object> _userCancelledSources = new();
        private string _selectedAipptTemplateCategoryCode = string.Empty;
        /// <summary>
        /// MinValue means no refresh has happened yet; the constructor stamps the current UTC time
        /// right after applying the session.
        /// </summary>
        private DateTime _lastVipStatusRefreshUtc = DateTime.MinValue;

        public MainWindow()
        {
            // Must run first, because every named XAML element used below (nav buttons, page
            // panels, text blocks) is null until InitializeComponent has built the tree.
            InitializeComponent();
            welvatia.Utils.MaximizeWorkAreaHelper.Attach(this);
            TrackUserInputTimestamp();
            AboutUsVersionText.Text = $"当前版本：{AppVersion}";

            // The five maps below use the same keys, so one key such as "Tools" finds its button,
            // label, icon element, default icon path and selected icon path; a new nav entry needs
            // a matching key in all five.
            _primaryNavButtons = new Dictionary<string, Button>
            {
                ["Home"] = HomeNavButton,
                [SavedWorksWritingCategory] = WritingNavButton,
                ["Example"] = ExampleNavButton,
                ["Template"] = TemplateNavButton,
                ["Material"] = MaterialNavButton,
                ["Tools"] = ToolsNavButton,
                ["Works"] = WorksNavButton
            };
            _primaryNavTexts = new Dictionary<string, System.Windows.Controls.TextBlock>
            {
                ["Home"] = HomeNavText,
                [SavedWorksWritingCategory] = WritingNavText,
                ["Example"] = ExampleNavText,
                ["Template"] = TemplateNavText,
                ["Material"] = MaterialNavText,
                ["Tools"] = ToolsNavText,
                ["Works"] = WorksNavText
            };
            _primaryNavIcons = new Dictionary<string, Image>
            {
                ["Home"] = HomeNavIcon,
                [SavedWorksWritingCategory] = WritingNavIcon,
                ["Example"] = ExampleNavIcon,
                ["Template"] = TemplateNavIcon,
                ["Material"] = MaterialNavIcon,
                ["Tools"] = ToolsNavIcon,
                ["Works"] = WorksNavIcon
            };
            _primaryNavDefaultIcons = new Dictionary<string, string>
            {
                ["Home"] = "Assets/Home/home_icon.png",
                [SavedWorksWritingCategory] = "Assets/Home/writing_icon.png",
                ["Example"] = "Assets/Home/sample_icon.png",
                ["Template"] = "Assets/Home/template_icon.png",
                ["Material"] = "Assets/Home/assets_icon.png",
                ["Tools"] = "Assets/Home/tool_icon.png",
                ["Works"] = "Assets/Home/work_icon.png",
            };
            _primaryNavSelectedIcons = new Dictionary<string, string>
            {
                ["Home"] = "Assets/Home/home_icon_sel.png",
                [SavedWorksWritingCategory] = "Assets/Home/writing_icon_sel.png",
                ["Example"] = "Assets/Home/sample_icon_sel.png",
                ["Template"] = "Assets/Home/template_icon_sel.png",
                ["Material"] = "Assets/Home/assets_icon_sel.png",
                ["Tools"] = "Assets/Home/tool_icon_sel.png",
                ["Works"] = "Assets/Home/work_icon_sel.png"
            };

            // Page keys are a superset of the nav keys: sub-pages such as "GwWriting",
            // "ToolResult" or "FormatConvert" have panels but no nav button, which is why many
            // calls pass a second key naming the nav entry to highlight.
            _pagePanels = new Dictionary<string, System.Windows.FrameworkElement>
            {
                ["Home"] = HomePagePanel,
                ["GwWritingIntro"] = GwWritingIntroPagePanel,
                ["GwWriting"] = GwWritingPagePanel,
                ["Aippt"] = AipptPagePanel,
                ["AipptTemplateList"] = AipptTemplateListPagePanel,
                ["DocumentPolish"] = DocumentPolishPagePanel,
                ["Imitation"] = ImitationPagePanel,
                [SavedWorksWritingCategory] = WritingPagePanel,
                ["Example"] = ExamplePagePanel,
                ["Template"] = TemplatePagePanel,
                ["Material"] = MaterialPagePanel,
                ["Tools"] = ToolsPagePanel,
                ["VoiceToText"] = VoiceToTextPagePanel,
                ["KeywordExtract"] = KeywordExtractPagePanel,
                ["CopyExtract"] = CopyExtractPagePanel,
                ["FormatConvert"] = FormatConvertPagePanel,
                ["ToolResult"] = ToolResultPagePanel,
                ["SavedWorkResult"] = SavedWorkResultPagePanel,
                ["Works"] = WorksPagePanel
            };

            ApplyUserSession();
            // Recorded immediately after applying the session, so the startup refresh requests
            // below are measured from the moment the window was built.
            _lastVipStatusRefreshUtc = DateTime.UtcNow;

            // 华为渠道: 自动绑定/查询 VIP
            if (string.Equals(ApiContext.ChannelKey, "huawei", StringComparison.OrdinalIgnoreCase)
                && _userSession.GuestId > 0)
            {
                // Loaded priority defers this until the window has loaded, so the constructor
                // never waits on the network; the binding task's result is discarded and its
                // exceptions are not observed here.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    RequestVipStatusRefresh(force: true);
                    _ = EnsureHuaweiGuestIsBound();
                });
            }
            else if (_userSession.GuestId > 0)
            {
                // Guests with a positive id outside the Huawei channel go through
                // EnsureGuestVipBindingOnStartup instead of the forced refresh used in the other
                // two branches.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(EnsureGuestVipBindingOnStartup));
            }
            else
            {
                // With no guest id (GuestId of zero or less), nothing is bound and only a forced
                // VIP status refresh is queued.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    RequestVipStatusRefresh(force: true);
                });
            }

            // 启动时预加载会员商品列表(后台进行)
            _ = VipService.PreloadProductsAsync();

            // fetch server-side gray control flags
            _ = GrayControlService.RefreshAsync();
            // Called after all five navigation maps and the page-panel map are filled, so the
            // first page shown is Home with the Sample document tab.
            SetActivePrimaryNav("Home");
            SetHomeDocTab("Sample");
            InitializeWritingCatalog();
            InitializeSampleCatalog();
            if (_sampleCategories.Count > 0)
            {
                // The first category is copied into a local before queueing, so the deferred
                // lambda loads this item even if _sampleCategories changes before Loaded fires.
                var initialSampleCategory = _sampleCategories[0];
                // Wrapping an async lambda in Action makes it async void: the dispatcher does not
                // await it, and exceptions from LoadSampleArticlesAsync are not caught here.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(async () =>
                {
                    await LoadSampleArticlesAsync(initialSampleCategory);
                }));
            }
            InitializeDocumentTemplateCatalog();
            InitializeMaterialResourceCatalog();
            RefreshHomeDocEntries();
            InitializeWritingEditor();
            InitializePolishEditor();
            UpdateWritingInputCount();
            UpdatePolishInputCount();
            UpdateAipptThemeCount();
            InitializeAipptTemplateCategories();
            RenderAipptTemplateCategories();
            // Resizing the window, resizing the scroll viewer, and maximising or restoring all
            // schedule the same internal page-height update.
            SizeChanged += (_, _) => ScheduleInternalScrollingPageHeightUpdate();
            MainContentScrollViewer.SizeChanged += (_, _) => ScheduleInternalScrollingPageHeightUpdate();
            StateChanged += (_, _) => ScheduleInternalScrollingPageHeightUpdate();
        }

        /// <summary>
        /// A double click toggles between maximised and normal and returns early; otherwise
        /// DragMove starts a drag, which is only valid while the left button is held down, as it is
        /// during this event.
        /// </summary>
        private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleWindowState();
                return;
            }

            DragMove();
        }

        private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            ToggleWindowState();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancels the writing, AIPPT, voice, imitation and copy-extract operations before
            // Close, so streaming work started by this window is told to stop as it shuts down.
            CancelCancellationTokenSource(_writingCancellationTokenSource);
            CancelCancellationTokenSource(_aipptCancellationTokenSource);
            CancelCancellationTokenSource(_voiceToTextCancellationTokenSource);
            CancelCancellationTokenSource(_imitationCancellationTokenSource);
            CancelCancellationTokenSource(_copyExtractCancellationTokenSource);
            Close();
        }

        private void MiniProgramDownloadEntry_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 每次进入重置 IsOpen，确保二维码切换后能刷新显示
            MiniProgramDownloadPopup.IsOpen = false;
            MiniProgramDownloadPopup.IsOpen = true;
        }

        private void MiniProgramDownloadEntry_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MiniProgramDownloadPopup.IsOpen = false;
        }

        private void AppDownloadEntry_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 每次进入重置 IsOpen，确保二维码切换后能刷新显示
            AppDownloadPopup.IsOpen = false;
            AppDownloadPopup.IsOpen = true;
        }

        private void AppDownloadEntry_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            AppDownloadPopup.IsOpen = false;
        }

        private void ContactServiceEntry_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ShowContactServicePopup();
        }

        private void ContactServiceEntry_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowContactServicePopup();
        }

        private void ContactServiceEntry_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ContactServicePopup.IsOpen = false;
        }

        /// <summary>
        /// Closing and reopening forces the popup to show again even if it was already open. A
        /// cached QR bitmap is reused at once; otherwise the popup opens empty and a download fills
        /// it in.
        /// </summary>
        private void ShowContactServicePopup()
        {
            ContactServicePopup.IsOpen = false;
            ContactServicePopup.IsOpen = true;

            if (_cachedContactServiceQrImage != null)
            {
                ContactServiceQrImage.Source = _cachedContactServiceQrImage;
                return;
            }

            _ = LoadContactServiceQrAsync();
        }

        /// <summary>
        /// Downloads the contact QR image once and caches it. An empty response or any exception
        /// leaves the cache null, so the next hover tries again, and errors never reach the user.
        /// </summary>
        private async System.Threading.Tasks.Task LoadContactServiceQrAsync()
        {
            try
            {
                var bytes = await ContactServiceQrHttpClient.GetByteArrayAsync(ContactServiceQrUrl);
                if (bytes.Length == 0) return;

                BitmapImage image;
                using (var ms = new MemoryStream(bytes))
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, which is why the
                    // MemoryStream can be disposed straight after the using block without breaking
                    // the image.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                }
                // Freezing makes the bitmap read-only, so it can be cached and assigned again on
                // later hovers.
                image.Freeze();

                // The await resumes on the UI thread it was started from, so setting the cache and
                // the Image.Source here happens on the dispatcher thread.
                _cachedContactServiceQrImage = image;
                ContactServiceQrImage.Source = image;
            }
            catch
            {
                // silently fail
            }
        }

        /// <summary>
        /// The button's Tag is the navigation key. Clicks with no string Tag, stale clicks, and
        /// clicks where ConfirmLeaveWhileGenerating returns true (meaning stay on the page) all
        /// return without navigating.
        /// </summary>
        private void PrimaryNavButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string category })
            {
                return;
            }

            if (IsStaleNavigationClick())
            {
                return;
            }

            if (ConfirmLeaveWhileGenerating("正在生成中，离开将中断当前生成。确定要离开吗？"))
            {
                return;
            }

            SetActivePrimaryNav(category);
        }

        private void HomeDocTabButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string tabKey })
            {
                return;
            }

            SetHomeDocTab(tabKey);
        }

        /// <summary>
        /// Clears any previously chosen official-document template first, so the writing page opens
        /// blank, with the writing nav entry highlighted.
        /// </summary>
        private void OpenGwWritingPage_OnClick(object sender, RoutedEventArgs e)
        {
            ResetGwWritingTemplateState();
            SetActivePrimaryNav("GwWriting", SavedWorksWritingCategory);
        }

        /// <summary>
        /// Navigates to the writing page first; only when the Tag holds a WritingTemplateItem is
        /// that template opened, with the writing nav kept as its highlight.
        /// </summary>
        private void OpenWritingPage_OnClick(object sender, RoutedEventArgs e)
        {
            SetActivePrimaryNav(SavedWorksWritingCategory);
            if (sender is Button { Tag: WritingTemplateItem item })
            {
                OpenWritingTemplate(item, SavedWorksWritingCategory);
            }
        }

        private void HomeWritingEntry_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string title })
            {
                return;
            }

            OpenHomeWritingEntry(title);
        }

        /// <summary>
        /// Maps a home-card title to an action; several pairs of titles share one branch. The
        /// polish-tool branches set the return key to "Home" and call ConfigurePolishTool before
        /// navigating, so the page opens in the chosen mode (Proofread, Polish or Rewrite).
        /// </summary>
        private void OpenHomeWritingEntry(string title)
        {
            switch (title)
            {
                case OfficialDocumentWritingCategory:
                case "公文写作":
                    _functionReturnPageKey = "Home";
                    ResetGwWritingTemplateState();
                    SetActivePrimaryNav("GwWriting", "Home");
                    break;
                case "智能校对":
                case "公文校对":
                    _functionReturnPageKey = "Home";
                    ConfigurePolishTool(PolishToolMode.Proofread);
                    SetActivePrimaryNav("DocumentPolish", "Home");
                    break;
                case "AI公文润色":
                case "公文润色":
                    _functionReturnPageKey = "Home";
                    ConfigurePolishTool(PolishToolMode.Polish);
                    SetActivePrimaryNav("DocumentPolish", "Home");
                    break;
                case "公文改写":
                    _functionReturnPageKey = "Home";
                    ConfigurePolishTool(PolishToolMode.Rewrite);
                    SetActivePrimaryNav("DocumentPolish", "Home");
                    break;
                // OpenImitationTool sets _functionReturnPageKey itself from its argument, so this
                // branch does not set it here.
                case "文风仿写":
                    OpenImitationTool("Home");
                    break;
                case "智能翻译":
                    System.Windows.MessageBox.Show($"{title}功能正在接入中。", "文书写作");
                    break;
                // For "会议纪要", the template "润色会议纪要" is tried first, then a template titled "会议纪要".
                // If neither exists, the writing catalog opens filtered by the search text "会议纪要".
                case "会议纪要":
                    if (TryOpenWritingTemplateByTitle("润色会议纪要", "Home"))
                    {
                        break;
                    }

                    if (TryOpenWritingTemplateByTitle(title, "Home"))
                    {
                        break;
                    }

                    SetActivePrimaryNav(SavedWorksWritingCategory, "Home");
                    ApplyWritingSearch(title);
                    break;
                case "文稿排版":
                    // The document-formatting card reuses the format converter and always opens it
                    // on the "Word转PDF" scene.
                    OpenDocumentFormatConvertTool("Word转PDF");
                    break;
                case "更多功能":
                    // Unlike the other home branches, this one highlights "Tools" rather than
                    // "Home", because the target is a primary page.
                    SetActivePrimaryNav("Tools", "Tools");
                    break;
                case "更多工具":
                case "公文助手":
                    SetActivePrimaryNav(SavedWorksWritingCategory, "Home");
                    ShowWritingCatalog();
                    break;
                // Any other title is treated as a writing template name, with the same search
                // fallback as the meeting-minutes branch but without its first lookup.
                default:
                    if (TryOpenWritingTemplateByTitle(title, "Home"))
                    {
                        break;
                    }

                    SetActivePrimaryNav(SavedWorksWritingCategory, "Home");
                    ApplyWritingSearch(title);
                    break;
            }
        }

        private void OpenGwWritingFromHome_OnClick(object sender, RoutedEventArgs e)
        {
            _functionReturnPageKey = "Home";
            ResetGwWritingTemplateState();
            SetActivePrimaryNav("GwWriting", "Home");
        }

        private void OpenDocumentPolishFromHome_OnClick(object sender, RoutedEventArgs e)
        {
            _functionReturnPageKey = "Home";
            ConfigurePolishTool(PolishToolMode.Polish);
            SetActivePrimaryNav("DocumentPolish", "Home");
        }

        /// <summary>
        /// The workspace is reset before navigating, and the create view is shown before templates
        /// load, so the page never shows an outline or template left from an earlier session.
        /// </summary>
        private void OpenAipptFromHome_OnClick(object sender, RoutedEventArgs e)
        {
            _functionReturnPageKey = "Home";
            ResetAipptWorkspace();
            SetActivePrimaryNav("Aippt", "Home");
            // 切换到创建页
            ShowAipptCreateView();
            LoadAipptTemplatesAsync(false);
        }

        /// <summary>
        /// Clears every AIPPT input: the theme (the counter is recomputed after clearing), the
        /// presenter, any checked sample radio button, the outline chunks and their displayed
        /// ItemsSource, the outline id, the PPT name and the selected template.
        /// </summary>
        private void ResetAipptWorkspace()
        {
            AipptThemeInputBox.Clear();
            UpdateAipptThemeCount();
            AipptPresenterTextBox.Clear();
            foreach (var child in AipptSampleRadioPanel.Children)
            {
                if (child is RadioButton rb)
                {
                    rb.IsChecked = false;
                }
            }

            _aipptOutlineChunks.Clear();
            AipptOutlineItemsControl.ItemsSource = null;
            _aipptOutlineId = string.Empty;
            _aipptPptName = string.Empty;
            _selectedAipptTemplate = null;
        }

        /// <summary>
        /// The tools page passes the card title as the Tag. Polish-mode tools set the return key to
        /// "Tools". The seven document-conversion titles share one handler, which checks the title
        /// again itself. "工具首页" deliberately does nothing, and unknown titles show a "being
        /// integrated" message.
        /// </summary>
        private void ToolEntry_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string title })
            {
                return;
            }

            switch (title)
            {
                case "录音转文字":
                    OpenVoiceToTextTool();
                    break;
                case "关键词提取":
                    OpenKeywordExtractTool();
                    break;
                case "文案提取":
                    OpenCopyExtractTool();
                    break;
                case "AI润色":
                    _functionReturnPageKey = "Tools";
                    ConfigurePolishTool(PolishToolMode.Polish);
                    SetActivePrimaryNav("DocumentPolish", "Tools");
                    break;
                case "AI改写":
                    _functionReturnPageKey = "Tools";
                    ConfigurePolishTool(PolishToolMode.Rewrite);
                    SetActivePrimaryNav("DocumentPolish", "Tools");
                    break;
                case "AI校对":
                    _functionReturnPageKey = "Tools";
                    ConfigurePolishTool(PolishToolMode.Proofread);
                    SetActivePrimaryNav("DocumentPolish", "Tools");
                    break;
                case "PDF转PPT":
                case "PPT转PDF":
                case "PDF转Word":
                case "Word转PDF":
                case "PDF转图片":
                case "PPT转图片":
                case "PDF转Excel":
                    OpenDocumentFormatConvertTool(title);
                    break;
                case "视频格式转换":
                    OpenVideoFormatConvertTool();
                    break;
                case "发言稿":
                    OpenWritingToolByTitle(title);
                    break;
                case "工具首页":
                    break;
                default:
                    System.Windows.MessageBox.Show($"{title}功能正在接入中。", "工具");
                    break;
            }
        }

        /// <summary>
        /// _toolResultReturnPageKey is set before navigating, so the result page of this conversion
        /// returns to the tools list.
        /// </summary>
        private void OpenVoiceToTextTool()
        {
            VoiceToTextPageTitleText.Text = "录音转文字";
            _toolResultReturnPageKey = "Tools";
            ResetVoiceToTextWorkspace();
            SetActivePrimaryNav("VoiceToText", "Tools");
        }

        private void ResetVoiceToTextWorkspace()
        {
            // Any running transcription is cancelled before the UI is reset, so a late result
            // cannot fill the cleared workspace.
            CancelCancellationTokenSource(_voiceToTextCancellationTokenSource);
            HideVoiceToTextLoading();
            _selectedVoiceAudioPath = string.Empty;
            VoiceAudioFileNameText.Text = string.Empty;
            VoiceAudioEmptyPanel.Visibility = Visibility.Visible;
            VoiceAudioSelectedPanel.Visibility = Visibility.Collapsed;
            VoiceToTextStatusText.Text = string.Empty;
            StartVoiceToTextButton.Content = "开始转换";
            StartVoiceToTextButton.IsEnabled = true;
            ResetVoiceToTextResult();
        }

        private void OpenKeywordExtractTool()
        {
            ResetKeywordExtractWorkspace();
            SetActivePrimaryNav("KeywordExtract", "Tools");
            KeywordExtractInputTextBox.Focus();
        }

        private void ResetKeywordExtractWorkspace()
        {
            HideKeywordExtractLoading();
            KeywordExtractInputTextBox.Clear();
            UpdateKeywordExtractInputState();
            StartKeywordExtractButton.IsEnabled = true;
        }

        /// <summary>
        /// This tool navigates first and then resets; focus is requested last, once the page and
        /// the cleared input box are in place.
        /// </summary>
        private void OpenCopyExtractTool()
        {
            SetActivePrimaryNav("CopyExtract", "Tools");
            ResetCopyExtractWorkspace();
            CopyExtractLinkInputTextBox.Focus();
        }

        private void ResetCopyExtractWorkspace()
        {
            CancelCancellationTokenSource(_copyExtractCancellationTokenSource);
            HideCopyExtractLoading();
            _selectedCopyExtractMediaPath = string.Empty;
            CopyExtractLinkInputTextBox.Clear();
            CopyExtractResultTextBox.Clear();
            // Every reset puts the tool back in short-video mode, whatever mode was used last.
            SetCopyExtractMode(CopyExtractMode.ShortVideo);
            UpdateCopyExtractResultEmptyState();
        }

        private void OpenImitationTool(string activeNavOverride)
        {
            _functionReturnPageKey = activeNavOverride;
            ImitationThemeTextBox.Clear();
            ImitationSourceTextBox.Clear();
            ResetImitationResult();
            UpdateImitationInputState();
            HideImitationLoading();
            SetActivePrimaryNav("Imitation", activeNavOverride);
            ImitationThemeTextBox.Focus();
        }

        /// <summary>
        /// When GetFormatConvertScene returns null for the title, a message is shown and the page
        /// is not opened. Otherwise the scene is stored, the video output format goes back to
        /// "MP4", and the page is set up in document mode (false).
        /// </summary>
        private void OpenDocumentFormatConvertTool(string title)
        {
            var scene = GetFormatConvertScene(title);
            if (scene == null)
            {
                System.Windows.MessageBox.Show($"{title}功能正在接入中。", "工具");
                return;
            }

            _activeDocumentConvertScene = scene;
            _selectedVideoOutputFormat = "MP4";
            ConfigureFormatConvertPage(title, false);
            SetActivePrimaryNav("FormatConvert", "Tools");
        }

        private void OpenVideoFormatConvertTool()
        {
            // A null document scene together with true for the last argument sets the shared page
            // up for video conversion.
            _activeDocumentConvertScene = null;
            _selectedVideoOutputFormat = "MP4";
            ConfigureFormatConvertPage("视频格式转换", true);
            SetActivePrimaryNav("FormatConvert", "Tools");
        }

        private void OpenWritingToolByTitle(string title)
        {
            // The flag is set before the lookup and stays set whether or not a template matching
            // the title is found.
            _returnWritingToolToTools = true;
            if (TryOpenWritingTemplateByTitle(title, "Tools"))
            {
                return;
            }

            System.Windows.MessageBox.Show($"{title}功能正在接入中。", "工具");
        }

        /// <summary>
        /// Stale clicks and a declined leave confirmation stop the return. A blank return key falls
        /// back to "Home", and the key is reset to "Home" after being read, so a later return from
        /// a path that does not set it goes home.
        /// </summary>
        private void BackHomeFromGwWritingIntro_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsStaleNavigationClick()) return;
            if (ConfirmLeaveWhileGenerating("正在生成中，返回将中断当前生成。确定要返回吗？"))
            {
                return;
            }

            var target = string.IsNullOrWhiteSpace(_functionReturnPageKey) ? "Home" : _functionReturnPageKey;
            _functionReturnPageKey = "Home";
            SetActivePrimaryNav(target);
        }

        private void StartGwWritingFromIntro_OnClick(object sender, RoutedEventArgs e)
        {
            ResetGwWritingTemplateState();
            SetActivePrimaryNav("GwWriting", SavedWorksWritingCategory);
        }

        /// <summary>
        /// Loads articles for the selected category, or the first one if none is selected. The load
        /// runs in the background, so the page may appear before its list is filled.
        /// </summary>
        private void MoreExamplesButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetActivePrimaryNav("Example");
            if (_sampleCategories.Count > 0)
            {
                var selected = _sampleCategories.FirstOrDefault(item => item.IsSelected)
                    ?? _sampleCategories[0];
                _ = LoadSampleArticlesAsync(selected);
            }
        }

        /// <summary>
        /// async void so the handler can await the load after switching to the Example page; an
        /// exception from LoadSampleArticlesAsync is not caught here.
        /// </summary>
        private async void HomeSampleEntry_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: SampleCategoryItem category })
            {
                return;
            }

            SetActivePrimaryNav("Example");
            await LoadSampleArticlesAsync(category);
        }

        private void MoreTemplatesButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetActivePrimaryNav("Template");
            _ = LoadDocumentTemplatesFromApiAsync();
        }

        /// <summary>
        /// Needs a DocumentTemplateItem in the Tag. Template titles are matched against the local
        /// list case-insensitively. Whatever the preload outcome, the detail dialog opens for the
        /// clicked item.
        /// </summary>
        private void HomeTemplateEntry_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: DocumentTemplateItem template })
            {
                return;
            }

            SetActivePrimaryNav("Template");

            // 选中模板所在分类，并预加载模板数据
            SelectDocumentTemplateCategory(template.CategoryName, showList: true);
            StartDocumentTemplateApiPreload();

            // 若本地没有该模板，再次选中其分类
            if (!_documentTemplates.Any(item => string.Equals(item.Title, template.Title, StringComparison.OrdinalIgnoreCase)))
            {
                SelectDocumentTemplateCategory(template.CategoryName, showList: true);
            }

            // 只打开详情弹窗
            OpenDocumentTemplateDetail(template);
        }

        private void VipEntry_OnClick(object sender, RoutedEventArgs e)
        {
            OpenVipWindow("101");
        }
    }
}
