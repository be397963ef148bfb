using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using pelneNor.Tunnels;

namespace pelneNor.Ssh;

/// <summary>A problem with a key, phrased for the person standing in front of it.</summary>
internal sealed class KeyProblem(string message) : Exception(message);

/// <summary>One SSH key: its type, the public blob the wire carries, and its comment.</summary>
internal sealed class SshKey
{
	private SshKey(string type, byte[] blob, string comment, string label)
	{
		Type = type;
		Blob = blob;
		Comment = comment;
		Label = label;
	}

	/// <summary>ssh-ed25519, ssh-rsa, ecdsa-sha2-nistp256...</summary>
	internal string Type { get; }

	/// <summary>The public key as the wire carries it: what the server's authorized_keys line encodes.</summary>
	internal byte[] Blob { get; }

	internal string Comment { get; }

	/// <summary>Shown next to fingerprints: "Ed25519", "RSA 4096".</summary>
	internal string Label { get; }

	internal string Fingerprint => Fingerprints.Of(Blob);

	/// <summary>type base64 comment - the public key half, for authorized_keys.</summary>
	internal string PublicLine => Type + " " + Convert.ToBase64String(Blob) +
		(Comment.Length > 0 ? " " + Comment : "");

	/// <summary>What goes in the server's authorized_keys for this one entry - locked down to the one
	/// channel it exists for.</summary>
	internal string AuthorizedKeysLine(Direction direction, int remotePort)
	{
		// The server's authorized_keys options restrict this key to one forward: restrict refuses
		// the pty, agent, X11, ~/.ssh/rc and every forward, and a command asked for runs /bin/false.
		// port-forwarding lets the entry's own way back, to the named port only; the other way is
		// held to port 1, which only root may listen on and nothing serves, as an empty list allows any.
		var permit = direction == Direction.Forward
			? $"permitopen=\"localhost:{remotePort}\",permitlisten=\"1\""     // reaching the server's one port
			: $"permitlisten=\"{remotePort}\",permitopen=\"localhost:1\"";    // publishing a port on the server
		return $"restrict,port-forwarding,command=\"/bin/false\",{permit} {PublicLine}";
	}

	internal static string LocalComment => "pelneNor@" + Environment.MachineName;

	/// <summary>
	/// A new ed25519 keypair, made on this machine with BouncyCastle. The private half leaves as an
	/// unencrypted OpenSSH private key in PEM form.
	/// </summary>
	internal static string GenerateEd25519(string comment)
	{
		var generator = new Ed25519KeyPairGenerator();
		generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
		var pair = generator.GenerateKeyPair();
		// GetEncoded returns the 32-byte seed; OpenSSH stores the private part as seed followed by
		// public key, 64 bytes, which is why the two are concatenated below.
		var seed = ((Ed25519PrivateKeyParameters)pair.Private).GetEncoded();
		var public32 = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();

		var publicBlob = new SshWriter().String("ssh-ed25519").String(public32).ToArray();

		// The OpenSSH private key container: unencrypted, one key, checkints repeated so a load can
		// tell a good passphrase... there is no passphrase here, but the format demands them anyway.
		var check = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
		var body = new SshWriter()
			.UInt32(check).UInt32(check)
			.String("ssh-ed25519")
			.String(public32)
			.String(seed.Concat(public32).ToArray())
			.String(comment);
		// The private section must be a multiple of 8 bytes; pad bytes run 1, 2, 3 so a reader can
		// verify them, e.g. a 93-byte body gets 1, 2, 3.
		byte pad = 1;
		while (body.Length % 8 != 0) body.Byte(pad++); // padding counts 1, 2, 3, ...

		var file = new SshWriter().Raw("openssh-key-v1\0"u8)
			.String("none").String("none").String("") // cipher, kdf, kdf-options
			.UInt32(1)                                // number of keys
			.String(publicBlob)
			.String(body.ToArray())
			.ToArray();
		// Clears this copy of the seed; copies already inside the writers and the returned text
		// remain.
		Array.Clear(seed);
		return Pem("OPENSSH PRIVATE KEY", file);
	}

