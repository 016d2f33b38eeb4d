using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IProgressReportingService
{
    void ReportProgress(FileDownloadDetails details, Action<FileDownloadDetails> callback);
    void ForceReportProgress(FileDownloadDetails details, Action<FileDownloadDetails> callback);
    void CleanupProgress(FileDownloadDetails details);
}
