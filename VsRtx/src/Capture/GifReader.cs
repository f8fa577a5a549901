/*
 * Decodes the first image of a GIF into an RGBA canvas the size of the logical screen. Read takes
 * the screen header and global colour table and skips extension blocks, noting the transparent
 * index as it goes. It hands the first image descriptor to ReadFrame. ReadFrame reads the local
 * table, inflates the LZW data through Decompress into one colour index per pixel, and places the
 * frame at its offset on the canvas. A short stream ends in EndOfStreamException and a malformed
 * one in InvalidDataException.
 */
using System;
using System.IO;

namespace VsRtx.Capture;

// A GIF's first frame read into RGBA, with its transparent index left
// transparent. Later frames are not read.
internal static class GifReader {
	// "GIF87a" or "GIF89a".
	public static bool IsGif(ReadOnlySpan<byte> signature)
		=> signature.Length >= 6 && signature[..3].SequenceEqual("GIF"u8) &&
		(signature[3..6].SequenceEqual("87a"u8) || signature[3..6].SequenceEqual("89a"u8));

	const int MaxCodes = 4096;

	public static RgbaImage Read(Stream stream) {
		// Expects the stream to sit just past the six signature bytes. These seven bytes are width
		// and height (little-endian), the flags byte, the background index and the aspect byte;
		// only the flags byte is used further.
		Span<byte> header = stackalloc byte[7];
		stream.ReadExactly(header);
		int width = header[0] | header[1] << 8, height = header[2] | header[3] << 8;
		if (width <= 0 || height <= 0) throw new InvalidDataException("The GIF has no size.");
		if ((long)width * height * 4 > Array.MaxLength)
			throw new InvalidDataException($"The GIF's size {width}x{height} is too large to read.");
		byte[] globalColours = ReadColourTable(stream, header[4]);

		// Walk the blocks until the first image, noting the graphic control
		// extension's transparent index on the way.
		int transparent = -1;
		int type;
		// 0x21 introduces an extension: a label byte followed by sub-blocks. For label 0xf9, the
		// low bit of the first body byte marks transparency and the fourth byte is the index. Each
		// such block overrides the previous one, and one without the bit clears it.
		for (type = stream.ReadByte(); type == 0x21;) {
			int extension = Next(stream);
			byte[] body = ReadSubBlocks(stream);
			if (extension == 0xf9 && body.Length >= 4) transparent = (body[0] & 1) != 0 ? body[3] : -1;
			type = stream.ReadByte();
		}
		switch (type) {
			case 0x2c: return ReadFrame(stream, width, height, globalColours, transparent);
			case -1 or 0x3b: throw new InvalidDataException("The GIF has no image in it.");
			default: throw new InvalidDataException($"The GIF has an unknown block 0x{type:X2}.");
		}
	}

	// Where an interlaced frame's pass-rows landed, counted from the top as the
	// GIF stores them: every eighth row from 0, then every eighth from 4, every
	// fourth from 2, and every other row from 1.
	internal static int InterlacedRow(int row, int height) {
		// Example: for height 10 the passes hold 2, 1, 2 and 5 rows. Stored row 3 therefore lands
		// on row 2, and stored row 5 lands on row 1.
		int firstPass = (height + 7) / 8, secondPass = (height + 3) / 8, thirdPass = (height + 1) / 4;
		if (row < firstPass) return row * 8;
		row -= firstPass;
		if (row < secondPass) return 4 + row * 8;
		row -= secondPass;
		if (row < thirdPass) return 2 + row * 4;
		return 1 + (row - thirdPass) * 2;
	}

	static RgbaImage ReadFrame(Stream stream, int width, int height, byte[] globalColours, int transparent) {
		Span<byte> descriptor = stackalloc byte[9];
		stream.ReadExactly(descriptor);
		int left = descriptor[0] | descriptor[1] << 8;
		int top = descriptor[2] | descriptor[3] << 8;
		int w = descriptor[4] | descriptor[5] << 8, h = descriptor[6] | descriptor[7] << 8;
		if ((long)w * h > Array.MaxLength)
			throw new InvalidDataException($"The GIF's frame size {w}x{h} is too large to read.");
		bool interlaced = (descriptor[8] & 0x40) != 0;
		byte[] localColours = ReadColourTable(stream, descriptor[8]);
		byte[] colours = localColours.Length > 0 ? localColours : globalColours;
		if (colours.Length == 0) throw new InvalidDataException("The GIF has no colour table.");

		int codeSize = Next(stream);
		if (codeSize is < 1 or > 11) throw new InvalidDataException($"The GIF's LZW code size {codeSize} is out of range.");
		byte[] indices = Decompress(ReadSubBlocks(stream), codeSize, w * h);

		var rgba = new byte[width * height * 4];
		// Rows and columns past the canvas are clipped. An index beyond the colour table still
		// gets alpha 255, leaving the pixel black.
		for (int source = 0; source < h; source++) {
			int y = top + (interlaced ? InterlacedRow(source, h) : source);
			if (y >= height) continue;
			for (int x = 0; x < w && left + x < width; x++) {
				int index = indices[source * w + x];
				var pixel = rgba.AsSpan((y * width + left + x) * 4, 4);
				// A pixel at the transparent index stays transparent; the canvas
				// starts every pixel at zero.
				if (index == transparent) continue;
				if (index * 3 + 3 <= colours.Length) colours.AsSpan(index * 3, 3).CopyTo(pixel);
				pixel[3] = 255;
			}
		}
		return new RgbaImage(width, height, rgba);
	}

