// Stand-in for the renderer's host program: its per-install configuration (IProjectSettings), kept in memory; Save() writes it as JSON to a file in the folder given to the stand-in.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eltador.EltadorSettings;
using Eltador.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Eltador.Host;

/// <summary>
/// Holds the install's configuration. It is read from <c>&lt;folder&gt;/ProjectSettings.json</c> when the
/// file exists; <see cref="Save"/> writes it back. The web proxy password is kept in memory only.
/// </summary>
public sealed class HostProjectSettings : IProjectSettings
{
    public const string FileName = "ProjectSettings.json";

    private readonly object _sync = new();
    private readonly string _filePath;
    private readonly Dictionary<string, string> _lastUsedPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> _skippedVersions = new(StringComparer.OrdinalIgnoreCase);

    private PluginEndpointType _webservicesEndpoint;
    private string? _verasEndpoint;
    private bool _usageReportingActive;
    private bool _isAlphaUser;
    private string _feedbackName = string.Empty;
    private string _feedbackEmail = string.Empty;
    private bool _isDeveloper;
    private bool _prioritizePreConfigDuringStartup = true;
    private bool _suppressCriticalGraphicsDriverWarning;
    private bool _showDocumentsWarning = true;
    private bool _showFirstStepsWindow = true;
    private bool _showLicenseExpirationWindow = true;
    private bool _showCustomerSatisfactionSurvey = true;
    private bool _surveyAnswered;
    private DateTime _surveySuppressDate;
    private LogLevel _logLevel = LogLevel.Information;
    private bool _lightPresetClosePromptEnabled = true;

