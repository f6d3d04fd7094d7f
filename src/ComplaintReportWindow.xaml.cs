/*
 * A WPF dialog where the user describes a complaint, gives contact details, attaches up to three
 * local images and submits them. The window is its own data context and raises change
 * notifications for its text fields, status message and derived flags so bindings refresh.
 * Attached images are kept as path-plus-preview items in an observable collection. On submit, each
 * path is uploaded in order through the report service, and the returned URLs are sent with the
 * trimmed text in one submit call. A submitting flag blocks a second submit and drives the
 * button's enabled state and caption.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

using welvatia.Services;

namespace welvatia
{
    public partial class ComplaintReportWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The cap is checked before the file dialog opens and again when trimming the chosen
        /// files.
        /// </summary>
        private const int MaxImageCount = 3;

        /// <summary>
        /// One service instance serves both the image uploads and the final submit for this window.
        /// </summary>
        private readonly ComplaintReportService complaintReportService =
            new ComplaintReportService();

        private string writing = string.Empty;
        private string contactInformation = string.Empty;
        private string statusMessage = string.Empty;
        private bool isSubmitting;

        public ComplaintReportWindow()
        {
            InitializeComponent();
            Utils.MaximizeWorkAreaHelper.Attach(this);

            Images = new ObservableCollection<ComplaintImageItem>();
            // Bindings resolve against the window's own properties, and Images is assigned first
            // so the first binding pass already sees the collection.
            DataContext = this;
            // Sizing is deferred to Loaded so that the owner's position and size are read when the
            // window is about to show.
            Loaded += ComplaintReportWindow_OnLoaded;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<ComplaintImageItem> Images { get; }

        public string Writing
        {
            get => writing;
            set
            {
                // Skipping equal values avoids raising a notification when a binding writes back
                // the same text.
                if (writing == value)
                {
                    return;
                }

                writing = value;
                OnPropertyChanged();
            }
        }

        public string ContactInformation
        {
            get => contactInformation;
            set
            {
                if (contactInformation == value)
                {
                    return;
                }

                contactInformation = value;
                OnPropertyChanged();
            }
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                if (statusMessage == value)
                {
                    return;
                }

                statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This derived value raises no notification of its own, so RefreshImageState must follow
        /// every change to Images.
        /// </summary>
        public bool CanAddMoreImages => Images.Count < MaxImageCount;

        /// <summary>
        /// Both this and SubmitButtonText depend only on isSubmitting, and only SetSubmitting
        /// announces their change.
        /// </summary>
        public bool IsNotSubmitting => !isSubmitting;

        public string SubmitButtonText =>
            isSubmitting ? "提交中..." : "提交";

        private void AddImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Images.Count >= MaxImageCount)
            {
                StatusMessage = $"最多只能上传 {MaxImageCount} 张图片。";
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "选择问题图片",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Example: with one image attached there are 2 free slots. If four files are chosen,
            // missing files are dropped, duplicates that differ only in case are merged, and the
            // first 2 remaining are added.
            int remainingSlots = MaxImageCount - Images.Count;

            var selectedPaths = dialog.FileNames
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(remainingSlots)
                .ToArray();

            foreach (string path in selectedPaths)
            {
                Images.Add(new ComplaintImageItem(path, LoadImage(path)));
            }

            // The warning compares the raw number of chosen files with the free slots. For
            // example, with 2 free slots and 3 files chosen, it is shown; otherwise any earlier
            // message is cleared.
            StatusMessage =
                dialog.FileNames.Length > remainingSlots
                ? $"已达到最多 {MaxImageCount} 张限制，其余图片未加入。"
                : string.Empty;

            RefreshImageState();
        }

        private void RemoveImageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries its image item, so a click from any other element is
            // ignored.
            if (sender is not FrameworkElement element ||
                element.Tag is not ComplaintImageItem image)
            {
                return;
            }

            Images.Remove(image);
            StatusMessage = string.Empty;

            RefreshImageState();
        }

        private async void SubmitButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This guards against a second click while the awaited uploads are still running.
            if (isSubmitting)
            {
                return;
            }

            StatusMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(Writing))
            {
                StatusMessage = "请输入问题描述。";
                return;
            }

            if (string.IsNullOrWhiteSpace(ContactInformation))
            {
                StatusMessage = "请输入联系方式。";
                return;
            }

            try
            {
                // Setting the flag inside try lets finally reset it even when an upload throws.
                SetSubmitting(true);

                var imageUrls = new List<string>(Images.Count);

                // Uploads run one at a time, so the URLs keep the order of Images, and any failure
                // skips SubmitAsync entirely.
                foreach (var image in Images)
                {
                    imageUrls.Add(await complaintReportService.UploadImageAsync(image.LocalPath));
                }

                await complaintReportService.SubmitAsync(
                    Writing.Trim(),
                    ContactInformation.Trim(),
                    imageUrls);

                MessageBox.Show(
                    this,
                    "投诉举报已提交。",
                    "提交成功",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // A true result tells the caller of ShowDialog that the report was submitted.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The exception's own message is shown, with a generic failure text when that
                // message is blank.
                StatusMessage =
                    string.IsNullOrWhiteSpace(ex.Message)
                        ? "投诉举报提交失败。"
                        : ex.Message;
            }
            finally
            {
                // This runs even after Close, restoring the button state either way.
                SetSubmitting(false);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetSubmitting(bool submitting)
        {
            isSubmitting = submitting;

            OnPropertyChanged(nameof(IsNotSubmitting));
            OnPropertyChanged(nameof(SubmitButtonText));
        }

        private void RefreshImageState()
        {
            OnPropertyChanged(nameof(CanAddMoreImages));
        }

        private void ComplaintReportWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The dialog copies the owner's position and size so it covers the owner. ActualWidth
            // and ActualHeight are 0 before layout, so Width and Height serve as a fallback.
            if (Owner is Window owner)
            {
                Left = owner.Left;
                Top = owner.Top;

                Width =
                    owner.ActualWidth > 0
                        ? owner.ActualWidth
                        : owner.Width;

                Height =
                    owner.ActualHeight > 0
                        ? owner.ActualHeight
                        : owner.Height;
            }
            else if (Owner == null)
            {
                // With no owner, the dialog fills the screen instead.
                WindowState = WindowState.Maximized;
            }
        }

        private static ImageSource LoadImage(string path)
        {
            var bitmap = new BitmapImage();

            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not left open. Freezing
            // the bitmap then makes it immutable and usable from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();

            bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// An immutable pair of path and preview. It does not override Equals, so Images.Remove
        /// finds the exact item instance taken from the button's Tag.
        /// </summary>
        public sealed class ComplaintImageItem
        {
            public ComplaintImageItem(string localPath, ImageSource previewImage)
            {
                LocalPath = localPath;
                PreviewImage = previewImage;
            }

            public string LocalPath { get; }

            public ImageSource PreviewImage { get; }
        }
    }
}