	internal static byte[] Decompress(ReadOnlySpan<byte> data, int minimumCodeSize, int count) {
		var indices = new byte[count];
		// Example: for a minimum code size of 2, codes 0 to 3 are literals, 4 clears, 5 ends, new
		// strings start at 6, and codes begin 3 bits wide.
		int initial = 1 << minimumCodeSize, clear = initial, end = initial + 1;
		int codeSize = minimumCodeSize + 1, next = initial + 2, previous = -1;
		Span<short> prefix = stackalloc short[MaxCodes];
		Span<byte> suffix = stackalloc byte[MaxCodes];
		Span<byte> first = stackalloc byte[MaxCodes];
		// Holds one decoded string, written back to front. Its length allows a full 4096-entry
		// chain plus one byte for a code equal to next.
		Span<byte> output = stackalloc byte[4097];
		for (int i = 0; i < initial; i++) { suffix[i] = (byte)i; first[i] = (byte)i; }
		int o = 0, bits = 0, available = 0, position = 0;
		while (o < count) {
			while (available < codeSize && position < data.Length) {
				bits |= data[position++] << available;
				available += 8;
			}
			if (available < codeSize) break;
			int code = bits & ((1 << codeSize) - 1);
			bits >>= codeSize;
			available -= codeSize;
			// A clear code puts the table back the way it started.
			if (code == clear) { codeSize = minimumCodeSize + 1; next = initial + 2; previous = -1; continue; }
			if (code == end) break;
			if (previous < 0) {
				if (code >= initial) break;
				indices[o++] = (byte)code;
				previous = code;
				continue;
			}
			// A code past the table, or the next one when the table is full, ends
			// the stream.
			if (code > next || code == next && next >= MaxCodes) break;
			int length = 0, from = code;
			// A code equal to next names the string about to be added: the previous string
			// followed by its own first byte. That byte goes in first here because output is
			// filled in reverse.
			if (code == next) {
				output[length++] = first[previous];
				from = previous;
			}
			while (from >= initial) {
				output[length++] = suffix[from];
				from = prefix[from];
			}
			output[length++] = (byte)from;
			var last = (byte)from;
			while (length > 0 && o < count) indices[o++] = output[--length];
			if (next < MaxCodes) {
				// The new entry is the previous string plus the first byte of this one. Once the
				// table is full, codes still decode but nothing is added.
				prefix[next] = (short)previous;
				suffix[next] = last;
				first[next] = first[previous];
				next++;
				// The code width grows when next reaches a power of two, capped at 12 bits. For
				// example, with minimum size 2, adding entry 7 makes next 8 and codes become 4
				// bits wide.
				if (next == 1 << codeSize && codeSize < 12) codeSize++;
			}
			previous = code;
		}
		return indices;
	}

	// A colour table of 2 << (flags & 7) entries, three bytes each, present only
	// when the flags' top bit is set.
	static byte[] ReadColourTable(Stream stream, byte flags) => (flags & 0x80) == 0
		? []
		: ((Func<byte[]>)(() => { byte[] buffer = new byte[3 << ((flags & 7) + 1)]; stream.ReadExactly(buffer); return buffer; }))();

	static byte[] ReadSubBlocks(Stream stream) {
		using var buffer = new MemoryStream();
		var block = new byte[255];
		for (int length; (length = Next(stream)) > 0;) {
			stream.ReadExactly(block, 0, length);
			buffer.Write(block, 0, length);
		}
		return buffer.ToArray();
	}

	static int Next(Stream stream) => stream.ReadByte() is var b and >= 0
		? b
		: throw new EndOfStreamException("The GIF ends early.");
}
