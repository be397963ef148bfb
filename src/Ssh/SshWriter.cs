using System.Text;

namespace pelneNor.Ssh;

/// <summary>The SSH wire format's own helpers (RFC 4251): big-endian uint32s and strings that carry
/// their own length.</summary>
internal sealed class SshWriter
{
	/// <summary>
	/// Grows by single bytes; meant for key-sized buffers.
	/// </summary>
	private readonly List<byte> _bytes = new();

	internal int Length => _bytes.Count;

	internal SshWriter Byte(byte b) { _bytes.Add(b); return this; }

	internal SshWriter Raw(ReadOnlySpan<byte> b)
	{
		foreach (var x in b) _bytes.Add(x);
		return this;
	}

	internal SshWriter UInt32(uint v)
	{
		_bytes.Add((byte)(v >> 24)); _bytes.Add((byte)(v >> 16));
		_bytes.Add((byte)(v >> 8)); _bytes.Add((byte)v);
		return this;
	}

	internal SshWriter String(ReadOnlySpan<byte> b) => UInt32((uint)b.Length).Raw(b);
	internal SshWriter String(string s) => String(Encoding.UTF8.GetBytes(s));

	/// <summary>A non-negative big-integer as the wire carries it: minimal length, with a zero byte
	/// ahead of it when the leading bit would otherwise read as a sign. An RSA key's two components.</summary>
	internal SshWriter Mpint(byte[] magnitude)
	{
		// Leading zeros are dropped but one byte is always kept, so an all-zero input still writes
		// a single zero. An empty array would fail at m[0].
		var start = 0;
		while (start < magnitude.Length - 1 && magnitude[start] == 0) start++;
		var m = magnitude.AsSpan(start);
		if (m[0] >= 0x80) return String([0x00, ..m]);
		return String(m);
	}

	internal byte[] ToArray() => _bytes.ToArray();
}

/// <summary>Reads the same frames back out.</summary>
internal sealed class SshReader(byte[] data, int at)
{
	internal uint UInt32()
	{
		if (at + 4 > data.Length) throw new FormatException();
		var v = (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);
		at += 4;
		return v;
	}

	internal byte[] Bytes()
	{
		// A length of 2^31 or more turns negative when cast and is rejected, just as a length that
		// would run past the end is.
		var n = (int)UInt32();
		if (n < 0 || at + n > data.Length) throw new FormatException();
		var b = data.AsSpan(at, n).ToArray();
		at += n;
		return b;
	}

	internal string Text() => Encoding.UTF8.GetString(Bytes());
}
