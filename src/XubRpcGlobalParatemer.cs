/*
 * Encodes a value as a global-style RPC parameter. It writes a "3" type marker, then the value cut
 * into chunks of at most 200 characters. Each chunk is written as its LPack-ed index followed by
 * the LPack-ed chunk, with "t" between entries and a closing "f".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    internal class XubRpcGlobalParatemer : XubRpcParatemerBase
    {
        private readonly string _innerValue;
        private int _chunkSize = 200;

        public XubRpcGlobalParatemer(string innerValue)
        {
            _innerValue = innerValue;
        }

        /// <summary>
        /// Gives the size of chunk i: the full chunk size while text remains past it, otherwise the
        /// remainder. For 450 characters the sizes are 200, 200, then 450 − 400 = 50.
        /// </summary>
        private static int get_next_size(int length, int i, int chunkSize)
        {
            if (length > chunkSize * (i + 1))
            {
                return chunkSize;
            }
            return length - (chunkSize * i);
        }

        private static IEnumerable<string> split(string str, int chunkSize)
        {
            // The chunk count is the length divided by the chunk size, rounded up. An empty value
            // therefore gives no chunks and encodes as "3f".
            return Enumerable.Range(0, (int)Math.Ceiling(str.Length / (double)chunkSize))
                .Select(i => str.Substring(i * chunkSize, get_next_size(str.Length, i, chunkSize))).ToList();
        }

        public override string GetString()
        {
            var result = "3";
            
            var stringParts = split(_innerValue, _chunkSize);

            int i = 0;
            foreach (var stringPart in stringParts)
            {
                if (i > 0)
                    result += "t";

                // The first entry starts "0010" because LPack("0") is "0010". A full chunk follows
                // as "200" plus its text.
                result += XubRpcUtils.LPack(i.ToString()) +
                          XubRpcUtils.LPack(stringPart);
                i++;
            }

            return result + "f";
        }
    }
}
