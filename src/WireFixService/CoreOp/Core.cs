/*
 * Tracks a set of addresses and calls the change callback with true for each newly seen address
 * and false for each one that has gone. The set is keyed by dotted text, so duplicate inputs count
 * once. After Dispose, the callback is dropped and further updates do nothing.
 */
using System;
using System.Collections.Generic;

namespace CoreOp
{
    public class Core : IDisposable
    {
        readonly object sync = new object();
        Action<byte[], bool> change;
        Dictionary<string, byte[]> known = new Dictionary<string, byte[]>();

        public Core(Action<byte[], bool> change)
        {
            this.change = change;
        }

        public void AddInterfaces(byte[][] ips)
        {
            var now = new Dictionary<string, byte[]>();
            foreach (var ip in ips)
                now[ipBytesFormatter.Format(ip)] = ip;

            lock (sync)
            {
                // Returns before known is replaced, so after Dispose the tracked set stays frozen.
                if (change == null) return;

                foreach (var ip in now)
                    if (!known.ContainsKey(ip.Key)) change(ip.Value, true);

                foreach (var ip in known)
                    if (!now.ContainsKey(ip.Key)) change(ip.Value, false);

                known = now;
            }
        }

        public void Dispose()
        {
            lock (sync)
                change = null;
        }
    }
}
