/*
 * One recorded action in a replay: the step it applies on, the release rate in effect, the action
 * itself, and, for skill assignments, the golem index and packed selection offset. Equality
 * compares all five fields.
 */
using System.Diagnostics;

namespace Golems;

[DebuggerDisplay("[{StepCount}] {ReleaseRate} {Action}({GolemIndex}, {XOffset}, {YOffset})")]
internal readonly struct ReplayStep : IEquatable<ReplayStep>
{
    public ReplayStep(
        uint stepCount,
        byte releaseRate,
        StepAction action,
        byte golemIndex,
        byte xyOffset)
    {
        // Skill actions are the values from AssignClimbSkill to AssignDigSkill; anything higher is
        // rejected.
        if (action > StepAction.AssignDigSkill)
        {
            throw new ArgumentException("Invalid action.", nameof(action));
        }

        // A golem index is present exactly when the action is a skill assignment: actions below
        // AssignClimbSkill must carry NoGolemIndex, and skill actions must carry a real index.
        if ((golemIndex == GameState.NoGolemIndex) != (action < StepAction.AssignClimbSkill))
        {
            throw new ArgumentException(
                "Invalid value for action.",
                nameof(golemIndex));
        }

        // The same rule applies to the offset: it is InvalidXYOffset for non-skill actions and a
        // real offset for skill actions.
        if ((xyOffset == GameState.Results.InvalidXYOffset) != (action < StepAction.AssignClimbSkill))
        {
            throw new ArgumentException(
                "Invalid value for action.",
                nameof(xyOffset));
        }

        StepCount = stepCount;
        ReleaseRate = releaseRate;
        Action = action;
        GolemIndex = golemIndex;
        XYOffset = xyOffset;
    }

    public uint StepCount { get; }

    public byte ReleaseRate { get; }

    public StepAction Action { get; }

    public byte GolemIndex { get; }

    public byte XYOffset { get; }

    /// <summary>
    /// XYOffset packs two 4-bit values, X in the low nibble and Y in the high one; for example,
    /// 0x3A gives X 10 and Y 3.
    /// </summary>
    public int XOffset => XYOffset & 0xf;

    public int YOffset => XYOffset >> 4;

    public override bool Equals(object? obj)
    {
        return obj is ReplayStep step && Equals(step);
    }

    public bool Equals(ReplayStep step)
    {
        return
            StepCount == step.StepCount &&
            ReleaseRate == step.ReleaseRate &&
            Action == step.Action &&
            GolemIndex == step.GolemIndex &&
            XYOffset == step.XYOffset;
    }
}
