using System;

namespace VisService
{
    static class ipBytesFormatter
    {
        public static string Format(byte[] ip)
        {
            return String.Join(".", ip);
        }
    }
}