    /// <param name="folder">The folder that holds the configuration file.</param>
    /// <param name="webProxySettings">The proxy settings object the application uses (its values are stored with the rest).</param>
    public HostProjectSettings(string folder, WebProxySettings webProxySettings)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ArgumentException("A folder is required.", nameof(folder));
        }

        Folder = Path.GetFullPath(folder);
        _filePath = Path.Combine(Folder, FileName);
        WebProxySettings = webProxySettings ?? throw new ArgumentNullException(nameof(webProxySettings));
        Load();
    }

    public string Folder { get; }

    public string FilePath => _filePath;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Saved;
    public event EventHandler<ProjectSettingChangedEventArgs>? SettingChanged;

    public WebProxySettings WebProxySettings { get; }

    public PluginEndpointType WebservicesEndpoint { get => Get(ref _webservicesEndpoint); set => Set(ref _webservicesEndpoint, value); }
    public string? VerasEndpoint { get => Get(ref _verasEndpoint); set => Set(ref _verasEndpoint, value); }
    public bool UsageReportingActive { get => Get(ref _usageReportingActive); set => Set(ref _usageReportingActive, value); }
    public bool IsAlphaUser { get => Get(ref _isAlphaUser); set => Set(ref _isAlphaUser, value); }
    public string FeedbackName { get => Get(ref _feedbackName); set => Set(ref _feedbackName, value ?? string.Empty); }
    public string FeedbackEmail { get => Get(ref _feedbackEmail); set => Set(ref _feedbackEmail, value ?? string.Empty); }

    /// <summary>Read from the file (or set by the host); the library only reads it.</summary>
    public bool IsDeveloper { get => Get(ref _isDeveloper); set => Set(ref _isDeveloper, value); }

    public bool PrioritizePreConfigDuringStartup { get => Get(ref _prioritizePreConfigDuringStartup); set => Set(ref _prioritizePreConfigDuringStartup, value); }
    public bool SuppressCriticalGraphicsDriverWarning { get => Get(ref _suppressCriticalGraphicsDriverWarning); set => Set(ref _suppressCriticalGraphicsDriverWarning, value); }
    public bool ShowDocumentsWarning { get => Get(ref _showDocumentsWarning); set => Set(ref _showDocumentsWarning, value); }
    public bool ShowFirstStepsWindow { get => Get(ref _showFirstStepsWindow); set => Set(ref _showFirstStepsWindow, value); }
    public bool ShowLicenseExpirationWindow { get => Get(ref _showLicenseExpirationWindow); set => Set(ref _showLicenseExpirationWindow, value); }
    public bool ShowCustomerSatisfactionSurvey { get => Get(ref _showCustomerSatisfactionSurvey); set => Set(ref _showCustomerSatisfactionSurvey, value); }
    public bool SurveyAnswered { get => Get(ref _surveyAnswered); set => Set(ref _surveyAnswered, value); }
    public DateTime SurveySuppressDate { get => Get(ref _surveySuppressDate); set => Set(ref _surveySuppressDate, value); }
    public LogLevel LogLevel { get => Get(ref _logLevel); set => Set(ref _logLevel, value); }
    public bool LightPresetClosePromptEnabled { get => Get(ref _lightPresetClosePromptEnabled); set => Set(ref _lightPresetClosePromptEnabled, value); }

    public IReadOnlySet<string> SkippedVersions
    {
        get { lock (_sync) return new HashSet<string>(_skippedVersions, StringComparer.OrdinalIgnoreCase); }
    }

    public string GetLastUsedPath(string key)
    {
        lock (_sync)
        {
            return key is not null && _lastUsedPaths.TryGetValue(key, out var path) ? path : string.Empty;
        }
    }

    public void SetLastUsedPath(string key, string path)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_sync)
        {
            if (_lastUsedPaths.TryGetValue(key, out var old) && old == path)
            {
                return;
            }

            _lastUsedPaths[key] = path ?? string.Empty;
        }

        SettingChanged?.Invoke(this, new ProjectSettingChangedEventArgs("LastUsedPath:" + key));
    }

    public void AddSkippedVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        bool added;
        lock (_sync)
        {
            added = _skippedVersions.Add(version.Trim());
        }

        if (added)
        {
            OnChanged(nameof(SkippedVersions));
        }
    }

    public void Save()
    {
        string json;
        lock (_sync)
        {
            json = JsonConvert.SerializeObject(ToFile(), Formatting.Indented, new StringEnumConverter());
        }

        Directory.CreateDirectory(Folder);
        var temporary = _filePath + ".tmp";
        File.WriteAllText(temporary, json);
        File.Move(temporary, _filePath, overwrite: true);
        Saved?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        if (!File.Exists(_filePath))
        {
            return;
        }

        var file = JsonConvert.DeserializeObject<SettingsFile>(File.ReadAllText(_filePath), new StringEnumConverter());
        if (file is null)
        {
            return;
        }

        _webservicesEndpoint = file.WebservicesEndpoint;
        _verasEndpoint = file.VerasEndpoint;
        _usageReportingActive = file.UsageReportingActive;
        _isAlphaUser = file.IsAlphaUser;
        _feedbackName = file.FeedbackName ?? string.Empty;
        _feedbackEmail = file.FeedbackEmail ?? string.Empty;
        _isDeveloper = file.IsDeveloper;
        _prioritizePreConfigDuringStartup = file.PrioritizePreConfigDuringStartup;
        _suppressCriticalGraphicsDriverWarning = file.SuppressCriticalGraphicsDriverWarning;
        _showDocumentsWarning = file.ShowDocumentsWarning;
        _showFirstStepsWindow = file.ShowFirstStepsWindow;
        _showLicenseExpirationWindow = file.ShowLicenseExpirationWindow;
        _showCustomerSatisfactionSurvey = file.ShowCustomerSatisfactionSurvey;
        _surveyAnswered = file.SurveyAnswered;
        _surveySuppressDate = file.SurveySuppressDate;
        _logLevel = file.LogLevel;
        _lightPresetClosePromptEnabled = file.LightPresetClosePromptEnabled;
        foreach (var pair in file.LastUsedPaths ?? new Dictionary<string, string>())
        {
            _lastUsedPaths[pair.Key] = pair.Value;
        }

        foreach (var version in file.SkippedVersions ?? new List<string>())
        {
            _skippedVersions.Add(version);
        }

        if (file.WebProxy is { } proxy)
        {
            WebProxySettings.UseSystemProxy = proxy.UseSystemProxy;
            WebProxySettings.Url = proxy.Url;
            WebProxySettings.Port = proxy.Port;
            WebProxySettings.Username = proxy.Username;
        }
    }

    private SettingsFile ToFile() => new()
    {
        WebservicesEndpoint = _webservicesEndpoint,
        VerasEndpoint = _verasEndpoint,
        UsageReportingActive = _usageReportingActive,
        IsAlphaUser = _isAlphaUser,
        FeedbackName = _feedbackName,
        FeedbackEmail = _feedbackEmail,
        IsDeveloper = _isDeveloper,
        PrioritizePreConfigDuringStartup = _prioritizePreConfigDuringStartup,
        SuppressCriticalGraphicsDriverWarning = _suppressCriticalGraphicsDriverWarning,
        ShowDocumentsWarning = _showDocumentsWarning,
        ShowFirstStepsWindow = _showFirstStepsWindow,
        ShowLicenseExpirationWindow = _showLicenseExpirationWindow,
        ShowCustomerSatisfactionSurvey = _showCustomerSatisfactionSurvey,
        SurveyAnswered = _surveyAnswered,
        SurveySuppressDate = _surveySuppressDate,
        LogLevel = _logLevel,
        LightPresetClosePromptEnabled = _lightPresetClosePromptEnabled,
        LastUsedPaths = new Dictionary<string, string>(_lastUsedPaths),
        SkippedVersions = _skippedVersions.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList(),
        WebProxy = new ProxyFile
        {
            UseSystemProxy = WebProxySettings.UseSystemProxy,
            Url = WebProxySettings.Url,
            Port = WebProxySettings.Port,
            Username = WebProxySettings.Username,
        },
    };

    private T Get<T>(ref T field)
    {
        lock (_sync)
        {
            return field;
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        lock (_sync)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
        }

        OnChanged(name);
    }

    private void OnChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        SettingChanged?.Invoke(this, new ProjectSettingChangedEventArgs(name));
    }

    private sealed class SettingsFile
    {
        public PluginEndpointType WebservicesEndpoint { get; set; }
        public string? VerasEndpoint { get; set; }
        public bool UsageReportingActive { get; set; }
        public bool IsAlphaUser { get; set; }
        public string? FeedbackName { get; set; }
        public string? FeedbackEmail { get; set; }
        public bool IsDeveloper { get; set; }
        public bool PrioritizePreConfigDuringStartup { get; set; } = true;
        public bool SuppressCriticalGraphicsDriverWarning { get; set; }
        public bool ShowDocumentsWarning { get; set; } = true;
        public bool ShowFirstStepsWindow { get; set; } = true;
        public bool ShowLicenseExpirationWindow { get; set; } = true;
        public bool ShowCustomerSatisfactionSurvey { get; set; } = true;
        public bool SurveyAnswered { get; set; }
        public DateTime SurveySuppressDate { get; set; }
        public LogLevel LogLevel { get; set; } = LogLevel.Information;
        public bool LightPresetClosePromptEnabled { get; set; } = true;
        public Dictionary<string, string>? LastUsedPaths { get; set; }
        public List<string>? SkippedVersions { get; set; }
        public ProxyFile? WebProxy { get; set; }
    }

    private sealed class ProxyFile
    {
        public bool UseSystemProxy { get; set; }
        public string? Url { get; set; }
        public short Port { get; set; }
        public string? Username { get; set; }
    }
}

/// <summary>The documents warning flag of the host's warning dialogs; it is the project settings' flag, so it is stored with them.</summary>
public sealed class HostWarningsProvider : Eltador.ViewModels.IWarningsProvider
{
    private readonly IProjectSettings _projectSettings;

    public HostWarningsProvider(IProjectSettings projectSettings)
    {
        _projectSettings = projectSettings;
    }

    public bool ShowDocumentsWarning
    {
        get => _projectSettings.ShowDocumentsWarning;
        set => _projectSettings.ShowDocumentsWarning = value;
    }
}
