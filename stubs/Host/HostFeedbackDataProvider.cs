// Stand-in for the renderer's host program: it builds feedback reports (IFeedbackDataProvider) from the user's input, the install's feedback name/e-mail, the current settings and the log files.
using Eltador.EltadorSettings;
using Eltador.Feedback.Client;
using Eltador.ViewModels;

namespace Eltador.Host;

/// <summary>
/// Fills a <see cref="FeedbackData"/> from what the user typed, the current settings (as the
/// settings file format) and the host's log files (attached zipped).
/// </summary>
public sealed class HostFeedbackDataProvider : IFeedbackDataProvider
{
    private readonly IProjectSettings _projectSettings;
    private readonly Lazy<ISettingsDataProvider> _settingsDataProvider;
    private readonly SettingsSerializer _serializer;
    private readonly string _logFolder;

    public HostFeedbackDataProvider(IProjectSettings projectSettings, Lazy<ISettingsDataProvider> settingsDataProvider, SettingsSerializer serializer, string logFolder)
    {
        _projectSettings = projectSettings;
        _settingsDataProvider = settingsDataProvider;
        _serializer = serializer;
        _logFolder = logFolder;
    }

    public string DefaultFeedbackName => _projectSettings.FeedbackName;

    public string DefaultFeedbackEmail => _projectSettings.FeedbackEmail;

    public Task<FeedbackData> GetFeedbackDataAsync(string name, string email, string subject, string body, int rendererErrorCode)
    {
        return Task.Run(() =>
        {
            var attachments = Directory.Exists(_logFolder)
                ? Directory.EnumerateFiles(_logFolder, "*.log").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => new FeedbackAttachment { FilePath = f, Zipped = true }).ToList()
                : new List<FeedbackAttachment>();
            return new FeedbackData
            {
                Name = string.IsNullOrWhiteSpace(name) ? DefaultFeedbackName : name,
                Email = string.IsNullOrWhiteSpace(email) ? DefaultFeedbackEmail : email,
                Subject = subject ?? string.Empty,
                Body = body ?? string.Empty,
                RendererErrorCode = rendererErrorCode,
                SettingsData = TryGetSerializedFeedbackSettingsData(out var settings) ? settings : null,
                Attachments = attachments,
            };
        });
    }

    public bool TryGetSerializedFeedbackSettingsData(out string serializedSettingsData)
    {
        try
        {
            var projection = _settingsDataProvider.Value.CurrentSettingsData.GetSettingsProjection();
            serializedSettingsData = _serializer.Serialize(projection);
            return !string.IsNullOrEmpty(serializedSettingsData);
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException or Newtonsoft.Json.JsonException or NotSupportedException)
        {
            serializedSettingsData = string.Empty;
            return false;
        }
    }
}
