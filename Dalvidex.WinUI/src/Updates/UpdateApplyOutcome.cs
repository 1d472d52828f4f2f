/*
 * Names how an attempt to download and stage an offered release ended.
 */
namespace Dalvidex.WinUI.Updates;

internal enum UpdateApplyOutcome
{
    /// <summary>Nothing was staged; the running build is unchanged.</summary>
    Failed,

    /// <summary>The release carries published corrections only, so there is no build to stage.</summary>
    CorrectionOnly,

    /// <summary>The new build was downloaded, verified and staged for the next launch.</summary>
    Staged
}
