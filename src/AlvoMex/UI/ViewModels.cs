using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlvoMex.Core;

namespace AlvoMex.UI;

public enum PhoneState { Off, Starting, Offline, Booted, Stopping }

/// <summary>A phone card: the phone on disk and what it is doing now.</summary>
public class PhoneVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private PhoneState _state;

    public PhoneVM(PhoneInfo info) => Info = info;

    public PhoneInfo Info { get; private set; }
    public string Name => Info.DisplayName;
    public bool IsOff => _state == PhoneState.Off;
    public bool IsBooted => _state == PhoneState.Booted;
    public bool IsFullScreen { get; set; }
    public bool JustLaunched { get; set; }   // toast "ready" once the launch the user asked for has booted

    public PhoneState State
    {
        get => _state;
        set { if (_state == value) return; _state = value; Notify(nameof(State), nameof(IsOff), nameof(IsBooted)); }
    }

    /// <summary>Refresh the card after the phone's settings were edited.</summary>
    public void Update(PhoneInfo info) { Info = info; Notify(nameof(Info), nameof(Name)); }

    public static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b) { b.Freeze(); return b; }

    private void Notify(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

/// <summary>An Android version on the Create page.</summary>
public class VersionVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool _installed;

    public VersionVM(SystemImage img, bool installed) { Img = img; _installed = installed; }

    public SystemImage Img { get; }
    public string Title => Img.AndroidName;
    public bool Installed
    {
        get => _installed;
        set { if (_installed == value) return; _installed = value; PropertyChanged?.Invoke(this, new(nameof(Installed))); }
    }
}

public class CheckVM
{
    public CheckVM(CheckItem item) { Title = item.Title; Detail = item.Detail; }
    public string Title { get; }
    public string Detail { get; }
}

/// <summary>A downloaded Android version in Settings.</summary>
public class ImageVM
{
    public string Api { get; init; } = "";
    public string Title { get; init; } = "";
    public string SizeText { get; init; } = "";
    public string UsedBy { get; init; } = "";
}

public class ProfileVM
{
    public ProfileVM(DeviceProfile p) => P = p;
    public DeviceProfile P { get; }
}
