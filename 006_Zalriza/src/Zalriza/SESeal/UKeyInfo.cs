/*
 * Serializable record of one UKey device: its name, CSP, serial and type, the certificate
 * containers found on it, a seal info object, and product authorization strings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Zalriza.SESeal.asn1;

namespace Zalriza.SESeal
{
    /// <summary>
    /// UKey信息
    /// </summary>
    [Serializable]
    public class UKeyInfo
    {
        public string UKeyDevName;
        public string UKeyCSP;
        public string UKeySN;
        public int UKeyType;

        public List<ContainerInfo> ContainerInfos;
        /// <summary>
        /// 印章信息，序列化，之后反序列化
        /// </summary>
        public SESSealInfo sealInfo;
        public string ProductAuth;

        public string ProductAuthValid;
    }
}
