// Replacement for the maker's library Eltador.Logging.Collection: a log file collected for a bug report.
namespace Eltador.Logging.Collection;

public enum LogFileCategory
{
    LogFile,
    DumpFile,
    EventLog,
}

public sealed class LogFileData
{
    public LogFileData(string fullPath, LogFileCategory category)
    {
        FullPath = fullPath;
        Category = category;
        var info = new FileInfo(fullPath);
        FileSize = info.Exists ? info.Length : 0;
        SortTime = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
    }

    public LogFileData(string fullPath, LogFileCategory category, long fileSize, DateTime sortTime)
    {
        FullPath = fullPath;
        Category = category;
        FileSize = fileSize;
        SortTime = sortTime;
    }

    public string FullPath { get; }
    public LogFileCategory Category { get; }
    /// <summary>Size in bytes.</summary>
    public long FileSize { get; }
    /// <summary>Last write time (UTC), used to sort files newest first.</summary>
    public DateTime SortTime { get; }

    public override string ToString() => FullPath;
}
