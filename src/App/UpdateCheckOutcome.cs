/*
 * Eight results an update check or install attempt can end in; UpdatePrompt.Describe turns each
 * into a message.
 */
namespace pelneNor.App;

internal enum UpdateCheckOutcome
{
    UpToDate = 0,
    Ready = 1,
    ReadyButDeclined = 2,
    ApplyFailed = 3,
    AlreadyChecking = 4,
    UpdaterMissing = 5,
    Refused = 6,
    Failed = 7,
}
