using System;
using Xunit;
using Zalriza.Ga3ESeal;

namespace Zalriza.Tests
{
    // The GA3 e-seal card is the stand-in stubs/ElectronicSeal (its card folder is made beside it on first use).
    public unsafe class ESealTests
    {
        [Fact]
        public void CardSignsAndRefusesTamperedSignature()
        {
            Assert.Equal(0u, Ga3CardApi.EPS_Initialize(0));
            try
            {
                char** list = null;
                uint count = 0, retry = 0;
                Assert.Equal(0u, Ga3CardApi.EPS_GetDeviceList(&list, ref count, 2));
                Assert.Equal(0u, Ga3CardApi.EPS_VerifyPIN(list[0], "123456", &retry, 0));
                var info = new Ga3CardApi.EPS_SIGNATURE_INFO();
                Assert.Equal(0u, Ga3CardApi.EPS_Sign(null, list[0], new byte[] { 1, 2, 3 }, 3, "{}", ref info, IntPtr.Zero, IntPtr.Zero, 0));
                int valid = 0;
                Ga3CardApi.EPS_VerifySignature(ref info, &valid, IntPtr.Zero, IntPtr.Zero, 0);
                Assert.Equal(1, valid);
                info.pbSign1[5] ^= 1;
                Ga3CardApi.EPS_VerifySignature(ref info, &valid, IntPtr.Zero, IntPtr.Zero, 0);
                Assert.Equal(0, valid);
            }
            finally { Ga3CardApi.EPS_Finalize(0); }
        }
    }
}
