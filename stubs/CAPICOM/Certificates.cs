// Stand-in for the CAPICOM COM library (certificate store and picker), over .NET's X509 classes.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CAPICOM
{
    public interface Certificate
    {
        string SerialNumber { get; }
        string SubjectName { get; }
        DateTime ValidFromDate { get; }
        DateTime ValidToDate { get; }
        void Import(string EncodedCertificate);
    }

    public class CertificateClass : Certificate
    {
        internal X509Certificate2 x509;

        public string SerialNumber { get { return x509.SerialNumber; } }
        public string SubjectName { get { return x509.Subject; } }
        public DateTime ValidFromDate { get { return x509.NotBefore; } }
        public DateTime ValidToDate { get { return x509.NotAfter; } }

        // 导入Base64编码的证书
        public void Import(string EncodedCertificate)
        {
            x509 = new X509Certificate2(Convert.FromBase64String(EncodedCertificate));
        }
    }

    public interface Certificates
    {
        int Count { get; }
        // 下标从1开始
        object this[int index] { get; }
        Certificates Select(string Title, string DisplayString, bool bMultiSelect);
    }

    public class CertificatesClass : Certificates
    {
        private readonly List<Certificate> list = new List<Certificate>();

        public int Count { get { return list.Count; } }
        public object this[int index] { get { return list[index - 1]; } }

        public void Add(Certificate cert)
        {
            list.Add(cert);
        }

        // 多于一张证书时弹出列表让用户选择, 取消则返回空集合
        public Certificates Select(string Title, string DisplayString, bool bMultiSelect)
        {
            CertificatesClass result = new CertificatesClass();
            if (list.Count <= 1)
            {
                result.list.AddRange(list);
                return result;
            }
            using (Form dlg = new Form())
            {
                ListBox box = new ListBox { Dock = DockStyle.Fill };
                box.SelectionMode = bMultiSelect ? SelectionMode.MultiExtended : SelectionMode.One;
                foreach (Certificate c in list)
                    box.Items.Add(c.SubjectName + "  (" + c.SerialNumber + ")");
                box.SelectedIndex = 0;
                Button ok = new Button { Text = "确定", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                dlg.Text = Title == "" ? "选择证书" : Title;
                dlg.Controls.Add(box);
                dlg.Controls.Add(ok);
                dlg.AcceptButton = ok;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                if (dlg.ShowDialog() == DialogResult.OK)
                    foreach (int i in box.SelectedIndices)
                        result.list.Add(list[i]);
            }
            return result;
        }
    }
}
