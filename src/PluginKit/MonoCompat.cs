/*
 * The few .NET 5+ members that the code calls and Mono's class library lacks, written as C# 14
 * extension members so that the calling lines stay as they are.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>Lets init accessors and records compile against Mono's mscorlib.</summary>
    public static class IsExternalInit { }
}

namespace System.Net.Http
{
    public static class MonoHttpCompat
    {
        extension(HttpClient client)
        {
            /// <summary>Synchronous send (.NET 5+).</summary>
            public HttpResponseMessage Send(HttpRequestMessage request, HttpCompletionOption completionOption, System.Threading.CancellationToken cancellationToken = default) =>
                client.SendAsync(request, completionOption, cancellationToken).GetAwaiter().GetResult();
        }

        extension(HttpContent content)
        {
            /// <summary>Synchronous body stream (.NET 5+).</summary>
            public System.IO.Stream ReadAsStream() => content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }
    }
}

namespace System
{
    public static class MonoProcessCompat
    {
        extension(Environment)
        {
            /// <summary>Id of the current process (.NET 5+).</summary>
            public static int ProcessId => Diagnostics.Process.GetCurrentProcess().Id;
        }

        extension(Convert)
        {
            /// <summary>Upper-case hexadecimal text of the bytes (.NET 5+).</summary>
            public static string ToHexString(byte[] inArray) => BitConverter.ToString(inArray).Replace("-", "");
        }
    }
}

namespace System.Security.Cryptography
{
    public static class MonoRandomCompat
    {
        extension(RandomNumberGenerator)
        {
            /// <summary>That many cryptographically strong random bytes (.NET 6+).</summary>
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                return bytes;
            }
        }
    }
}

namespace System.IO
{
    public static class MonoFileCompat
    {
        extension(File)
        {
            /// <summary>Moves a file, replacing the destination when overwrite is set (.NET Core 3.0+).</summary>
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    public sealed class InterpolatedStringHandlerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public sealed class InterpolatedStringHandlerArgumentAttribute : Attribute
    {
        public InterpolatedStringHandlerArgumentAttribute(string argument) => Arguments = new[] { argument };
        public InterpolatedStringHandlerArgumentAttribute(params string[] arguments) => Arguments = arguments;
        public string[] Arguments { get; }
    }

    /// <summary>Builds an interpolated string with a given format provider (for string.Create below).</summary>
    [InterpolatedStringHandler]
    public struct ProviderInterpolatedStringHandler
    {
        private readonly System.Text.StringBuilder _text;
        private readonly IFormatProvider _provider;

        public ProviderInterpolatedStringHandler(int literalLength, int formattedCount, IFormatProvider provider)
        {
            _text = new System.Text.StringBuilder(literalLength + formattedCount * 8);
            _provider = provider;
        }

        public void AppendLiteral(string value) => _text.Append(value);

        public void AppendFormatted<T>(T value, int alignment = 0, string format = null)
        {
            string text = value is IFormattable formattable ? formattable.ToString(format, _provider) : value?.ToString() ?? string.Empty;
            _text.Append(alignment >= 0 ? text.PadLeft(alignment) : text.PadRight(-alignment));
        }

        public override string ToString() => _text.ToString();
    }
}

namespace System
{
    public static class MonoStringCompat
    {
        extension(string)
        {
            /// <summary>Formats an interpolated string with the given culture (.NET 6+).</summary>
            public static string Create(IFormatProvider provider,
                [Runtime.CompilerServices.InterpolatedStringHandlerArgument("provider")] ref Runtime.CompilerServices.ProviderInterpolatedStringHandler handler)
                => handler.ToString();
        }
    }
}

namespace System.Linq
{
    public static class MonoLinqCompat
    {
        extension<TFirst>(System.Collections.Generic.IEnumerable<TFirst> first)
        {
            /// <summary>Pairs the two sequences as (First, Second) tuples (.NET Core 3+).</summary>
            public System.Collections.Generic.IEnumerable<(TFirst First, TSecond Second)> Zip<TSecond>(System.Collections.Generic.IEnumerable<TSecond> second) =>
                Enumerable.Zip(first, second, (a, b) => (a, b));
        }

        extension<TSource>(System.Collections.Generic.IEnumerable<TSource> source)
        {
            /// <summary>The first element, or <paramref name="defaultValue"/> when there is none (.NET 6+).</summary>
            public TSource FirstOrDefault(TSource defaultValue)
            {
                foreach (var item in source) return item;
                return defaultValue;
            }
        }
    }
}
