/*
 * Abstract HTTP body whose subclasses supply the raw bytes; text reading is built on those bytes,
 * and disposal does nothing unless overridden.
 */
using System.Threading.Tasks;

namespace Ixnonex.Revit.Compatibility
{
    abstract class HttpContent : System.IDisposable
    {
        internal HttpContentHeaders Headers { get; } = new HttpContentHeaders();

        internal abstract Task<byte[]> ReadAsByteArrayAsync();

        /// <summary>
        /// Decodes as UTF-8 and never consults Headers for a charset.
        /// </summary>
        internal async Task<string> ReadAsStringAsync()
            => System.Text.Encoding.UTF8.GetString(await ReadAsByteArrayAsync().ConfigureAwait(false));

        public virtual void Dispose()
        {
        }
    }
}
