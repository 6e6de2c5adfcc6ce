/*
 * Chooses which log files go into a feedback upload. DetermineLogFileActions marks each file to
 * send plain, send zipped or not send. It draws every file from one shared size budget and from
 * separate file-count budgets. The budgets are spent first come, first served, so running
 * SortByDateAndRemoveTooOld first drops old files and gives the newest ones priority.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Eltador.Logging.Collection;

namespace Eltador.ViewModels.Feedback;

public class SmartLogFileFilter
{
    private const int MaxNumFiles = 20;
    private const int MaxNumAdditionalDumpFiles = 2;
    private const int MaxNumZippedFiles = 100;
    private const long MaxSingleFileSize = 100 * 1024 * 1024;
    private const long MaxFilesSize = 240L * 1024 * 1024;
    public static readonly TimeSpan MaxFileAge = TimeSpan.FromDays(100);

    public void SortByDateAndRemoveTooOld(List<LogFileData> logFiles)
    {
        var now = DateTime.UtcNow;
        logFiles.RemoveAll(x => now - x.SortTime > MaxFileAge);
        // The negated comparison sorts the newest files first.
        logFiles.Sort((a, b) => -a.SortTime.CompareTo(b.SortTime));
    }

    public Dictionary<LogFileData, LogFileAction> DetermineLogFileActions(IEnumerable<LogFileData> logFiles, bool includeWindowsEventLogs)
    {
        var result = new Dictionary<LogFileData, LogFileAction>();
        var remainingPlainSize = MaxFilesSize;
        var remainingPlainFiles = MaxNumFiles;
        var remainingZippedFiles = MaxNumZippedFiles;
        var remainingDumpFiles = MaxNumAdditionalDumpFiles;

        foreach (var logFile in logFiles)
        {
            if (string.Equals(Path.GetExtension(logFile.FullPath), ".evtx", StringComparison.InvariantCultureIgnoreCase))
            {
                // Event logs skip every limit but still use up plain size and file count. This can
                // push those budgets below zero.
                if (includeWindowsEventLogs)
                {
                    result[logFile] = LogFileAction.SendPlain;
                    remainingPlainSize -= logFile.FileSize;
                    remainingPlainFiles--;
                }
                else
                {
                    result[logFile] = LogFileAction.DontSend;
                }
            }
            else
            {
                // Example: with 30 MB of budget left, a 40 MB file is not sent even if file slots
                // remain. A later, smaller file can still fit.
                if (logFile.FileSize > MaxSingleFileSize || logFile.FileSize > remainingPlainSize)
                {
                    result[logFile] = LogFileAction.DontSend;
                }
                else if (remainingPlainFiles > 0 || (logFile.Category == LogFileCategory.DumpFile && remainingDumpFiles > 0))
                {
                    result[logFile] = LogFileAction.SendPlain;
                    remainingPlainSize -= logFile.FileSize;
                    remainingPlainFiles--;
                    if (logFile.Category == LogFileCategory.DumpFile)
                    {
                        remainingDumpFiles--;
                    }
                }
                else
                {
                    if (remainingZippedFiles > 0)
                    {
                        result[logFile] = LogFileAction.SendZipped;
                        remainingPlainSize -= logFile.FileSize; //estimate that the zipped version is max as large as the plain
                        remainingZippedFiles--;
                    }
                    else
                    {
                        result[logFile] = LogFileAction.DontSend;
                    }
                }
            }
        }

        return result;
    }
}
