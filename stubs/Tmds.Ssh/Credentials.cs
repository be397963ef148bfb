// A stand-in for the Tmds.Ssh library, built on SSH.NET, with only what the program calls.
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Security;
using Renci.SshNet.Security.Cryptography;

namespace Tmds.Ssh;

/// <summary>A way to log in.</summary>
public abstract class Credential
{
    private protected Credential() { }

    // What SSH.NET signs with.
    internal abstract ValueTask<IPrivateKeySource> LoadAsync(CancellationToken cancellationToken);
}

/// <summary>A private key, from PEM text (OpenSSH format, or PKCS#1 RSA) or loaded on demand.</summary>
public class PrivateKeyCredential : Credential
{
    private readonly Func<CancellationToken, ValueTask<IPrivateKeySource>> _load;

    // The program's keys have no passphrase, and the name is only the library's label for them.
    public PrivateKeyCredential(char[] rawKey, string? password, string identifier)
    {
        string pem = new(rawKey);
        _load = _ => new ValueTask<IPrivateKeySource>(Parse(pem));
    }

    protected PrivateKeyCredential(Func<CancellationToken, ValueTask<Key>> loadKey, string identifier) =>
        _load = async cancel => (await loadKey(cancel).ConfigureAwait(false)).Source;

    internal override ValueTask<IPrivateKeySource> LoadAsync(CancellationToken cancellationToken) => _load(cancellationToken);

    private static PrivateKeyFile Parse(string pem)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(pem));
        return new PrivateKeyFile(stream);
    }
}

/// <summary>A private key held in memory.</summary>
public sealed class Key
{
    public Key(RSA rsa)
    {
        RSAParameters p = rsa.ExportParameters(includePrivateParameters: true);
        var key = new RsaKey(Unsigned(p.Modulus), Unsigned(p.Exponent), Unsigned(p.D),
            Unsigned(p.P), Unsigned(p.Q), Unsigned(p.InverseQ));
        // Offered with SHA-2 signatures first: OpenSSH no longer accepts ssh-rsa (SHA-1) by
        // default, and SSH.NET's PrivateKeyFile(Key) offers only that.
        Source = new KeySource([
            new KeyHostAlgorithm("rsa-sha2-512", key, new RsaDigitalSignature(key, HashAlgorithmName.SHA512)),
            new KeyHostAlgorithm("rsa-sha2-256", key, new RsaDigitalSignature(key, HashAlgorithmName.SHA256)),
            new KeyHostAlgorithm("ssh-rsa", key)]);
    }

    internal IPrivateKeySource Source { get; }

    private sealed class KeySource(IReadOnlyCollection<HostAlgorithm> algorithms) : IPrivateKeySource
    {
        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; } = algorithms;
    }

    // RSAParameters are big-endian and unsigned; BigInteger reads little-endian two's complement,
    // so the bytes are reversed and a zero byte keeps the top bit from meaning a sign.
    private static System.Numerics.BigInteger Unsigned(byte[]? bigEndian)
    {
        if (bigEndian is null) throw new CryptographicException("The RSA key has no private part.");
        var little = new byte[bigEndian.Length + 1];
        for (int i = 0; i < bigEndian.Length; i++) little[i] = bigEndian[bigEndian.Length - 1 - i];
        return new System.Numerics.BigInteger(little);
    }
}
