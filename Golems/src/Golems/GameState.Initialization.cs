using System;
using Golems.Data;

namespace Golems;

internal sealed partial class GameState
{
    /// <summary>
    /// Feet of a released golem, measured down from the top of its entrance gadget.
    /// </summary>
    private const int _releaseYOffset = 14;

    /// <summary>
    /// One entry per level gadget slot, so the slot index is the gadget index that the effect map
    /// and the renderers use. Unused slots stay empty and never animate. Traps start with Running
    /// clear; a golem stepping on one sets it (StepGolemUpdateEffect).
    /// </summary>
    private void InitializeGadgetStates(Level level, ReadOnlySpan<GadgetInfo> gadgetInfos)
    {
        for (var i = 0; i < _gadgets.Length; i++)
        {
            var levelGadget = level.Gadgets[i];

            if (levelGadget.Unused)
            {
                continue;
            }

            ref readonly var gadgetInfo = ref gadgetInfos[levelGadget.Id];
            ref var gadget = ref _gadgets[i];

            gadget.Animation = gadgetInfo.Effect == Effect.Trap
                ? gadgetInfo.Animation & ~GadgetAnimation.Running
                : gadgetInfo.Animation;
            gadget.FrameIndex = gadgetInfo.StartFrameIndex;
            gadget.FrameCount = gadgetInfo.FrameCount;
            gadget.IsEntrance = levelGadget.Id == _entranceGadgetId;
            gadget.TrapSound = gadgetInfo.TrapSound;
        }
    }

    /// <summary>
    /// The entrances are taken in slot order and spread over the four release slots, repeating
    /// when there are fewer than four. Two entrances go 0, 1, 1, 0 where Has0110ReleaseOrder says
    /// so, and 0, 1, 0, 1 otherwise. A level with no entrance releases from 0, 0.
    /// </summary>
    private void InitializeReleaseCoordinates(Level level)
    {
        Span<Point> entrancePoints = stackalloc Point[_releasePoints.Length];
        var entranceCount = 0;

        foreach (var levelGadget in level.Gadgets)
        {
            if (levelGadget.Unused || levelGadget.Id != _entranceGadgetId || entranceCount == entrancePoints.Length)
            {
                continue;
            }

            entrancePoints[entranceCount++] = new Point(
                (short)(levelGadget.X + ReleaseXOffset),
                (short)(levelGadget.Y + _releaseYOffset + 16));
        }

        if (entranceCount == 0)
        {
            return;
        }

        for (var i = 0; i < _releasePoints.Length; i++)
        {
            var entranceIndex = entranceCount == 2 && Has0110ReleaseOrder
                ? (i + 1) >> 1 & 1
                : i % entranceCount;

            _releasePoints[i] = entrancePoints[entranceIndex];
        }
    }
}
