/*
 * User control for a complaint form: a description, contact information and up to three image
 * attachments with previews. On submit it checks that both text fields are filled in, then uploads
 * each image in turn through ComplaintReportService to get URLs. It then submits the trimmed text
 * together with those URLs. On success it shows a message and raises CloseRequested, leaving the
 * actual closing to the host. The computed properties for button state are refreshed by
 * SetSubmitting and RefreshImageState after each change, and Reset returns the form to its empty
 * state for reuse.
 */
using welvatia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace welvatia;

public partial class ComplaintReportControl : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    private const int MaxImageCount = 3;
    private readonly ComplaintReportService complaintReportService = new();
    private bool isSubmitting;
    private string writing = string.Empty;
    private string contactInformation = string.Empty;
    private string statusMessage = string.Empty;

    public ComplaintReportControl()
    {
        InitializeComponent();
        Images = new ObservableCollection<ComplaintImageItem>();
        DataContext = this;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CloseRequested;

    public ObservableCollection<ComplaintImageItem> Images { get; }

    public string Writing
    {
        get => writing;
        set
        {
            if (writing == value)
                return;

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
                return;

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
                return;

            statusMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Bound to the add button's enabled state, and refreshed by RefreshImageState whenever Images
    /// changes.
    /// </summary>
    public bool CanAddMoreImages => Images.Count < MaxImageCount;
    public bool IsNotSubmitting => !isSubmitting;
    public string SubmitButtonText => isSubmitting ? "提交中..." : "提交";

    public void Reset()
    {
        Writing = string.Empty;
        ContactInformation = string.Empty;
        StatusMessage = string.Empty;
        Images.Clear();
        SetSubmitting(false);
        RefreshImageState();
    }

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
            Multiselect = true,
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // With one image already added, remainingSlots is 2, so a selection of four files adds at
        // most the first two existing, distinct paths.
        var remainingSlots = MaxImageCount - Images.Count;
        // Paths that no longer exist are dropped, and duplicates are removed case-insensitively
        // within this selection before the cap is applied.
        var selectedPaths = dialog.FileNames
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(remainingSlots)
            .ToArray();

        foreach (var imagePath in selectedPaths)
        {
            Images.Add(new ComplaintImageItem(imagePath, LoadImage(imagePath)));
        }

        // Compares the raw number of selected names, counted before filtering, against the free
        // slots.
        StatusMessage = dialog.FileNames.Length > remainingSlots
            ? $"已达到最多 {MaxImageCount} 张限制，其余图片未加入。"
            : string.Empty;
        RefreshImageState();
    }

    private void RemoveImageButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Each remove button carries its ComplaintImageItem in Tag; any other sender is ignored.
        if (sender is not FrameworkElement { Tag: ComplaintImageItem image })
            return;

        Images.Remove(image);
        StatusMessage = string.Empty;
        RefreshImageState();
    }

    private async void SubmitButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks that arrive while an earlier submission is still awaiting.
        if (isSubmitting)
            return;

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
            SetSubmitting(true);

            var imageUrls = new List<string>(Images.Count);
            // Uploads run one after another in display order. If any upload throws, control jumps
            // to the catch and nothing is submitted.
            foreach (var image in Images)
            {
                imageUrls.Add(await complaintReportService.UploadImageAsync(image.LocalPath));
            }

            await complaintReportService.SubmitAsync(Writing.Trim(), ContactInformation.Trim(), imageUrls);
            System.Windows.MessageBox.Show(Window.GetWindow(this), "投诉举报已提交。", "提交成功", MessageBoxButton.OK, MessageBoxImage.Information);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "投诉举报提交失败。" : ex.Message;
        }
        finally
        {
            // Runs after success as well, so the form is usable again if the host keeps it open.
            SetSubmitting(false);
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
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

    /// <summary>
    /// OnLoad reads the whole file during EndInit so the file is not held open. Freeze makes the
    /// image immutable and usable from any thread.
    /// </summary>
    private static ImageSource LoadImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Immutable pair of the file path that gets uploaded and the preview that is shown in the
    /// list.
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
