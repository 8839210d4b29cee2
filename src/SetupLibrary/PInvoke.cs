/*
 * Declares enums for allocation method, revocation checking, verification state actions, trust
 * provider flags, UI context, UI choice and union choice. Explicit numbers are given where a
 * specific value matters. TrustProviderFlags members are distinct powers of two, so they can be
 * combined with bitwise OR.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;

namespace SetupLibrary
{
    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }

    enum RevocationCheckFlags
    {
        None,
        WholeChain
    }

    enum StateAction
    {
        Ignore,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush
    }

    enum TrustProviderFlags
    {
        UseIE4Trust = 1,
        NoIE4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 16,
        RevocationCheckEndCert = 32,
        RevocationCheckChain = 64,
        RevocationCheckChainExcludeRoot = 128,
        Safer = 256,
        HashOnly = 512,
        UseDefaultOSVerCheck = 1024,
        LifetimeSigning = 2048
    }

    enum UIContext
    {
        Execute,
        Install
    }

    enum UiChoice
    {
        /// <summary>
        /// UiChoice and UnionChoice start at 1, so a zero-initialised field of either type matches
        /// no named member.
        /// </summary>
        All = 1,
        NoUI,
        NoBad,
        NoGood
    }

    enum UnionChoice
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    }
}
