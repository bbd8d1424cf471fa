/*
 * Client platforms; Swagger lists them as 0 = Unknown, 1 = Android, 2 = iOS.
 */
namespace FENVOZO.Models;

public enum PlatformTypes
{
    Unknown,
    Android,
    iOS,
}
