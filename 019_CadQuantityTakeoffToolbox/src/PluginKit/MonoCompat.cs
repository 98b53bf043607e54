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

namespace System.Linq
{
    public static class MonoLinqCompat
    {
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
