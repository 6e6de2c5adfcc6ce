/*
 * Tests the feedback features. These cover a bug report zipped with log files and the
 * SmartLogFileFilter's choice of which logs to send and how. They also cover the trial survey's
 * dismiss and take actions, recorded in project settings, and the usage event for issues created
 * from a context menu. Where a test would start a process, a child lifetime scope registers a
 * recording IProcessProvider instead.
 */
using System.Diagnostics;
using System.IO.Compression;
using Autofac;
using Eltador.Execution;
using Eltador.Logging.Collection;
using Eltador.ViewModels.ClickTracking;
using Eltador.ViewModels.Collaboration;
using Eltador.ViewModels.Feedback;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>Sending a report with log files, the trial survey prompt and usage tracking.</summary>
public sealed class FeedbackTests : IDisposable
{
    private readonly CollaborationHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SendsABugReportWithTheLogFiles()
    {
        var logs = _host.Resolve<IApplicationDirectories>().Logs;
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "renderer.log"), "frame 1");
        var feedback = _host.Resolve<FeedbackViewModel>();
        // Sending stays disabled until a subject and body are set.
        Assert.False(feedback.CanSend);

        feedback.Subject = "Crash";
        feedback.Body = "It crashed.";
        var id = await feedback.SendAsync();

        // SendAsync returns an id, and the report is a zip named after it somewhere under the root
        // folder.
        var report = Assert.Single(Directory.GetFiles(_host.RootFolder, id + ".zip", SearchOption.AllDirectories));
        using var zip = ZipFile.OpenRead(report);
        Assert.Contains(zip.Entries, e => e.FullName == "attachments/renderer.log");
        using var reader = new StreamReader(zip.GetEntry("report.json")!.Open());
        Assert.Contains("Crash", reader.ReadToEnd());
    }

    [Fact]
    public void ChoosesWhichLogFilesToSendAndHow()
    {
        var folder = Path.Combine(_host.RootFolder, "logs");
        Directory.CreateDirectory(folder);
        var now = DateTime.Now;
        // Builds 25 one-megabyte logs a minute apart, plus one 150 MB log, one log 101 days old
        // and one event log.
        var files = Enumerable.Range(0, 25)
            .Select(i => new LogFileData(Path.Combine(folder, i + ".log"), LogFileCategory.LogFile, 1 << 20, now.AddMinutes(-i)))
            .Append(new LogFileData(Path.Combine(folder, "huge.log"), LogFileCategory.LogFile, 150L << 20, now))
            .Append(new LogFileData(Path.Combine(folder, "old.log"), LogFileCategory.LogFile, 1, now.AddDays(-101)))
            .Append(new LogFileData(Path.Combine(folder, "system.evtx"), LogFileCategory.EventLog, 1, now))
            .ToList();
        var filter = _host.Resolve<SmartLogFileFilter>();

        // The sort removes the 101-day-old file from the list in place.
        filter.SortByDateAndRemoveTooOld(files);
        var actions = filter.DetermineLogFileActions(files, includeWindowsEventLogs: false);

        Assert.DoesNotContain(files, f => f.FullPath.EndsWith("old.log"));
        // The 150 MB file is not sent, and neither is the event log because
        // includeWindowsEventLogs is false.
        Assert.Equal(LogFileAction.DontSend, actions.Single(a => a.Key.FullPath.EndsWith("huge.log")).Value);
        Assert.Equal(LogFileAction.DontSend, actions.Single(a => a.Key.FullPath.EndsWith("system.evtx")).Value);
        // Of the 25 one-megabyte logs, 20 are sent plain and 5 zipped.
        Assert.Equal(20, actions.Count(a => a.Value == LogFileAction.SendPlain));
        Assert.Equal(5, actions.Count(a => a.Value == LogFileAction.SendZipped));
    }

    [Theory]
    [InlineData("7", false)]
    [InlineData("0", true)]
    [InlineData("never", true)]
    public void PostponesOrEndsTheTrialSurvey(string reminder, bool answered)
    {
        var survey = _host.Resolve<TrialSurveyViewModel>();
        var completed = 0;
        survey.SurveyActionCompleted += () => completed++;

        survey.SelectedReminderOption = reminder;
        survey.DismissCommand.Execute(null);

        var settings = _host.Resolve<IProjectSettings>();
        Assert.Equal(answered, settings.SurveyAnswered);
        if (!answered)
        {
            // The suppress date must be about seven days ahead; the lower bound allows for time
            // passing during the call.
            Assert.InRange(settings.SurveySuppressDate, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7));
        }

        // Each dismissal raises SurveyActionCompleted exactly once.
        Assert.Equal(1, completed);
    }

    [Fact]
    public void OpensTheSurveyAndMarksItAnswered()
    {
        var started = new List<ProcessStartInfo>();
        // The child scope replaces IProcessProvider so nothing is launched; the recorder returns
        // null instead of a Process.
        using var scope = _host.Container.BeginLifetimeScope(b => b.RegisterInstance<IProcessProvider>(new RecordingProcessProvider(started)));
        var survey = scope.Resolve<TrialSurveyViewModel>();

        survey.TakeSurveyCommand.Execute(null);

        var start = Assert.Single(started);
        // The survey is opened as an https address through shell execute.
        Assert.True(start.UseShellExecute);
        Assert.StartsWith("https://", start.FileName);
        Assert.True(scope.Resolve<IProjectSettings>().SurveyAnswered);
    }

    [Fact]
    public void CountsAnIssueCreatedFromTheContextMenuOnce()
    {
        var origins = new List<GuiMode>();
        EventHandler<UserAction> handler = (_, action) =>
        {
            if (action is CollaborationIssueCreatedUserAction created)
            {
                origins.Add(created.IssueCreationOrigin);
            }
        };
        // CollaborationAction is static, so the handler is removed in finally to keep it out of
        // other tests.
        CollaborationObserver.CollaborationAction += handler;
        try
        {
            // Three calls produce two events, Default then Collaboration, so the context-menu
            // creation and its following OnIssueCreated count as a single issue.
            CollaborationObserver.OnIssueCreatedViaContextMenu(GuiMode.Default);
            CollaborationObserver.OnIssueCreated();
            CollaborationObserver.OnIssueCreated();
        }
        finally
        {
            CollaborationObserver.CollaborationAction -= handler;
        }

        Assert.Equal([GuiMode.Default, GuiMode.Collaboration], origins);
    }

    private sealed class RecordingProcessProvider(List<ProcessStartInfo> started) : IProcessProvider
    {
        public Process? Start(ProcessStartInfo startInfo)
        {
            started.Add(startInfo);
            return null;
        }
    }
}