	/// <summary>A key from a pasted private key: both OpenSSH's own format and the RSA one (PKCS#1)
	/// come back as the type and blob the wire carries, so every back end is handed the same thing.</summary>
	internal static SshKey FromPrivate(string pem)
	{
		// Only these two headers are accepted; PKCS#8 and other PEM labels fall through to the
		// final KeyProblem.
		pem = pem.Trim();
		if (pem.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.Ordinal))
			return FromOpenSsh(Unpem(pem, "OPENSSH PRIVATE KEY"));
		if (pem.Contains("BEGIN RSA PRIVATE KEY", StringComparison.Ordinal))
		{
			// Legacy encrypted PKCS#1 carries a Proc-Type ENCRYPTED header; refusing it here gives
			// the passphrase message instead of a generic read failure.
			if (pem.Contains("ENCRYPTED", StringComparison.Ordinal))
				throw new KeyProblem(pelneNor.App.Locale.T("This key has a passphrase. pelneNor takes keys without one."));
			using var rsa = RSA.Create();
			try { rsa.ImportFromPem(pem); }
			catch (CryptographicException) { throw new KeyProblem(pelneNor.App.Locale.T("This RSA key could not be read.")); }
			var p = rsa.ExportParameters(includePrivateParameters: false);
			// The ssh-rsa blob puts the exponent before the modulus, each as an mpint.
			var blob = new SshWriter().String("ssh-rsa").Mpint(p.Exponent!).Mpint(p.Modulus!).ToArray();
			return new SshKey("ssh-rsa", blob, "", $"RSA {rsa.KeySize}");
		}
		throw new KeyProblem(pelneNor.App.Locale.T(
			"Paste a private key: OpenSSH's (BEGIN OPENSSH PRIVATE KEY) or an RSA one (BEGIN RSA PRIVATE KEY)."));
	}

	private static SshKey FromOpenSsh(byte[] file)
	{
		ReadOnlySpan<byte> magic = "openssh-key-v1\0"u8;
		if (file.Length < magic.Length || !file.AsSpan(0, magic.Length).SequenceEqual(magic))
			throw new KeyProblem(pelneNor.App.Locale.T("This OpenSSH key could not be read."));
		try
		{
			var reader = new SshReader(file, magic.Length);
			var cipher = reader.Text();
			reader.Bytes(); // kdf
			reader.Bytes(); // kdf options
			if (reader.UInt32() != 1)
				throw new KeyProblem(pelneNor.App.Locale.T("This file holds more than one key. Paste one."));
			var publicBlob = reader.Bytes();
			var type = new SshReader(publicBlob, 0).Text();

			// Checked after the public blob is read, so even an encrypted file still fails with
			// the passphrase message rather than a parse error.
			if (cipher != "none")
				throw new KeyProblem(pelneNor.App.Locale.T("This key has a passphrase. pelneNor takes keys without one."));

			// The private section's two checkints have to match, or it is not this key.
			var body = new SshReader(reader.Bytes(), 0);
			if (body.UInt32() != body.UInt32())
				throw new KeyProblem(pelneNor.App.Locale.T("This OpenSSH key could not be read."));
			// The type and the key's own components come first, then its comment.
			var components = type switch
			{
				"ssh-ed25519" => 3,
				"ssh-rsa" => 7,
				_ when type.StartsWith("ecdsa-", StringComparison.Ordinal) => 4, // name, curve, point, private value
				_ => -1
			};
			var comment = "";
			if (components > 0)
			{
				for (var i = 0; i < components; i++) body.Bytes();
				comment = body.Text();
			}

			return new SshKey(type, publicBlob, comment, Name(type, publicBlob));
		}
		catch (KeyProblem) { throw; }
		catch (Exception) { throw new KeyProblem(pelneNor.App.Locale.T("This OpenSSH key could not be read.")); }
	}

	private static string Name(string type, byte[] blob) => type switch
	{
		"ssh-ed25519" => "Ed25519",
		"ssh-rsa" => $"RSA {RsaBits(blob)}",
		_ when type.StartsWith("ecdsa-", StringComparison.Ordinal) => "ECDSA",
		_ => type
	};

	/// <summary>The modulus's size in bits, without the sign byte the wire puts ahead of it.</summary>
	private static int RsaBits(byte[] blob)
	{
		var reader = new SshReader(blob, 0);
		reader.Bytes(); // the type again
		reader.Bytes(); // exponent
		var modulus = reader.Bytes();
		// Example: a 4096-bit modulus arrives as 513 bytes with a leading zero, giving 512 times
		// 8, or 4096.
		return (modulus.Length - (modulus.Length > 0 && modulus[0] == 0 ? 1 : 0)) * 8;
	}

	private static string Pem(string label, byte[] body)
	{
		var base64 = Convert.ToBase64String(body);
		var pem = new StringBuilder($"-----BEGIN {label}-----\n");
		// Base64 is broken into lines of 70 characters, as OpenSSH writes it.
		for (var i = 0; i < base64.Length; i += 70) pem.Append(base64, i, Math.Min(70, base64.Length - i)).Append('\n');
		return pem.Append($"-----END {label}-----\n").ToString();
	}

	private static byte[] Unpem(string pem, string label)
	{
		var begin = "-----BEGIN " + label + "-----";
		var end = "-----END " + label + "-----";
		var b = pem.IndexOf(begin, StringComparison.Ordinal);
		var e = pem.IndexOf(end, StringComparison.Ordinal);
		// Also rejects an END that appears before BEGIN; line breaks and spaces between them are
		// dropped before decoding.
		if (b < 0 || e < b) throw new KeyProblem(pelneNor.App.Locale.T(
			"This key is not complete - paste all of it, from BEGIN to END."));
		var base64 = new string(pem[(b + begin.Length)..e].Where(c => !char.IsWhiteSpace(c)).ToArray());
		try { return Convert.FromBase64String(base64); }
		catch (FormatException) { throw new KeyProblem(pelneNor.App.Locale.T(
			"This key is not complete - paste all of it, from BEGIN to END.")); }
	}
}

/// <summary>The SHA256 fingerprint OpenSSH prints - what people read aloud to check.</summary>
internal static class Fingerprints
{
	/// <summary>
	/// Unpadded base64 of the SHA-256 hash of the public blob, which matches what ssh-keygen shows.
	/// </summary>
	internal static string Of(byte[] blob) =>
		"SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

	/// <summary>From "type base64 comment", or null when it is not one.</summary>
	internal static string? OfLine(string line)
	{
		// Takes only the second field, so authorized_keys lines with leading options do not parse
		// and return null.
		var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length < 2) return null;
		try { return Of(Convert.FromBase64String(parts[1])); }
		catch (FormatException) { return null; }
	}
}
