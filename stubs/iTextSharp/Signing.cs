// Stand-in for iTextSharp 5's signing names and the extra signing members the files call, which the
// 4.1.6 port (iTextSharp.LGPLv2.Core) lacks: C# 14 extension members handing on to the port.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf
{
    public static class PdfNameNames
    {
        extension(PdfName)
        {
            public static PdfName AP => PdfName.Ap;
            public static PdfName CONTACTINFO => PdfName.Contactinfo;
            public static PdfName ADOBE_PPKLITE => PdfName.AdobePpklite;
            public static PdfName ADBE_PKCS7_DETACHED => PdfName.AdbePkcs7Detached;
            public static PdfName ETSI_CADES_DETACHED => PdfName.EtsiCadesDetached;
            // SM2签名的CMS子过滤器
            public static PdfName ADBE_PKCS7_SM2_CMS => new PdfName("adbe.pkcs7.sm2.cms");
        }

        extension(PdfAnnotation)
        {
            public static PdfName APPEARANCE_NORMAL => PdfAnnotation.AppearanceNormal;
        }

        extension(CryptoStandard)
        {
            public static CryptoStandard CMS => CryptoStandard.Cms;
            public static CryptoStandard CADES => CryptoStandard.Cades;
        }

        extension(PdfDeveloperExtension)
        {
            public static PdfDeveloperExtension ESIC_1_7_EXTENSIONLEVEL2 => PdfDeveloperExtension.Esic17Extensionlevel2;
        }

        extension(PdfSignature sig)
        {
            // 签章编号, 写入签名字典的 /SigId
            public string SigId
            {
                set { sig.Put(new PdfName("SigId"), new PdfString(value, PdfObject.TEXT_UNICODE)); }
            }
        }
    }

    /// <summary>iTextSharp 5's PdfSignatureAppearance.RenderingMode names.</summary>
    public class RenderingModeNames
    {
        /// <summary>
        /// Only GRAPHIC_AND_DESCRIPTION exists here; iTextSharp 5's RenderingMode also has
        /// DESCRIPTION, NAME_AND_DESCRIPTION and GRAPHIC.
        /// </summary>
        public PdfSignatureAppearance.SignatureRender GRAPHIC_AND_DESCRIPTION => PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
    }

    /// <summary>An AcroFields field position as iTextSharp 5 gives it.</summary>
    public class FieldPosition
    {
        public int page;
        public Rectangle position;
    }

    public static class SignatureAppearanceExtensions
    {
        private static readonly ConditionalWeakTable<PdfSignatureAppearance, StrongBox<long>> mergeRanges = new ConditionalWeakTable<PdfSignatureAppearance, StrongBox<long>>();
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        // 移植版这几个属性的 set 不公开
        private static void Set(PdfSignatureAppearance sap, string property, object value)
        {
            typeof(PdfSignatureAppearance).GetProperty(property).SetValue(sap, value);
        }

        extension(AcroFields fields)
        {
            // 每个控件的页码和位置
            public IList<FieldPosition> GetFieldPositionList(string name)
            {
                List<FieldPosition> list = new List<FieldPosition>();
                float[] p = fields.GetFieldPositions(name);
                for (int i = 0; p != null && i + 4 < p.Length; i += 5)
                    list.Add(new FieldPosition { page = (int)p[i], position = new Rectangle(p[i + 1], p[i + 2], p[i + 3], p[i + 4]) });
                return list;
            }
        }

        extension(PdfSignatureAppearance)
        {
            public static RenderingModeNames RenderingMode => new RenderingModeNames();
        }

        extension(PdfSignatureAppearance sap)
        {
            // Set-only in this stub, unlike iTextSharp 5, where SignatureRenderingMode can also be
            // read.
            public PdfSignatureAppearance.SignatureRender SignatureRenderingMode
            {
                set { sap.Render = value; }
            }

            // Set-only in this stub, unlike iTextSharp 5, where Certificate can also be read; the
            // value goes into the port's CertChain as its only entry.
            public Org.BouncyCastle.X509.X509Certificate Certificate
            {
                set { Set(sap, "CertChain", new[] { value }); }
            }

            // 只改签名域位置, 不改页码和域名
            public void SetPageRect(Rectangle pageRect)
            {
                Rectangle r = new Rectangle(pageRect);
                r.Normalize();
                Set(sap, "PageRect", r);
                Set(sap, "Rect", new Rectangle(r.Width, r.Height));
            }

            // 丢弃已生成的外观层, 按当前位置和图片重新生成
            public PdfTemplate GetReAppearance()
            {
                PdfTemplate[] app = (PdfTemplate[])typeof(PdfSignatureAppearance).GetField("_app", Hidden).GetValue(sap);
                for (int i = 0; i < app.Length; i++)
                    app[i] = null;
                typeof(PdfSignatureAppearance).GetField("_frm", Hidden).SetValue(sap, null);
                return sap.GetAppearance();
            }

            // 原文件中参与合并摘要的字节数
            public long MergeRangeInfo
            {
                set { mergeRanges.GetOrCreateValue(sap).Value = value; }
            }

            // 原文件前 MergeRangeInfo 个字节
            public Stream GetMergeRangeStream()
            {
                RandomAccessFileOrArray file = sap.Stamper.Reader.SafeFile;
                byte[] bytes = new byte[mergeRanges.GetOrCreateValue(sap).Value];
                file.ReOpen();
                file.Seek(0);
                file.ReadFully(bytes);
                file.Close();
                return new MemoryStream(bytes);
            }
        }
    }
}
