/*
 * Dialog that offers an app update, downloads the installer with progress, then launches it and
 * shuts the app down. The window binds to itself, and its button text and visibilities are
 * computed from _isDownloading, _isDownloaded and IsForced. RefreshActionState raises change
 * notifications for these after each state change. The update button has two roles: the first
 * click downloads through AppUpdateService, and after a successful download the same click starts
 * the installer. For a forced update the Later and Close buttons stay hidden, and a failed
 * download shuts the app down.
 */
using welvatia.Models;
using welvatia.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace welvatia;

public partial class AppUpdateWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private readonly AppUpdateInfo _updateInfo;
    private bool _isDownloading;
    private bool _isDownloaded;
    private double _downloadProgress;
    private string _installerPath = string.Empty;
    private string _statusMessage = string.Empty;

    public AppUpdateWindow(AppUpdateInfo updateInfo)
    {
        _updateInfo = updateInfo;
        InitializeComponent();
        // XAML bindings resolve against this window's own properties.
        DataContext = this;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string DialogTitle => _updateInfo.IsForced ? "发现重要更新" : "发现新版本";

    public string Description =>
        $"当前版本 V{AppUpdateService.CurrentVersionText}，最新版本 V{_updateInfo.VersionText}。请下载新版安装包完成更新。";

    public string UpdateButtonText => _isDownloading ? "下载中..." : (_isDownloaded ? "重启APP" : "立即更新");

    public bool CanStartDownload => !_isDownloading;

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set
        {
            // Changes under 0.01 are ignored so fine-grained progress reports do not flood the
            // bindings with notifications.
            if (Math.Abs(_downloadProgress - value) < 0.01)
                return;

            _downloadProgress = value;
            OnPropertyChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_statusMessage == value)
                return;

            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public Visibility LaterButtonVisibility => !_updateInfo.IsForced && !_isDownloading && !_isDownloaded
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility CloseButtonVisibility => !_updateInfo.IsForced && !_isDownloading
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility ProgressVisibility => _isDownloading || _isDownloaded
        ? Visibility.Visible
        : Visibility.Collapsed;

    private async void UpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isDownloaded)
        {
            StartInstallerAndShutdown();
            return;
        }

        BeginDownload();
        // Computed before the try block so the catch can include the target path in its trace.
        var targetPath = AppUpdateService.GetDefaultUpdatePackagePath(_updateInfo);

        try
        {
            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // the bound properties can be set here. A value of 42.6 shows as 43%.
            var progress = new Progress<double>(value =>
            {
                DownloadProgress = value;
                StatusMessage = $"下载进度 {Math.Round(value):0}%";
            });
            await AppUpdateService.DownloadUpdateAsync(targetPath, progress);
            // The path is recorded only after the download finishes; BeginDownload cleared it, so
            // a failed download leaves it empty.
            _installerPath = targetPath;
            MarkDownloadCompleted();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"AppUpdate download failed. target={targetPath}. {ex}");
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "下载失败，请稍后重试。" : ex.Message;
            EndDownload();

            // For a forced update, a failed download ends the app instead of leaving the old
            // version usable.
            if (_updateInfo.IsForced)
            {
                MessageBox.Show(this, "当前版本需要更新后才能继续使用。", "需要更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                System.Windows.Application.Current.Shutdown();
            }
        }
    }

    private void LaterButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BeginDownload()
    {
        _isDownloading = true;
        _isDownloaded = false;
        _installerPath = string.Empty;
        DownloadProgress = 0;
        StatusMessage = "正在下载更新包...";
        RefreshActionState();
    }

    private void EndDownload()
    {
        _isDownloading = false;
        RefreshActionState();
    }

    private void MarkDownloadCompleted()
    {
        _isDownloading = false;
        _isDownloaded = true;
        DownloadProgress = 100;
        StatusMessage = "更新包下载完成，点击“重启APP”关闭应用并开始安装。";
        RefreshActionState();
    }

    private void StartInstallerAndShutdown()
    {
        // If the file has disappeared since the download, the button reverts to downloading so the
        // next click fetches the package again.
        if (string.IsNullOrWhiteSpace(_installerPath) || !File.Exists(_installerPath))
        {
            StatusMessage = "安装包不存在，请重新下载。";
            _isDownloaded = false;
            RefreshActionState();
            return;
        }

        try
        {
            Trace.WriteLine($"AppUpdate starting installer. path={_installerPath}");
            // Shell execute opens the package through its file association rather than requiring a
            // directly executable file.
            Process.Start(new ProcessStartInfo
            {
                FileName = _installerPath,
                UseShellExecute = true,
            });
            DialogResult = true;
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"AppUpdate start installer failed. path={_installerPath}. {ex}");
            // The window stays open with _isDownloaded still true, so the user can retry launching
            // the installer.
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message) ? "安装包启动失败，请稍后重试。" : ex.Message;
        }
    }

    /// <summary>
    /// These derived properties have no setters, so their notifications must be raised explicitly
    /// after every flag change.
    /// </summary>
    private void RefreshActionState()
    {
        OnPropertyChanged(nameof(UpdateButtonText));
        OnPropertyChanged(nameof(CanStartDownload));
        OnPropertyChanged(nameof(ProgressVisibility));
        OnPropertyChanged(nameof(LaterButtonVisibility));
        OnPropertyChanged(nameof(CloseButtonVisibility));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
