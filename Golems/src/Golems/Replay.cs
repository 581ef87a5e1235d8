/*
 * Holds a recorded run as a game mode, a done flag, a saved count, a total step count and a list
 * of steps ordered by step number, and converts it to and from a compact binary form. The
 * constructor enforces the ordering and range rules. LoadFrom also checks per-step field
 * consistency before calling the constructor. Steps are written as 6-byte records after a 4-byte
 * header, with step number and release rate stored as differences from the previous step. The
 * replay-file variants put a 32-byte level name and a problem hash in front.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;

namespace Golems;

internal sealed class Replay : IEquatable<Replay?>
{
	public readonly GameMode GameMode;
	public readonly bool Done;
	public readonly byte SavedCount;
	public readonly uint StepCount;
	public readonly ImmutableArray<ReplayStep> ReplaySteps;

	public Replay(GameMode gameMode, bool done, byte savedCount, uint stepCount, ImmutableArray<ReplayStep> replaySteps)
	{
		if (!Enum.IsDefined<GameMode>(gameMode))
			throw new ArgumentException("Invalid value.", nameof(gameMode));
		// The saved count shares a header byte with the done flag, which takes bit 7, so it must
		// fit in 7 bits.
		ArgumentOutOfRangeException.ThrowIfGreaterThan(savedCount, 127);

		uint previousStepCount = 0;
		foreach (var replayStep in replaySteps)
		{
			if (replayStep.StepCount < previousStepCount)
				throw new ArgumentException("Replay step counts are not monotonically increasing.", nameof(replaySteps));
			if (replayStep.StepCount >= stepCount)
				throw new ArgumentException("Replay step count is after end of replay.");

			// Setting the floor one past the current step makes counts strictly increasing: steps
			// at 4 and then 4 fail, because 4 is below 5.
			previousStepCount = replayStep.StepCount + 1;
		}

		GameMode = gameMode;
		Done = done;
		SavedCount = savedCount;
		StepCount = stepCount;
		ReplaySteps = replaySteps;
	}

	public void WriteReplayFileTo(Stream stream, ReadOnlySpan<byte> levelName, ReadOnlySpan<byte> problemHash)
	{
		ArgumentNullException.ThrowIfNull(stream, nameof(stream));
		if (!stream.CanWrite)
			throw new ArgumentException("Stream must support writing.", nameof(stream));

		if (levelName.Length != 32)
			throw new ArgumentException("Invalid length.", nameof(levelName));
		if (problemHash.Length != GameState.ProblemHashLength)
			throw new ArgumentException("Invalid length.", nameof(problemHash));

		stream.Write(levelName);
		stream.Write(problemHash);
		WriteTo(stream);
	}

	public void WriteTo(Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream, nameof(stream));
		if (!stream.CanWrite)
			throw new ArgumentException("Stream must support writing.", nameof(stream));

		// The header stores the total in 16 bits; since every step is below the total, each step
		// delta also fits in a ushort.
		if (StepCount > 0xFFFF)
			throw new NotSupportedException();

		using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);

		Span<byte> headerBuffer = stackalloc byte[2 + 2 + 2];
		// The high nibble is format version 0 and the low nibble is the mode; in byte 1, bit 7 is
		// set when the replay is not done, so saved count 5 on an unfinished replay is written as
		// 0x85.
		headerBuffer[0] = (byte)(0x0 | (byte)GameMode);
		headerBuffer[1] = (byte)((Done ? 0 : 0x80) | SavedCount);
		BinaryPrimitives.WriteUInt16LittleEndian(headerBuffer.Slice(2), (ushort)StepCount);
		writer.Write(headerBuffer.Slice(0, 1 + 1 + 2));

		Span<byte> stepBuffer = headerBuffer.Slice(0, 2 + 1 + 1 + 1 + 1);
		uint previousStepCount = 0;
		byte previousReleaseRate = 0;
		foreach (var step in ReplaySteps)
		{
			uint stepCountAdd = step.StepCount - previousStepCount;
			previousStepCount = step.StepCount;

			// Release rate deltas wrap modulo 256, and the loader's byte addition wraps back: 250
			// then 5 stores 11, and 250 + 11 reads back as 5.
			byte releaseRateAdd = (byte)(step.ReleaseRate - previousReleaseRate);
			previousReleaseRate = step.ReleaseRate;

			BinaryPrimitives.WriteUInt16LittleEndian(stepBuffer, (ushort)stepCountAdd);
			stepBuffer[2] = releaseRateAdd;
			stepBuffer[3] = (byte)step.Action;
			stepBuffer[4] = step.GolemIndex;
			stepBuffer[5] = step.XYOffset;
			writer.Write(stepBuffer);
		}
	}

	public static Replay LoadReplayFileFrom(Stream stream, Span<byte> levelName, Span<byte> problemHash)
	{
		ArgumentNullException.ThrowIfNull(stream, nameof(stream));
		if (!stream.CanRead)
			throw new ArgumentException("Stream must support reading.", nameof(stream));

		if (levelName.Length != 32)
			throw new ArgumentException("Invalid length.", nameof(levelName));
		if (problemHash.Length != GameState.ProblemHashLength)
			throw new ArgumentException("Invalid length.", nameof(problemHash));

		stream.ReadExactly(levelName);
		stream.ReadExactly(problemHash);
		return LoadFrom(stream);
	}

	public static Replay LoadFrom(Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream, nameof(stream));
		if (!stream.CanRead)
			throw new ArgumentException("Stream must support reading.", nameof(stream));

		Span<byte> headerBuffer = stackalloc byte[2 + 2 + 2];
		stream.ReadExactly(headerBuffer.Slice(0, 1 + 1 + 2));
		byte version = (byte)(headerBuffer[0] >> 4);
		var gameMode = (GameMode)(headerBuffer[0] & 0b00001111);
		// A clear bit 7 means done, the inverse of the bit the writer sets.
		bool done = (headerBuffer[1] & 0b10000000) == 0;
		byte savedCount = (byte)(headerBuffer[1] & 0b01111111);
		ushort stepCount = BinaryPrimitives.ReadUInt16LittleEndian(headerBuffer.Slice(2));

		if (version != 0x00)
			throw new InvalidDataException();
		if (!Enum.IsDefined<GameMode>(gameMode))
			throw new InvalidDataException();
		
		var replaySteps = new List<ReplayStep>();

		Span<byte> stepBuffer = headerBuffer.Slice(0, 2 + 1 + 1 + 1 + 1);
		uint replayStepCount = 0;
		byte releaseRate = 0;
		while (true)
		{
			// Records are read until the stream ends exactly on a record boundary; a partial
			// record throws EndOfStreamException.
			int count = stream.ReadAtLeast(stepBuffer, stepBuffer.Length, throwOnEndOfStream: false);
			if (count < stepBuffer.Length)
			{
				if (count == 0)
					break;
				else
					throw new EndOfStreamException();
			}

			ushort stepCountAdd = BinaryPrimitives.ReadUInt16LittleEndian(stepBuffer);
			byte releaseRateAdd = stepBuffer[2];
			var action = (StepAction)stepBuffer[3];
			byte golemIndex = stepBuffer[4];
			byte xyOffset = stepBuffer[5];

			replayStepCount += stepCountAdd;
			releaseRate += releaseRateAdd;
			// A zero delta is allowed only for a first step at count 0; anywhere else it would
			// repeat a step count, which the constructor also rejects.
			if (stepCountAdd == 0 && (replayStepCount != 0 || replaySteps.Count != 0))
				throw new InvalidDataException();

			if (replayStepCount >= stepCount)
				throw new InvalidDataException();

			if (action > StepAction.AssignDigSkill)
				throw new InvalidDataException();
			// == binds tighter than !=, so this requires actions below AssignClimbSkill to carry
			// NoGolemIndex and any other action a different index; the next check applies the same
			// rule to the offset and InvalidXYOffset.
			if (golemIndex == GameState.NoGolemIndex != action < StepAction.AssignClimbSkill)
				throw new InvalidDataException();
			if (xyOffset == GameState.Results.InvalidXYOffset != action < StepAction.AssignClimbSkill)
				throw new InvalidDataException();

			replaySteps.Add(new ReplayStep(replayStepCount, releaseRate, action, golemIndex, xyOffset));
		}
		return new Replay(gameMode, done, savedCount, stepCount, ImmutableArray.ToImmutableArray(CollectionsMarshal.AsSpan(replaySteps)));
	}

	public override bool Equals(object? obj) => Equals(obj as Replay);

	public bool Equals(Replay? replay)
	{
		return replay != null && GameMode == replay.GameMode && Done == replay.Done && SavedCount == replay.SavedCount && StepCount == replay.StepCount && ReplaySteps.AsSpan().SequenceEqual(replay.ReplaySteps.AsSpan());
	}

	/// <summary>
	/// Steps are left out of the hash; this stays consistent with Equals because every hashed field
	/// is also compared there.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(GameMode, Done, SavedCount, StepCount);
}
