using System.Threading.Tasks;

namespace Ixnonex.Revit.Compatibility
{
    abstract class HttpContent : System.IDisposable
    {
        /// <summary>
        /// Created per instance and never reassigned.
        /// </summary>
        internal HttpContentHeaders Headers { get; } = new HttpContentHeaders();

        internal abstract Task<byte[]> ReadAsByteArrayAsync();

        /// <summary>
        /// No-op here; derived content releases its own resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
