namespace Zalriza.Common
{
    /// <summary>
    /// 国密算法OID
    /// </summary>
    public class GMOid
    {
        /// <summary>
        /// Dotted text that can go straight into DerObjectIdentifier, as TBSSign does with
        /// signatureAlgorithm.
        /// </summary>
        public const string sm2sign_with_sm3 = "1.2.156.10197.1.501";
    }
}
