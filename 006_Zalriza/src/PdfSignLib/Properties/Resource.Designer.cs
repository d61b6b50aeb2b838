namespace PdfSignLib.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;

    [CompilerGenerated, GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0"), DebuggerNonUserCode]
    internal class Resource
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resource() { }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("PdfSignLib.Properties.Resource", typeof(Resource).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string BJCA_SM2_CRL
        {
            get
            {
                return ResourceManager.GetString("BJCA_SM2_CRL", resourceCulture);
            }
        }

        internal static string BJCA_SM2_ROOT
        {
            get
            {
                return ResourceManager.GetString("BJCA_SM2_ROOT", resourceCulture);
            }
        }

        internal static string BJCA_SM2_ROOTCA
        {
            get
            {
                return ResourceManager.GetString("BJCA_SM2_ROOTCA", resourceCulture);
            }
        }

        internal static string HNCA_SM2_CRL
        {
            get
            {
                return ResourceManager.GetString("HNCA_SM2_CRL", resourceCulture);
            }
        }

        internal static string HNCA_SM2_ROOT
        {
            get
            {
                return ResourceManager.GetString("HNCA_SM2_ROOT", resourceCulture);
            }
        }

        internal static string ROOTCA
        {
            get
            {
                return ResourceManager.GetString("ROOTCA", resourceCulture);
            }
        }

        internal static string SM2TestPrivatekey
        {
            get
            {
                return ResourceManager.GetString("SM2TestPrivatekey", resourceCulture);
            }
        }

        internal static string SM2TestPublickey
        {
            get
            {
                return ResourceManager.GetString("SM2TestPublickey", resourceCulture);
            }
        }

        internal static string TWCX_RSA_CENTERCA
        {
            get
            {
                return ResourceManager.GetString("TWCX_RSA_CENTERCA", resourceCulture);
            }
        }

        internal static string TWCX_SM2_CENTERCA
        {
            get
            {
                return ResourceManager.GetString("TWCX_SM2_CENTERCA", resourceCulture);
            }
        }

        internal static string TWCX_SM2_CRL
        {
            get
            {
                return ResourceManager.GetString("TWCX_SM2_CRL", resourceCulture);
            }
        }

        internal static string TWCX_SM2_ROOTCA
        {
            get
            {
                return ResourceManager.GetString("TWCX_SM2_ROOTCA", resourceCulture);
            }
        }

        internal static string TwRootCA
        {
            get
            {
                return ResourceManager.GetString("TwRootCA", resourceCulture);
            }
        }

        internal static string 天威诚信数字认证中心CA
        {
            get
            {
                return ResourceManager.GetString("天威诚信数字认证中心CA", resourceCulture);
            }
        }

        internal static string 天威诚信数字认证中心根CA
        {
            get
            {
                return ResourceManager.GetString("天威诚信数字认证中心根CA", resourceCulture);
            }
        }
    }
}
