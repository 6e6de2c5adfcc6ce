// Replacement for the maker's feedback service client (namespace Eltador.Feedback.Client): a feedback or bug report is written as a zip (report.json plus the attached files) into a folder instead of being sent.
using System.IO.Compression;
using Newtonsoft.Json;

namespace Eltador.Feedback.Client;

/// <summary>One attached file and whether it goes into the report zipped.</summary>
public sealed class FeedbackAttachment
{
    public string FilePath { get; init; } = string.Empty;
    public bool Zipped { get; init; }
}

/// <summary>A feedback message or bug report.</summary>
public sealed class FeedbackData
{
    public string Name { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public int RendererErrorCode { get; init; }
    public string? SettingsData { get; init; }
    public List<FeedbackAttachment> Attachments { get; init; } = new();
}

public interface IFeedbackClient
{
    /// <summary>Sends the report; returns its id.</summary>
    Task<Guid> SendAsync(FeedbackData data, CancellationToken cancellationToken = default);
}

/// <summary>Writes each report as &lt;folder&gt;/&lt;id&gt;.zip.</summary>
public sealed class FolderFeedbackClient : IFeedbackClient
{
    private readonly string _folder;

    public FolderFeedbackClient(string folder) => _folder = folder;

    public async Task<Guid> SendAsync(FeedbackData data, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(data.Subject) && string.IsNullOrWhiteSpace(data.Body))
            throw new ArgumentException("A report needs a subject or a body.", nameof(data));

        Directory.CreateDirectory(_folder);
        var id = Guid.NewGuid();
        var path = Path.Combine(_folder, id + ".zip");
        await using var file = File.Create(path);
        using var archive = new ZipArchive(file, ZipArchiveMode.Create);

        var report = archive.CreateEntry("report.json");
        await using (var writer = new StreamWriter(report.Open()))
        {
            await writer.WriteAsync(JsonConvert.SerializeObject(new
            {
                data.Name, data.Email, data.Subject, data.Body, data.RendererErrorCode, data.SettingsData,
                Attachments = data.Attachments.Select(a => Path.GetFileName(a.FilePath)).ToList(),
            }, Formatting.Indented)).ConfigureAwait(false);
        }

        foreach (var attachment in data.Attachments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = "attachments/" + Path.GetFileName(attachment.FilePath);
            archive.CreateEntryFromFile(attachment.FilePath, name, attachment.Zipped ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
        }

        return id;
    }
}
