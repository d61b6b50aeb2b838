using System;

namespace Zalriza.SESeal
{
    /// <summary>
    /// Ukey容器信息类
    /// </summary>
   public class ContainerInfo
    {
        /// <summary>
        /// 证书序列号
        /// </summary>
       public string CertSN;
       public string ContainerName;
       /// <summary>
       /// 证书颁发者
       /// </summary>
       public string Issuer;
       public string IssuerName;
       public string SignatureAlgorithm;
       public string Subject;
       public string SubjectName;
        /// <summary>
        /// 证书有效期开始
        /// </summary>
       public string BeginVaildDate;
       /// <summary>
       /// Both dates parse the stored strings with DateTime.Parse in the current culture each time
       /// they are read; a null or unparsable string throws on access.
       /// </summary>
       public DateTime ValidStartDate { get { return DateTime.Parse(this.BeginVaildDate); } }
       public DateTime VaildEndDate { get { return DateTime.Parse(this.EndVaildDate); } }
        /// <summary>
        /// 证书有效期结束
        /// </summary>
       public string EndVaildDate;
       public string CertDataBase64;
       public string PublicKey;

        /// <summary>
        /// 证书单位
        /// </summary>
       public string CertO = string.Empty;
        /// <summary>
        /// 证书部门
        /// </summary>
       public string CertOU = string.Empty;
    }

    /// <summary>
    /// Json UKey信息数据
    /// </summary>
    public class JsonUKeyInfos
    {
        /// <summary>
        /// 返回编号
        /// </summary>
        public int Code;
        /// <summary>
        /// 返回的原因
        /// </summary>
        public string Reason;
        /// <summary>
        /// 返回包含的数据
        /// </summary>
        public string Data;
    }
}
