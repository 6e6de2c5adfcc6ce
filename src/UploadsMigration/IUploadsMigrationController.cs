/*
 * Migrates uploads asynchronously, reporting progress and returning a result; the token allows
 * cancellation.
 */
using Eltador.Progress;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.UploadsMigration;

public interface IUploadsMigrationController
{
    Task<UploadsMigrationResult> MigrateUploadsAsync(IProgressInfo progressInfo, CancellationToken ct);
}
