using System;
using Org.BouncyCastle.Asn1;
using Xunit;
using Zalriza.SESeal.asn1;

namespace Zalriza.Tests
{
    public class SealStructureTests
    {
        [Fact]
        public void SigningTimeSurvivesDer()
        {
            var when = new DateTime(2026, 12, 14, 8, 30, 15, DateTimeKind.Utc);
            byte[] der = new SigningTime(when).GetDerEncoded();

            SigningTime back = SigningTime.GetInstance(Asn1Object.FromByteArray(der));

            Assert.Equal(when, back.getTime().Value.ToUniversalTime());
        }
    }
}
