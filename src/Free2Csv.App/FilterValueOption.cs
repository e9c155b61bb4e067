using System.ComponentModel;

namespace Free2Csv.App;

/// <summary>
/// One distinct column value in a filter list; Count is how many rows hold it.
/// </summary>
public sealed class FilterValueOption : INotifyPropertyChanged
{
    private bool _isSelected;

    public FilterValueOption(string rawValue, int count, bool isSelected)
    {
        RawValue = rawValue;
        Count = count;
        _isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string RawValue { get; }

    /// <summary>
    /// Both null and empty values are shown as "(Blanks)".
    /// </summary>
    public string DisplayValue => string.IsNullOrEmpty(RawValue) ? "(Blanks)" : RawValue;

    public int Count { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notifies only on a real change, so bound checkboxes do not echo updates back.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
