/*
 * Holds one selectable city for the settings list and notifies bindings through PropertyChanged,
 * raised only when a value actually changes. The display name, time text and fixed label are
 * pushed in from outside, while the zone id, offset and fixed flag are set once at construction.
 * Changing Enabled first asks the supplied guard, and only if the guard agrees does it store the
 * value, notify, and then run the after-toggle callback.
 */
using Microsoft.UI.Xaml;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WorldWatch.App;

public sealed class ClockCityOptionViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Receives this item and the requested Enabled value; returning false rejects the change, so
    /// the field keeps its old state.
    /// </summary>
    private readonly Func<ClockCityOptionViewModel, bool, bool> _toggleGuard;
    private readonly Action _afterToggle;
    private string _displayName;
    private bool _enabled;
    private string _currentTimeText = string.Empty;
    private string _fixedLabel = string.Empty;
    private bool _canEnable = true;

    public ClockCityOptionViewModel(
        string cityId,
        string displayName,
        string windowsTimeZoneId,
        double utcOffsetHours,
        bool enabled,
        bool isFixed,
        Func<ClockCityOptionViewModel, bool, bool> toggleGuard,
        Action afterToggle)
    {
        CityId = cityId;
        _displayName = displayName;
        WindowsTimeZoneId = windowsTimeZoneId;
        UtcOffsetHours = utcOffsetHours;
        _enabled = enabled;
        IsFixed = isFixed;
        _toggleGuard = toggleGuard;
        _afterToggle = afterToggle;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CityId { get; }

    public string WindowsTimeZoneId { get; }

    public double UtcOffsetHours { get; }

    public bool IsFixed { get; }

    /// <summary>
    /// Derived from IsFixed, which never changes, so no change event is raised for it.
    /// </summary>
    public Visibility FixedLabelVisibility => IsFixed ? Visibility.Visible : Visibility.Collapsed;

    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (_displayName == value)
            {
                return;
            }

            _displayName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        }
    }

    public string CurrentTimeText
    {
        get => _currentTimeText;
        set
        {
            if (_currentTimeText == value)
            {
                return;
            }

            _currentTimeText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTimeText)));
        }
    }

    public string FixedLabel
    {
        get => _fixedLabel;
        set
        {
            if (_fixedLabel == value)
            {
                return;
            }

            _fixedLabel = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FixedLabel)));
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }

            // Equal values already returned above, so the guard only sees real changes, such as
            // false to true.
            if (!_toggleGuard(this, value))
            {
                return;
            }

            _enabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
            // CanEnable is announced too, although its field is untouched here, so bindings
            // re-read it after every accepted toggle.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEnable)));
            // Runs last, after the new value and both notifications are in place, so the callback
            // sees the updated state.
            _afterToggle();
        }
    }

    public bool CanEnable
    {
        get => _canEnable;
        set
        {
            if (_canEnable == value)
            {
                return;
            }

            _canEnable = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEnable)));
        }
    }
}
