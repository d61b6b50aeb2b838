/*
 * Holds the location and placement settings of the file to be signed, filled from an XML element
 * by LoadByXML and exposed through read-only properties. LoadByXML receives the sign type from
 * ParamSign and uses it to decide which placement elements are required. Types 1–3 need a page
 * plus X and Y coordinates, while type 4 needs a keyword and no page. It returns 0 on success or a
 * small nonzero code naming the first problem, and ParamSign turns any nonzero code into 5102.
 */
using System;
using Zalriza.Common;
using System.Xml;

namespace PdfSignLib.pdfsign.param
{
    /// <summary>
    /// 文件类。参数元素。用于存储待签章文件的属性和数据
    /// </summary>
    public class ParamFile
    {
        /// <summary>
        /// 0 means a single file named by fileName; LoadByXML sets this to 1 only when the XML
        /// selects folder mode.
        /// </summary>
        private int iMutilFile = 0;
        private string fileName = null;   //待签章文本流路径
        private string filePaswd = null;  //待签章文件密码
        private string hashB64 = null;  //原文的hash值
        private string posPage = null;    //待签章处页码

        private int posType = 0;
        private string sourceFilePath = null;
        private string destFilePath = null;

        private float posX = 0;
        private float posY = 0;

        private string keyword = null;

        /// <summary>
        /// 文件位置，0：单文件 1：读取文件夹下文件签章
        /// </summary>
        public int IMutilFile
        {
            get { return this.iMutilFile; }
        }
        /// <summary>
        /// 读取文件夹进行签章时，文件来源文件夹路径
        /// </summary>
        public string SourceFilePath
        {
            get { return this.sourceFilePath; }
        }
        /// <summary>
        /// 读取文件夹进行签章时，文件目标文件夹路径
        /// </summary>
        public string DestFilePath
        {
            get { return this.destFilePath; }
        }
        /// <summary>
        /// 文件路径，含绝对路径的文件名
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
        }
        /// <summary>
        /// 原文hash值
        /// </summary>
        public string HashB64
        {
            get { return this.hashB64; }
        }

        /// <summary>
        /// 文件口令
        /// </summary>
        public string FilePaswd
        {
            get { return this.filePaswd; }
        }
        /// <summary>
        /// 位置-页码
        /// </summary>
        public string PosPage
        {
            get { return this.posPage; }
        }

        public int PosType
        {
            get { return this.posType; }
        }
        public float PosX
        {
            get { return this.posX; }
        }
        public float PosY
        {
            get { return this.posY; }
        }
        public string Keyword
        {
            get { return this.keyword; }
        }

        /// <summary>
        /// Reads the child elements of parent in a fixed order and stops at the first problem, so
        /// fields set before an early return keep their new values. Returns 1 for a missing or
        /// invalid file source, 2 for no page, 3 or 4 for a missing X or Y, 5 for no keyword, and 9
        /// for any exception. Example: signType 1 with fileName and posPage but no posX returns 3,
        /// after fileName and posPage are already stored.
        /// </summary>
        public int LoadByXML(XmlElement parent,int signType)
        {
            try
            {
                string sTemp = "";
                sTemp = XmlUtil.GetElementText(parent, "iMutilFile");
                // An absent or "0" mode means single-file; only a non-empty name is required here,
                // and the file's existence is not checked.
                if (string.IsNullOrEmpty(sTemp) || sTemp == "0")
                {
                    sTemp = XmlUtil.GetElementText(parent, "fileName");
                    if (string.IsNullOrEmpty(sTemp))
                    {
                        return 1;
                    }
                }
                else if (sTemp == "1")
                {
                    // Folder mode requires an existing source directory, while the destination
                    // path is stored as given, even when empty.
                    sTemp = XmlUtil.GetElementText(parent, "sourceFilePath");
                    string sDestPath = XmlUtil.GetElementText(parent, "destFilePath");
                    if (string.IsNullOrEmpty(sTemp) || !System.IO.Directory.Exists(sTemp))
                    {
                        return 1;
                    }
                    this.sourceFilePath = sTemp;
                    this.destFilePath = sDestPath;
                    this.iMutilFile = 1;
                }
                else
                    return 1;
                
                // In folder mode sTemp still holds the source folder path at this point, so
                // fileName is set to that folder.
                if (string.IsNullOrEmpty(sTemp))
                {
                    return 1;
                }
                this.fileName = sTemp;
                
                sTemp = XmlUtil.GetElementText(parent, "filePaswd");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.filePaswd = sTemp;
                }

                sTemp = XmlUtil.GetElementText(parent, "hashB64");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    this.hashB64 = sTemp;
                }

                // Type 4 locates the seal by keyword, so a page is required for every other type,
                // including values outside 1–4.
                if (signType != 4)
                {
                    sTemp = XmlUtil.GetElementText(parent, "posPage");
                    if (string.IsNullOrEmpty(sTemp))
                    {
                        return 2;
                    }
                    this.posPage = sTemp;
                }

                if (signType == 1 || signType == 2 || signType == 3)
                {
                    sTemp = XmlUtil.GetElementText(parent, "posType");
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        // posType is optional and keeps 0 when the element is absent.
                        this.posType = Convert.ToInt16(sTemp);
                    }

                    sTemp = XmlUtil.GetElementText(parent, "posX");
                    if (string.IsNullOrEmpty(sTemp))
                    {
                        return 3;
                    }
                    // Convert.ToSingle parses with the current culture, so non-numeric text or an
                    // unexpected decimal separator throws and the method returns 9.
                    this.posX = Convert.ToSingle(sTemp);

                    sTemp = XmlUtil.GetElementText(parent, "posY");
                    if (string.IsNullOrEmpty(sTemp))
                    {
                        return 4;
                    }
                    this.posY = Convert.ToSingle(sTemp);
                }

                if (signType == 4)
                {
                    sTemp = XmlUtil.GetElementText(parent, "keyword");
                    if (string.IsNullOrEmpty(sTemp))
                    {
                        return 5;
                    }
                    this.keyword = sTemp;
                }

            }
            catch (Exception)
            {
                return 9;
            }
            return 0;
        }
    }
}
