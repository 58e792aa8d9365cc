using System;
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A reactive piece of behavior. <paramref name="On"/> names the event that
/// fires the trigger; <paramref name="If"/> is zero or more conditions;
/// <paramref name="Do"/> is an ordered list of effects.
///
/// <paramref name="Subject"/> is an optional reference to the record the
/// event concerns. Nullable so triggers can omit it.
/// </summary>
public sealed record TriggerRecord(
    RecordId Id,
    string On,
    RecordId? Subject,
    IReadOnlyList<TriggerCondition> If,
    IReadOnlyList<TriggerEffect> Do);
