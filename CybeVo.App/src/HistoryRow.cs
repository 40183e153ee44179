/*
 * Immutable record of one finished run, from its result and UTC finish time to its source and
 * destination.
 */
using System;
using System.Threading.Tasks;

namespace CybeVo.App;

public sealed record HistoryRow(
    string Id,
    string Log,
    string Task,
    string Result,
    string Outcome,
    DateTime FinishedUtc,
    string Source,
    string Destination,
    string Mode,
    bool CanSchedule,
    bool CanAct);
