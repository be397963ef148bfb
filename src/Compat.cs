// What net48 and Mono's WinForms lack of the newer .NET and WinForms surface the program is written
// against, beyond what PolySharp and Polyfill give: C# 14 extension members, plus DateOnly.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace pelneNor
{
    /// <summary>A calendar day, for counting by the local day.</summary>
    internal readonly record struct DateOnly(int Year, int Month, int Day)
    {
        internal static DateOnly FromDateTime(DateTime time) => new(time.Year, time.Month, time.Day);
    }

    internal static class MathF
    {
        internal static float Round(float x) => (float)Math.Round(x);
        internal static float Floor(float x) => (float)Math.Floor(x);
    }

    internal static class Compat
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(ValueTask)
        {
            public static ValueTask<T> FromResult<T>(T result) => new(result);
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(string text)
        {
            // net48 refuses TrimEntries, so each part is trimmed here before empty ones are dropped.
            public string[] Split(char separator, StringSplitOptions options)
            {
                var parts = text.Split(new[] { separator }, StringSplitOptions.None);
                if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(p => p.Trim()).ToArray();
                return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0).ToArray() : parts;
            }
        }

        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }

        extension(RSA rsa)
        {
            /// <summary>Reads a PKCS#1 PEM private key; what cannot be read throws CryptographicException.</summary>
            public void ImportFromPem(string pem)
            {
                object? read;
                try { read = new PemReader(new StringReader(pem)).ReadObject(); }
                catch (Exception e) when (e is IOException or PemException or InvalidCastException or ArgumentException)
                {
                    throw new CryptographicException(e.Message, e);
                }
                var key = read switch
                {
                    AsymmetricCipherKeyPair pair => pair.Private as RsaPrivateCrtKeyParameters,
                    RsaPrivateCrtKeyParameters single => single,
                    _ => null,
                } ?? throw new CryptographicException("No RSA private key in the PEM text.");
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            }
        }

        // Mono draws at 96 DPI whatever the screen, so its scale is the logical one.
        extension(Control control)
        {
            public int DeviceDpi => 96;

            public int LogicalToDeviceUnits(int value) => value;

            public Size LogicalToDeviceUnits(Size value) => value;
        }

        extension(TextBox box)
        {
            // Mono's TextBox has no placeholder: the text is kept so it reads back as set.
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set { Placeholders.Remove(box); Placeholders.Add(box, value ?? ""); }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        // What the compiler calls for a range of an array, as in hops[..^1].
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var slice = new T[length];
            Array.Copy(array, offset, slice, 0, length);
            return slice;
        }
    }
}
