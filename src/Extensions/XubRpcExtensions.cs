/*
 * Concatenates the encoded RPC parameters behind a leading "5". The result is the parameter
 * section that the XUS message classes append after the RPC name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace gov.va.med.VBECS.XWBRPCBroker.Extensions
{
    internal static class XubRpcExtensions
    {
        public static string AggregateRpcs(this IEnumerable<XubRpcParatemerBase> source)
        {
            if (source == null)
                throw new ArgumentException("Can't aggregate NULL collection");

            return source.Aggregate("5", (current, parameter) => current + parameter.GetString());
        }
    }
}
