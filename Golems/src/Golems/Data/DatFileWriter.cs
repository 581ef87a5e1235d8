/*
 * Compresses a byte span into one record on a writable stream: a 10-byte header followed by a
 * bit-packed body. Search runs a backward dynamic program over the input that picks, for each
 * position, the literal run or back-reference needing the fewest bits from there to the end.
 * Compress then walks those chosen steps from the start, packs each one's fields into a 32-bit
 * accumulator and emits whole bytes through a buffer. On seekable streams the header is written
 * after the body by seeking back to it; otherwise the body is held in a pooled array and written
 * after the header.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Golems.Data;

internal sealed class DatFileWriter : IDisposable
{
	/// <summary>
	/// One encoding step. Distance == 0 means a literal run of Length bytes. Otherwise the Length
	/// bytes equal the bytes Distance positions further on.
	/// </summary>
	private readonly struct Step
	{
		/// <summary>
		/// At most 264 for a literal run and 256 for a match, so it fits in 16 bits; Distance
		/// reaches at most 4096.
		/// </summary>
		public readonly ushort Length;
		public readonly ushort Distance;

		public Step(ushort length, ushort distance)
		{
			Length = length;
			Distance = distance;
		}
	}

	private const int _shortLiteralMaxLength = 8;
	private const int _longLiteralMaxLength = 264;

	private readonly Stream _stream;
	private readonly bool _leaveOpen;
	/// <summary>
	/// Staging buffer reused across calls, present only for seekable streams; when null the body
	/// must be collected in a rented array before the header can go out.
	/// </summary>
	private readonly byte[]? _buffer;
	private bool _disposed;

	public DatFileWriter(Stream stream, bool leaveOpen = false)
	{
		ArgumentNullException.ThrowIfNull(stream);
		if (!stream.CanWrite) {
			throw new ArgumentException("Stream must support writing.", nameof(stream));
		}

		_stream = stream;
		_leaveOpen = leaveOpen;
		_buffer = stream.CanSeek ? new byte[4096] : null;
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
	/// Throws on an empty span. Each call appends one complete record, and the body size is known
	/// from Search beforehand, which lets the header be written either before or after the body.
	/// </summary>
	public void Compress(ReadOnlySpan<byte> source)
	{
		if (source.Length == 0) {
			throw new ArgumentException("Invalid length.", nameof(source));
		}

		ThrowIfDisposed();

		var steps = Search(source, out var bitLength);
		// Header byte 0 holds how many bits of the last body byte are used, 1 to 8: a 21-bit body
		// gives 3 bytes with 5 bits in the last, and a 24-bit body gives 3 bytes with 8.
		var restBitCount = bitLength & 7;
		uint byteLength = bitLength >> 3;
		if (restBitCount == 0) {
			restBitCount = 8;
		} else {
			byteLength++;
		}
		// Record size including the header; it is stored in the header and used to seek back to
		// the header's start.
		var totalLength = byteLength + 10;

		byte[] buffer;
		var bufferOffset = 0;

		void WriteHeader(uint initialBitCount, byte checksum, uint decompressedLength, uint compressedLength)
		{
			Span<byte> header = stackalloc byte[10];
			header[0] = (byte)initialBitCount;
			header[1] = checksum;
			BinaryPrimitives.WriteUInt32BigEndian(header[2..], decompressedLength);
			BinaryPrimitives.WriteUInt32BigEndian(header[6..], compressedLength);

			_stream.Write(header);
		}

		if (_buffer is null) {
			// The rented array holds at least byteLength bytes, so the whole body fits and stays
			// in memory until the header has been written ahead of it.
			buffer = ArrayPool<byte>.Shared.Rent((int)byteLength);
		} else {
			// Reserve the header's 10 bytes; they are filled once the checksum is known.
			_stream.Seek(10, SeekOrigin.Current);
			buffer = _buffer;
		}

		try {
			// XOR of every body byte; header bytes are not included.
			byte checksum = 0;
			void WriteByte(byte b)
			{
				if (bufferOffset == buffer.Length) {
					_stream.Write(buffer);
					bufferOffset = 0;
				}
				checksum ^= b;
				buffer[bufferOffset++] = b;
			}

			uint bits = 0;
			var bitCount = 0;

			// Writes the oldest whole bytes, most significant first, leaving fewer than 8 bits
			// pending; shifting left by 32 − bitCount also drops stale bits above the pending
			// ones. Callers flush before an append would push bitCount past 32.
			void FlushBits()
			{
				var alignedBits = bits << (32 - bitCount);
				do {
					WriteByte((byte)(alignedBits >> 24));
					alignedBits <<= 8;
					bitCount -= 8;
				} while (bitCount >= 8);
			}

			var position = 0;
			// Each step appends its fields and then a tag. A literal run puts its bytes first,
			// then a 3-bit count (length − 1) with tag 00 for 1–8 bytes, or an 8-bit count
			// (length − 9) with tag 111 for 9–264 bytes. Matches of length 2, 3 and 4 use 8-, 9-
			// and 10-bit distance fields (distance − 1) with tags 10, 001 and 101.
			while (position < source.Length) {
				var step = steps[position];
				if (step.Distance == 0) {
					for (var i = 0; i < step.Length; i++) {
						if (bitCount > 32 - 8) {
							FlushBits();
						}
						bitCount += 8;
						bits <<= 8;
						bits |= DatFileReader.Get8ReversedBits(source[position + i]);
					}
					if (step.Length < 8 + 1) {
						if (bitCount > 32 - (3 + 2)) {
							FlushBits();
						}
						bitCount += 3 + 2;
						bits <<= 3 + 2;
						bits |= (DatFileReader.Get3ReversedBits(step.Length - 1u) << 2) | 0b00;
					} else {
						if (bitCount > 32 - (8 + 3)) {
							FlushBits();
						}
						bitCount += 8 + 3;
						bits <<= 8 + 3;
						bits |= (DatFileReader.Get8ReversedBits(step.Length - (8u + 1)) << 3) | 0b111;
					}
				} else if (step.Length == 2 && step.Distance <= 256) {
					if (bitCount > 32 - (8 + 2)) {
						FlushBits();
					}
					bitCount += 8 + 2;
					bits <<= 8 + 2;
					bits |= (DatFileReader.Get8ReversedBits(step.Distance - 1u) << 2) | 0b10;
				} else if (step.Length == 3 && step.Distance <= 512) {
					if (bitCount > 32 - (9 + 3)) {
						FlushBits();
					}
					bitCount += 9 + 3;
					bits <<= 9 + 3;
					bits |= (DatFileReader.Get9ReversedBits(step.Distance - 1u) << 3) | 0b001;
				} else if (step.Length == 4 && step.Distance <= 1024) {
					if (bitCount > 32 - (10 + 3)) {
						FlushBits();
					}
					bitCount += 10 + 3;
					bits <<= 10 + 3;
					bits |= (DatFileReader.Get10ReversedBits(step.Distance - 1u) << 3) | 0b101;
				} else {
					// Any other match uses a 12-bit distance (distance − 1, up to 4096), an 8-bit
					// length (length − 1, up to 256) and tag 011. These widths must equal the costs
					// Search charged, because byteLength, the rented size and the header seek all
					// come from Search's total.
					if (bitCount > 32 - (8 + 12 + 3)) {
						FlushBits();
					}
					bitCount += 8 + 12 + 3;
					bits <<= 8 + 12 + 3;
					bits |= (DatFileReader.Get12ReversedBits(step.Distance - 1u) << 3 + 8) | (DatFileReader.Get8ReversedBits(step.Length - 1u) << 3) | 0b011;
				}

				position += step.Length;
			}

			// A remainder of 8 or fewer bits is left for the final byte, so the header count is 8
			// rather than 0 when the body ends on a byte boundary.
			if (bitCount > 8) {
				FlushBits();
			}

			if (bitCount > 0) {
				// The last byte keeps its bits right-aligned with unused high bits cleared; with 3
				// bits pending the mask is 0xFF >> 5 = 0b111.
				bits &= (uint)(0b1111_1111 >> 8 - bitCount);
				WriteByte((byte)bits);
			}

			if (_buffer is null) {
				WriteHeader((uint)restBitCount, checksum, (uint)source.Length, totalLength);
				_stream.Write(buffer.AsSpan(0, bufferOffset));
			} else {
				_stream.Write(_buffer.AsSpan(0, bufferOffset));
				// Step back over body and header, write the header into its reserved bytes, then
				// return to the end of the record.
				_stream.Seek(-totalLength, SeekOrigin.Current);
				WriteHeader((uint)restBitCount, checksum, (uint)source.Length, totalLength);
				_stream.Seek(byteLength, SeekOrigin.Current);
			}
		} finally {
			if (_buffer is null) {
				ArrayPool<byte>.Shared.Return(buffer);
			}
		}
	}

	private static Step[] Search(ReadOnlySpan<byte> source, out uint bitLength)
	{
		// steps[i] is the cheapest first step for the input from i to the end; Compress follows
		// them from index 0.
		var steps = new Step[source.Length];
		// headers maps a 12-bit hash of a byte pair to the lowest position seen so far with that
		// pair; chains[p & 0xFFF] holds the distance from p to the next such position further on.
		// Filling chains with 4096 makes an unset link push the walk past the 4096 limit.
		var headers = new ushort[4096];
		var chains = new ushort[4096];
		chains.AsSpan().Fill(4096);
		// Ring of best bit costs from a position to the end; 512 slots exceed the longest step of
		// 264, so slot (i + length) & 511 still holds the cost at i + length.
		var cumulativeLengths = new uint[512];

		byte cur = 0;
		for (var i = source.Length - 1; i >= 0; i--) {
			var min = uint.MaxValue;
			var minStep = default(Step);
			// A literal run costs 8 bits per byte plus 5 bits of count and tag for 1–8 bytes, or
			// 11 bits for 9–264 bytes.
			for (uint length = 1; length <= _shortLiteralMaxLength; length++) {
				var bitLengthCandidate = cumulativeLengths[i + length & 511] + 8 * length + 2 + 3;
				if (min > bitLengthCandidate) {
					min = bitLengthCandidate;
					minStep = new Step((ushort)length, 0);
				}
			}
			for (uint length = _shortLiteralMaxLength + 1; length <= _longLiteralMaxLength; length++) {
				var bitLengthCandidate = cumulativeLengths[i + length & 511] + 8 * length + 3 + 8;
				if (min > bitLengthCandidate) {
					min = bitLengthCandidate;
					minStep = new Step((ushort)length, 0);
				}
			}

			var prev = cur;
			cur = source[i];
			// prev is the byte at i + 1, so the hash covers source[i] and source[i + 1] and stays
			// below 4096.
			var hash = (cur << 4) ^ prev;
			var next = headers[hash];
			headers[hash] = (ushort)i;

			// Distance to the nearest later position with the same hash, wrapped into the range
			// 1–4096.
			var distance = (int)((next - i - 1 & 0xFFF) + 1);
			chains[i & 0xFFF] = (ushort)distance;
			var prevMatchLen = 0;
			// Candidates come nearest first, and only a strictly lower cost replaces min, so on a
			// tie the smaller distance is kept.
			while (distance <= 4096) {
				var j = i + distance;
				var remainingLen = source.Length - j;
				var matchLenLimit = remainingLen <= 0x100 ? remainingLen : 0x100;
				int matchLen;
				for (matchLen = 0; matchLen < matchLenLimit; matchLen++) {
					if (source[j + matchLen] != source[i + matchLen]) {
						break;
					}
				}

				// The general match costs 23 bits at any length, so lengths up to the previous
				// candidate's match length were already priced at that cost and are skipped.
				for (uint length = (uint)matchLen; length > prevMatchLen; length--) {
					var size = cumulativeLengths[i + length & 511] + 3 + 8 + 12;
					if (min > size) {
						min = size;
						minStep = new Step((ushort)length, (ushort)distance);
					}
				}

				// The cheaper short forms apply only when the distance fits their 10-, 9- or 8-bit
				// field.
				if (matchLen >= 4 && distance <= 1024) {
					var size = cumulativeLengths[i + 4 & 511] + 3 + 10;
					if (min > size) {
						min = size;
						minStep = new Step(4, (ushort)distance);
					}
				}
				if (matchLen >= 3 && distance <= 512) {
					var size = cumulativeLengths[i + 3 & 511] + 3 + 9;
					if (min > size) {
						min = size;
						minStep = new Step(3, (ushort)distance);
					}
				}
				if (matchLen >= 2 && distance <= 256) {
					var size = cumulativeLengths[i + 2 & 511] + 2 + 8;
					if (min > size) {
						min = size;
						minStep = new Step(2, (ushort)distance);
					}
				}

				// A match that reached the 256-byte cap or the end of input cannot be bettered by
				// a farther candidate.
				if (matchLen == matchLenLimit) {
					break;
				}
				prevMatchLen = matchLen;
				distance += chains[j & 0xFFF];
			}

			cumulativeLengths[i & 511] = min;
			steps[i] = minStep;
		}

		bitLength = cumulativeLengths[0];
		return steps;
	}

	private void ThrowIfDisposed()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
	}
}
