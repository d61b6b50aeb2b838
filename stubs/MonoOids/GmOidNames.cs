// Stands in for the names Windows gives the Chinese SM2 OIDs: Mono's X509Certificate2.SignatureAlgorithm
// throws on an OID it cannot name, so every SM3withSM2 certificate failed there. Registered once, on load.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Zalriza.Common
{
    internal static class GmOidNames
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            // Mono keeps looked-up names in this cache; .NET Framework has no such field and needs nothing.
            var names = typeof(Oid).Assembly.GetType("Internal.Cryptography.OidLookup")?
                .GetField("s_lateBoundOidToFriendlyName", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as ConcurrentDictionary<string, string>;
            names?.TryAdd("1.2.156.10197.1.501", "SM3withSM2");
        }
    }
}
