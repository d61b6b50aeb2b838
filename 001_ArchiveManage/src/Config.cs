/*
 * Marked serializable so a BinaryFormatter, such as the one in ClassToFile, can store and restore
 * the whole object, picture path list included.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ArchiveManage
{
    [Serializable]
    public class Config
    {
        public string mrgpy = "please select";
        public int mrSourceIndex = 0; //设置读取图片路径的方式，将按照数字编号决定
        public string smPath = "";   //设置扫描路径
        public int ylms = 2;          //预览的视图方式
        public string xsjm = "1";     //设置显示界面 0：只显示图片和数据 1：四种都显示
        public List<string> ltPic = new List<string>(); // 图片路径
    }
}
