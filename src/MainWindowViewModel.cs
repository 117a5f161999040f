/*
 * Exposes the main window's bindable state as properties that store a backing field and then raise
 * PropertyChanged with the property's own name, so a bound view refreshes. The three
 * MainWindowState flags are independent booleans, starting with only Login true. The class does
 * not keep them exclusive, so callers decide which screens are active together. The status strings
 * start with placeholder text, which is shown until a progress update is assigned.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SyleLio;

public class MainWindowViewModel : INotifyPropertyChanged
{
    private bool allowLaunch;
    private bool isLoggingIn;
    private bool showTokenLogin;
    private string loginProgress = "Waiting for browser sign-in…";
    private string licenseInformation = string.Empty;
    private string licenseKey = string.Empty;
    private string launchProgress = "Launching app";
    /// <summary>
    /// Login is the only state flag that starts true, so the login screen is the initial state.
    /// </summary>
    private bool mainWindowStateLogin = true;
    private bool mainWindowStateLaunch;
    private bool mainWindowStateUpdating;
    private string version = string.Empty;
    /// <summary>
    /// Defaults to 0, the first release, until a binding or caller sets it.
    /// </summary>
    private int releaseIndex;
    private bool releaseCustomizable;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool AllowLaunch
    {
        get => this.allowLaunch;

        set
        {
            // Every setter stores the value and raises the event even when the value is unchanged,
            // so bindings re-read on each assignment, including repeated ones.
            this.allowLaunch = value;
            // The target-typed new builds PropertyChangedEventArgs from nameof, so renaming the
            // property keeps the notification name in step. The null-conditional call makes this a
            // no-op when nothing has subscribed yet.
            this.PropertyChanged?.Invoke(this, new(nameof(this.AllowLaunch)));
        }
    }

    public bool IsLoggingIn
    {
        get => this.isLoggingIn;

        set
        {
            this.isLoggingIn = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.IsLoggingIn)));
        }
    }

    public bool ShowTokenLogin
    {
        get => this.showTokenLogin;

        set
        {
            this.showTokenLogin = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.ShowTokenLogin)));
        }
    }

    public string LoginProgress
    {
        get => this.loginProgress;

        set
        {
            this.loginProgress = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.LoginProgress)));
        }
    }

    public string LicenseInformation
    {
        get => this.licenseInformation;

        set
        {
            this.licenseInformation = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.LicenseInformation)));
        }
    }

    public string LicenseKey
    {
        get => this.licenseKey;

        set
        {
            this.licenseKey = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.LicenseKey)));
        }
    }

    public string LaunchProgress
    {
        get => this.launchProgress;

        set
        {
            this.launchProgress = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.LaunchProgress)));
        }
    }

    public bool MainWindowStateLogin
    {
        get => this.mainWindowStateLogin;

        set
        {
            this.mainWindowStateLogin = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.MainWindowStateLogin)));
        }
    }

    public bool MainWindowStateLaunch
    {
        get => this.mainWindowStateLaunch;

        set
        {
            this.mainWindowStateLaunch = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.MainWindowStateLaunch)));
        }
    }

    public bool MainWindowStateUpdating
    {
        get => this.mainWindowStateUpdating;

        set
        {
            this.mainWindowStateUpdating = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.MainWindowStateUpdating)));
        }
    }

    public string Version
    {
        get => this.version;

        set
        {
            this.version = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.Version)));
        }
    }

    public int ReleaseIndex
    {
        get => this.releaseIndex;

        set
        {
            this.releaseIndex = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.ReleaseIndex)));
        }
    }

    public bool ReleaseCustomizable
    {
        get => this.releaseCustomizable;

        set
        {
            this.releaseCustomizable = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.ReleaseCustomizable)));
        }
    }

    /// <summary>
    /// Computed on every read and never announced through PropertyChanged; the operating system
    /// cannot change while the process runs, so bindings read it once.
    /// </summary>
    public bool Windows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Starts false; it follows the same store-then-notify pattern as the other fields.
    /// </summary>
    private bool compatibilityMode;

    public bool CompatibilityMode
    {
        get => this.compatibilityMode;

        set
        {
            this.compatibilityMode = value;
            this.PropertyChanged?.Invoke(this, new(nameof(this.CompatibilityMode)));
        }
    }
}
