/*
 * License kinds considered for migration; Undefined is the default value.
 */
namespace Eltador.ViewModels.UploadsMigration
{
    public enum MigrationLicenseType
    {
        Undefined,
        Trial,
        Educational,
        NotForResale
    }
}
