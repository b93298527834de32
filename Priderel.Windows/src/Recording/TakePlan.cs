/*
 * Plans a take as one main file with its audio plan, extra labelled per-target files, and an
 * optional camera file.
 */
using Priderel.Core;
using Priderel.Windows.Capture;

namespace Priderel.Windows.Recording;

public sealed record TakeMember(CaptureTarget Target, AudioPlan Audio, TakeFile File, string Label);

public sealed record TakePlan(
    TakeFile FileOne,
    AudioPlan FileOneAudio,
    IReadOnlyList<TakeMember> Extras,
    TakeFile? Camera);
