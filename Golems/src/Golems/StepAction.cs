namespace Golems;

/// <summary>
/// An action to perform on the next animation step.
/// </summary>
enum StepAction : byte
{
    /// <summary>
    /// NoAction must stay zero so a default value queues nothing.
    /// </summary>
    NoAction,
    Nuke,
    AssignClimbSkill,
    AssignFloatSkill,
    AssignBombSkill,
    AssignBlockSkill,
    AssignBuildSkill,
    AssignBashSkill,
    AssignMineSkill,
    AssignDigSkill,
}
