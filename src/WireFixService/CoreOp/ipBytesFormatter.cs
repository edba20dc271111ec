using System;

namespace CoreOp
{
    public static class ipBytesFormatter
    {
        public static string Format(byte[] ip)
        {
            return String.Join(".", ip);
        }
    }
}
