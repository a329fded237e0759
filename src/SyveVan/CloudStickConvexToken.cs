/*
 * Holds init-only values: three strings, a cache flag, an optional unavailable message, and a
 * status callback that takes an int.
 */
using System;

namespace SyveVan
{
    public sealed class CloudStickConvexToken
    {
        public string Token { get; init; }
        public string MidB64u { get; init; }
        public string AptKey { get; init; }
        public bool FromCache { get; init; }
        public string? Unavailable { get; init; }
        public Action<int> ReportImportStatus { get; init; }
    }
}
