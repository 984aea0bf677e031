using System.Collections.Generic;

namespace PrireTro.ProxyService {
    /// <summary>
    /// Values fixed at build time. This is the release build: Development and
    /// SkipBundleHashVerification are never set, so there is no --session and the bundle is hashed.
    /// </summary>
    internal static class BrokerBuild {
        internal static readonly bool Development;
        internal static readonly bool SkipBundleHashVerification;
        /// <summary>
        /// Lowercase hex SHA-256 of each engine file that the build bundles beside the service.
        /// </summary>
        internal static readonly Dictionary<string, string> Hashes = new Dictionary<string, string> {
            { "PrireTroEngine.exe", "e88515497817b2dba43cb4b8bd6866c1b7cfcb97a04a0cc2758169f134fe4c5a" },
            { "WinDivert.dll", "57b1e18715acb1c8a5c7d8a63332c4b60a2743324dd694a0406c154bdbd96021" },
            { "WinDivert64.sys", "2815a16bf633b63e2645dc8e5b8b51ae790d1465b52c8e74b590fbeb5e1459a6" }
        };
    }
}
