/*
 * Reports the outcome of UpdateChecker.DownloadAndStageAsync: what happened, a line of detail for
 * the user (the failure reason, or where the build was staged) and the version now ready, which is
 * null unless a build was staged.
 */
namespace Dalvidex.WinUI.Updates;

internal sealed record UpdateApplyResult(UpdateApplyOutcome Outcome, string Detail, string? InstalledVersion);
