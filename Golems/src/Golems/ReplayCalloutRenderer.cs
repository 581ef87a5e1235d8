/*
 * Draws short-lived skill icons above golems. Construction pre-renders sixteen 14x14 icons from
 * sprite frames, two per skill: an even index for facing right and an odd index for facing left.
 * AddCallout appends an entry stamped with the current time, and ExpireCallouts drops entries
 * older than half a second from the front of the queue. Render blits whatever is still queued onto
 * a frame buffer, placed relative to each golem's current position.
 */
using Golems.Data;
using System.Diagnostics;

namespace Golems;

internal sealed class ReplayCalloutRenderer
{
    /// <summary>
    /// Half a second in Stopwatch ticks, since Stopwatch.Frequency is ticks per second.
    /// </summary>
    private static readonly long _persistTicks = Stopwatch.Frequency / 2;
    private const int _skillImageWidth = 14;
    private const int _skillImageHeight = 14;
    private readonly ReplayableGameState _gameState;
    private readonly byte[][] _skillImages;
    private readonly Queue<Callout> _callouts = [];

    public ReplayCalloutRenderer(ReplayableGameState gameState, VgaMain0 vgaMain0)
    {
        _skillImages = CreateSkillImages(vgaMain0);
        _gameState = gameState;
    }

    public bool ExpireCallouts()
    {
        var currentTimestamp = Stopwatch.GetTimestamp();
        var expired = false;

        // Entries are only appended with the current time, so the queue is in timestamp order;
        // once the oldest entry is still fresh, every later one is too, and the loop can stop.
        while (
            _callouts.TryPeek(out var callout) &&
            currentTimestamp - callout.Timestamp > _persistTicks)
        {
            _callouts.Dequeue();
            expired = true;
        }

        // True when at least one callout was removed, so the caller can tell that the drawn set
        // has changed.
        return expired;
    }

    /// <summary>
    /// Shows the skill over the golem's head, facing the way the golem faces.
    /// </summary>
    public void AddCallout(StepAction action, byte golemIndex)
    {
        var facingLeft = _gameState.Golems[golemIndex].Direction == ViewRenderer.FlipDirection.Left;
        // Each skill owns two adjacent images. For example, AssignClimbSkill facing left gives (0
        // << 1) + 1 = 1. The action must be at or above AssignClimbSkill for the index to fall
        // inside the sixteen-entry table.
        var imageIndex = ((action - StepAction.AssignClimbSkill) << 1) + (facingLeft ? 1 : 0);

        _callouts.Enqueue(new Callout(Stopwatch.GetTimestamp(), imageIndex, golemIndex));
    }

    /// <summary>
    /// Draws each callout centred above its golem, with 0 as transparent.
    /// </summary>
    public void Render(byte[] image, int width, int height, int viewX)
    {
        var golems = _gameState.Golems;

        foreach (var callout in _callouts)
        {
            // The golem is read by reference from the span, so the struct is not copied; a callout
            // whose golem no longer exists is skipped but stays queued until it expires.
            ref readonly var golem = ref golems[callout.GolemIndex];

            if (golem.Nonexistent)
            {
                continue;
            }

            // X is moved into view coordinates by viewX and the terrain view offset, then shifted
            // left by half the icon width (7) to centre it. Y puts the icon's bottom edge at the
            // golem's top (Y + TopOffset).
            Vga.BlitKeyed(
                _skillImages[callout.ImageIndex],
                _skillImageWidth, _skillImageHeight,
                image,
                width, height,
                golem.X - viewX - ViewRenderer.TerrainImageViewXOffset - (_skillImageWidth >> 1),
                golem.Y + golem.TopOffset - _skillImageHeight);
        }
    }

    /// <summary>
    /// Builds each icon by blitting one sprite frame, up to 16x16, into a blank 14x14 buffer, with
    /// a per-frame offset chosen in the switch.
    /// </summary>
    private static byte[][] CreateSkillImages(VgaMain0 vgaMain0)
    {
        var skillImages = new byte[16][];

        for (var i = 0; i < skillImages.Length; i++)
        {
            var image = new byte[_skillImageWidth * _skillImageHeight];

            (var sourceFrames, var width, var height, var offsetX, var offsetY) = i switch
            {
                0 => (vgaMain0.ClimbingFrames[1], 16, 12, -1, 0),
                1 => (vgaMain0.ClimbingFrames[9], 16, 12, 4, 0),
                2 => (vgaMain0.FloatingFrames[6], 16, 16, 1, 0),
                3 => (vgaMain0.FloatingFrames[14], 16, 16, 2, 0),
                4 or 5 => (vgaMain0.WrithingFrames[6], 16, 10, 1, -2),
                6 => (vgaMain0.BlockingFrames[0], 16, 10, 2, -2),
                7 => (vgaMain0.BlockingFrames[8], 16, 10, 2, -2),
                8 => (vgaMain0.BuildingFrames[8], 16, 13, 2, 1),
                9 => (vgaMain0.BuildingFrames[24], 16, 13, 2, 1),
                10 => (vgaMain0.BashingFrames[0], 16, 10, 1, -2),
                11 => (vgaMain0.BashingFrames[32], 16, 10, 2, -2),
                12 => (vgaMain0.MiningFrames[0], 16, 13, -1, -1),
                13 => (vgaMain0.MiningFrames[24], 16, 13, 4, -1),
                14 => (vgaMain0.DiggingFrames[0], 16, 14, 2, -1),
                15 => (vgaMain0.DiggingFrames[8], 16, 14, 1, -1),
                _ => throw new UnreachableException(),
            };

            // The destination position is the negated offset, so a positive offset moves the frame
            // left or up inside the 14x14 box and a negative one moves it right or down.
            Vga.Blit(
                sourceFrames.AsSpan(),
                width, height,
                image,
                _skillImageWidth, _skillImageHeight,
                -offsetX, -offsetY);

            skillImages[i] = image;
        }

        return skillImages;
    }

    /// <summary>
    /// A queued icon: its enqueue time for expiry, its index into the image table and the golem
    /// slot to follow.
    /// </summary>
    private readonly struct Callout
    {
        public readonly long Timestamp;
        public readonly int ImageIndex;
        public readonly byte GolemIndex;

        public Callout(long timestamp, int imageIndex, byte golemIndex)
        {
            Timestamp = timestamp;
            ImageIndex = imageIndex;
            GolemIndex = golemIndex;
        }
    }
}
