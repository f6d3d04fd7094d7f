using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace welvatia.Models;

public sealed class VipProductItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private string _displayPrice = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ProductId { get; init; } = string.Empty;

    public string ProductName { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string RealPrice { get; init; } = string.Empty;

    /// <summary>
    /// Length in days; "36500" is the lifetime plan.
    /// </summary>
    public string? Duration { get; init; }

    /// <summary>
    /// "1" for a subscription, which only Alipay can pay.
    /// </summary>
    public string IsSubscribe { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public string DisplayPrice
    {
        get => _displayPrice;
        private set => SetField(ref _displayPrice, value);
    }

    public void SetDisplayPrice(string price) => DisplayPrice = price ?? string.Empty;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
