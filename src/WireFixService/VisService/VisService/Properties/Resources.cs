/*
 * Reads the manifest resource named Core into a new byte array on every get, by copying the stream
 * through a MemoryStream.
 */
using System.IO;

namespace VisService.Properties
{
    internal static class Resources
    {
        internal static byte[] Core
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Core"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
