using System.Buffers.Binary;

namespace Golems.Data;

/// <summary>
/// Reads the sections that DatFileWriter writes: a 10-byte header, then a bit stream read from
/// its last byte back to its first while the output is filled from its end back to its start.
/// </summary>
internal sealed class DatFileReader : IDisposable
{
	private readonly Stream _stream;
	private readonly bool _leaveOpen;
	private bool _disposed;
	// The section whose header was read last and whose body is still in the stream.
	private bool _hasSection;
	private byte _initialBitCount;
	private byte _checksum;
	private uint _decompressedLength;
	private int _bodyLength;

	public DatFileReader(Stream stream, bool leaveOpen = false)
	{
		ArgumentNullException.ThrowIfNull(stream);
		if (!stream.CanRead) {
			throw new ArgumentException("Stream must support reading.", nameof(stream));
		}

		_stream = stream;
		_leaveOpen = leaveOpen;
	}

	public void Dispose()
	{
		if (_disposed) {
			return;
		}

		if (!_leaveOpen) {
			_stream.Dispose();
		}

		_disposed = true;
	}

	/// <summary>
	/// Reads the next section header. The body of a section that was not decompressed is skipped
	/// first. Returns false at a clean end of the stream.
	/// </summary>
	public bool TryGetDecompressedLength(out uint length)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_hasSection) {
			_stream.Skip(_bodyLength);
			_hasSection = false;
		}

		Span<byte> header = stackalloc byte[10];
		if (!_stream.TryReadExactly(header)) {
			length = 0;
			return false;
		}

		// Byte 0 is the number of valid bits in the last body byte and byte 1 the XOR of the body
		// bytes. Then come the decompressed length and the section length with its header, both
		// big-endian.
		var sectionLength = BinaryPrimitives.ReadUInt32BigEndian(header[6..]);
		if (header[0] is < 1 or > 8 || sectionLength <= 10 || sectionLength > int.MaxValue) {
			throw new InvalidDataException();
		}

		_initialBitCount = header[0];
		_checksum = header[1];
		_decompressedLength = BinaryPrimitives.ReadUInt32BigEndian(header[2..]);
		_bodyLength = (int)(sectionLength - 10);
		_hasSection = true;
		length = _decompressedLength;
		return true;
	}

	/// <summary>
	/// Decompresses the section whose header was read last into destination, which must be as
	/// long as its decompressed length.
	/// </summary>
	public void Decompress(Span<byte> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_hasSection) {
			throw new InvalidOperationException("No section header was read.");
		}
		if (destination.Length != _decompressedLength) {
			throw new ArgumentException("Invalid length.", nameof(destination));
		}

		var body = new byte[_bodyLength];
		_hasSection = false;
		_stream.ReadExactly(body);

		byte checksum = 0;
		foreach (var b in body) {
			checksum ^= b;
		}
		if (checksum != _checksum) {
			throw new InvalidDataException();
		}

		// The last byte holds _initialBitCount bits from bit 0 up; every earlier byte holds 8,
		// also read from bit 0 up.
		var index = body.Length - 1;
		var bitCount = (int)_initialBitCount;
		uint bits = body[index];

		uint Read(int count)
		{
			uint value = 0;
			for (var i = 0; i < count; i++) {
				if (bitCount == 0) {
					if (index == 0) {
						throw new InvalidDataException();
					}
					bits = body[--index];
					bitCount = 8;
				}
				value = (value << 1) | (bits & 1);
				bits >>= 1;
				bitCount--;
			}
			return value;
		}

		var position = destination.Length;
		while (position > 0) {
			// Tags, read first bit first: 00 and 111 are literal runs, 01, 100 and 101 copies of
			// 2, 3 and 4 bytes, 110 a copy with its own length.
			int length;
			int distance;
			if (Read(1) == 0) {
				if (Read(1) == 0) {
					length = (int)Read(3) + 1;
					distance = 0;
				} else {
					length = 2;
					distance = (int)Read(8) + 1;
				}
			} else if (Read(1) == 0) {
				// 100 copies 3 bytes with a 9-bit distance and 101 copies 4 with a 10-bit one.
				length = (int)Read(1) + 3;
				distance = (int)Read(length + 6) + 1;
			} else if (Read(1) == 1) {
				length = (int)Read(8) + 9;
				distance = 0;
			} else {
				length = (int)Read(8) + 1;
				distance = (int)Read(12) + 1;
			}

			// A copy reads bytes already written above the position, never past the end.
			if (length > position || distance != 0 && position - 1 + distance >= destination.Length) {
				throw new InvalidDataException();
			}

			for (var i = 0; i < length; i++) {
				position--;
				destination[position] = distance == 0 ? (byte)Read(8) : destination[position + distance];
			}
		}

		if (index != 0 || bitCount != 0) {
			throw new InvalidDataException();
		}
	}

	public static uint Get3ReversedBits(uint value) => GetReversedBits(value, 3);

	public static uint Get8ReversedBits(uint value) => GetReversedBits(value, 8);

	public static uint Get9ReversedBits(uint value) => GetReversedBits(value, 9);

	public static uint Get10ReversedBits(uint value) => GetReversedBits(value, 10);

	public static uint Get12ReversedBits(uint value) => GetReversedBits(value, 12);

	/// <summary>
	/// Reverses the low count bits of value; higher bits are dropped. For example, 0b001 over 3
	/// bits gives 0b100.
	/// </summary>
	private static uint GetReversedBits(uint value, int count)
	{
		uint result = 0;
		for (var i = 0; i < count; i++) {
			result = (result << 1) | (value & 1);
			value >>= 1;
		}
		return result;
	}
}
