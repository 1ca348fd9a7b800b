/*
 * Result of an update attempt: none made, succeeded, or failed.
 */
namespace CalnoTor.Core.Update;

public enum UpdateAttemptOutcome
{
    None,
    Succeeded,
    Failed,
}
