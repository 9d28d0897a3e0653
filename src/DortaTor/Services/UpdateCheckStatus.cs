/*
 * Names three results an update check can have, including failure.
 */
namespace DortaTor.Services;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}
