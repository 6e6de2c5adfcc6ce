using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Eltador.Feedback.Client;
using Eltador.Logging.Collection;

namespace Eltador.ViewModels.Feedback;

/// <summary>
/// The feedback and bug report form. Sending collects the log files of the application's log
/// folder, lets <see cref="SmartLogFileFilter"/> choose which go plain or zipped, and hands the
/// report to the feedback service.
/// </summary>
public sealed class FeedbackViewModel : ObservableObject
{
    private readonly IFeedbackClient _feedbackClient;
    private readonly SmartLogFileFilter _logFileFilter;
    private readonly IApplicationDirectories _applicationDirectories;
    private readonly ILogger _logger;
    private string _name = string.Empty;
    private string _email = string.Empty;
    private string _subject = string.Empty;
    private string _body = string.Empty;
    private bool _includeLogFiles = true;
    private bool _includeWindowsEventLogs;
    private bool _isSending;

    public FeedbackViewModel(IFeedbackClient feedbackClient, SmartLogFileFilter logFileFilter, IApplicationDirectories applicationDirectories, ILogger logger)
    {
        _feedbackClient = feedbackClient;
        _logFileFilter = logFileFilter;
        _applicationDirectories = applicationDirectories;
        _logger = logger;
        SendCommand = new RelayCommand(_ => _ = SendAsync(), _ => CanSend);
    }

    /// <summary>
    /// Raised after a report was sent, with its id.
    /// </summary>
    public event EventHandler<Guid>? FeedbackSent;

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public string Email { get => _email; set => SetProperty(ref _email, value); }

    public string Subject { get => _subject; set { if (SetProperty(ref _subject, value)) RaiseCanSendChanged(); } }

    public string Body { get => _body; set { if (SetProperty(ref _body, value)) RaiseCanSendChanged(); } }

    public bool IncludeLogFiles { get => _includeLogFiles; set => SetProperty(ref _includeLogFiles, value); }

    public bool IncludeWindowsEventLogs { get => _includeWindowsEventLogs; set => SetProperty(ref _includeWindowsEventLogs, value); }

    public bool IsSending { get => _isSending; private set { if (SetProperty(ref _isSending, value)) RaiseCanSendChanged(); } }

    /// <summary>
    /// A report needs a subject or a text, and only one is sent at a time.
    /// </summary>
    public bool CanSend => !IsSending && (!string.IsNullOrWhiteSpace(Subject) || !string.IsNullOrWhiteSpace(Body));

    public ICommand SendCommand { get; }

    public async Task<Guid> SendAsync(CancellationToken cancellationToken = default)
    {
        if (!CanSend)
        {
            throw new InvalidOperationException("A report needs a subject or a text.");
        }

        IsSending = true;
        try
        {
            var data = new FeedbackData
            {
                Name = Name.Trim(),
                Email = Email.Trim(),
                Subject = Subject.Trim(),
                Body = Body,
                Attachments = IncludeLogFiles ? CollectLogFiles() : new List<FeedbackAttachment>(),
            };

            var reportId = await _feedbackClient.SendAsync(data, cancellationToken).ConfigureAwait(false);
            FeedbackSent?.Invoke(this, reportId);
            return reportId;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogException(e, "Sending feedback failed");
            throw;
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>
    /// The files of the log folder (dumps and event logs by their extension), too old ones dropped,
    /// newest first, each attached plain or zipped as the filter decides.
    /// </summary>
    private List<FeedbackAttachment> CollectLogFiles()
    {
        var logFolder = _applicationDirectories.Logs;
        if (string.IsNullOrEmpty(logFolder) || !Directory.Exists(logFolder))
        {
            return new List<FeedbackAttachment>();
        }

        var logFiles = Directory.GetFiles(logFolder, "*", SearchOption.AllDirectories)
            .Select(file => new LogFileData(file, Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".dmp" => LogFileCategory.DumpFile,
                ".evtx" => LogFileCategory.EventLog,
                _ => LogFileCategory.LogFile,
            }))
            .ToList();

        _logFileFilter.SortByDateAndRemoveTooOld(logFiles);
        return _logFileFilter.DetermineLogFileActions(logFiles, IncludeWindowsEventLogs)
            .Where(entry => entry.Value != LogFileAction.DontSend)
            .Select(entry => new FeedbackAttachment { FilePath = entry.Key.FullPath, Zipped = entry.Value == LogFileAction.SendZipped })
            .ToList();
    }

    private void RaiseCanSendChanged()
    {
        RaisePropertyChanged(nameof(CanSend));
        ((RelayCommand)SendCommand).RaiseCanExecuteChanged();
    }
}
