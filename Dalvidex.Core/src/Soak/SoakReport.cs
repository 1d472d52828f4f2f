/*
 * Builds the multi-line text summary of a finished soak from a SoakResult, reading its stored
 * counters, derived properties and accounting snapshot in a fixed order and appending one labelled
 * line per topic. Labels are padded with spaces so the values line up in one column. The closing
 * RESULT line follows the same rule as SoakResult.Passed. With no findings, only a short game
 * count can fail the run. Any finding, fatal or warning, forces FAIL after the findings are
 * listed.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalvidex.Core.Soak;

/// <summary>Renders a soak result as the text block the CLI prints.</summary>
public static class SoakReport
{
    public static string Format(SoakResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Used only for the payout-rate percentage; the interpolated N0 and F1 figures are
        // formatted with the current culture.
        var culture = CultureInfo.InvariantCulture;
        var b = new StringBuilder();

        b.AppendLine();
        b.AppendLine("DALVIDEX soak");
        b.AppendLine($"  games            {result.GamesPlayed:N0} of {result.GamesRequested:N0}");
        // Dividing by 1000.0 keeps the fraction, so 125400 ms prints as 125.4 s. Boot time is
        // shown only when the machine became playable; otherwise the note says no coin or press
        // was ever attempted.
        b.AppendLine($"  emulated time    {result.Milliseconds / 1000.0:F1} s " +
                     (result.BecamePlayable
                         ? $"({result.BootMilliseconds / 1000.0:F1} s to become playable)"
                         : "(it never became playable, so it was never offered a coin or pressed at)"));
        // Max throws on an empty sequence, so the longest cycle falls back to 0, matching how the
        // shortest and median properties handle an empty sample.
        b.AppendLine($"  game cycle       {result.ShortestCycleMilliseconds:N0} ms shortest, " +
                     $"{result.MedianCycleMilliseconds:N0} ms median, " +
                     $"{(result.CycleMilliseconds.Count == 0 ? 0 : result.CycleMilliseconds.Max()):N0} ms longest");
        b.AppendLine($"  presses          {result.StartPresses:N0} start, {result.NudgePresses:N0} nudge, " +
                     $"{result.HoldPresses:N0} hold, {result.CollectPresses:N0} collect");
        b.AppendLine($"  holds            {result.HoldWinPresses:N0} keeping a win, " +
                     $"{result.HoldPairPresses:N0} keeping a pair, " +
                     $"{result.HoldSinglePresses:N0} keeping a single, " +
                     $"{result.HoldOffersDeclined:N0} offers declined");
        b.AppendLine($"  hold latching    {result.HoldsConfirmed:N0} confirmed of {result.HoldPresses:N0} " +
                     $"pressed, {result.HoldRetries:N0} retried, {result.HoldsAbandoned:N0} given up, " +
                     $"{result.HoldOffersAbandonedOnMovement:N0} offers dropped on reel movement");
        b.AppendLine($"  offer signal     {result.OfferSignalDisagreements:N0} ticks where the ROM's nudge " +
                     $"counter and the NUDGE lamps disagreed");
        b.AppendLine($"  coins            {result.CoinsAccepted:N0} taken, " +
                     $"{result.CoinsRefused:N0} refused, {result.CoinsDispensed:N0} paid out");
        b.AppendLine($"  money            staked {result.Staked:N0}p, banked {result.Won:N0}p");
        // P1 reads the ratio as a fraction, so 0.9234 prints as 92.3 % in the invariant culture.
        b.AppendLine("  return to player " + result.ReturnToPlayer.ToString("P1", culture) +
                     " (informational; converges only over thousands of games)");
        var accounting = result.Accounting;
        // TargetPercent is nullable. The empty property pattern matches any non-null value and
        // binds it, and null is reported as no plug fitted.
        b.AppendLine("  target payout    " + (accounting.TargetPercent switch
        {
            { } percent => $"{percent}% (set by the machine's percentage plug)",
            null => "none (no percentage plug fitted)",
        }));
        b.AppendLine($"  accounting       {accounting.GamesPlayed:N0} games, staked {accounting.StakedPence:N0}p, " +
                     $"won {accounting.WinningsPence:N0}p, cash in {accounting.CashInPence:N0}p");
        b.AppendLine($"  losing spins     {accounting.CurrentLosingSpins:N0} current, " +
                     $"{accounting.HighestLosingSpins:N0} highest");
        // Each ROM meter total is followed by its session counterpart, shown in brackets with a
        // plus sign.
        b.AppendLine($"  ROM meters       games {accounting.MeterGamesPlayed:N0} (+" +
                     $"{accounting.SessionMeterGamesPlayed:N0}), " +
                     $"turnover {accounting.MeterTurnoverPence:N0}p (+" +
                     $"{accounting.SessionMeterTurnoverPence:N0}p), " +
                     $"cash in {accounting.MeterCashInPence:N0}p (+" +
                     $"{accounting.SessionMeterCashInPence:N0}p), " +
                     $"won {accounting.MeterWinningsPence:N0}p (+" +
                     $"{accounting.SessionMeterWinningsPence:N0}p)");
        // ReelDisplayChecked is true only when both flags below are true, so the reason is chosen
        // from those two flags. The four arms cover every combination, so no default arm is
        // needed.
        if (!result.ReelDisplayChecked)
        {
            var cause = (result.ReelDisplayBandsKnown, result.ReelDisplayIndexAddressesKnown) switch
            {
                (false, false) => "its own reel bands and ROM symbol-index addresses are missing",
                (false, true) => "its own reel bands are missing",
                (true, false) => "its own ROM symbol-index addresses are missing",
                (true, true) => "the display check did not run",
            };
            b.AppendLine($"  reel display     unmeasured ({cause})");
        }

        // With no findings, Passed can only be false because GamesPlayed fell short of
        // GamesRequested, which is why that reason is printed.
        if (result.Findings.Count == 0)
        {
            b.AppendLine(result.Passed ? "  RESULT           PASS" : "  RESULT           FAIL (fewer games than requested)");
            return b.ToString();
        }

        b.AppendLine($"  findings         {result.Findings.Count}");
        foreach (var finding in result.Findings)
        {
            // The warn tag is padded to five characters to match FATAL, so the finding kinds line
            // up.
            b.AppendLine($"    [{(finding.Fatal ? "FATAL" : "warn ")}] {finding.Kind} " +
                         $"at {finding.Milliseconds:N0} ms: {finding.Detail}");
        }

        // Passed needs an empty findings list, so a run with only warnings still ends as FAIL.
        b.AppendLine("  RESULT           FAIL");
        return b.ToString();
    }
}
