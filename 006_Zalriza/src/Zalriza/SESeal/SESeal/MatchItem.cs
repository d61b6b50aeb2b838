namespace Zalriza.SESeal.SESeal
{
    /// <summary>
    /// 页面文本块（KeyWordPositionListener 的匹配项）
    /// </summary>
    public class MatchItem
    {
        /// <summary>
        /// Plain holder filled through setters. No setter validates, so null content, any page
        /// number and any coordinates are stored as given.
        /// </summary>
        private string content;   //文本
        private int pageNum;      //页码
        /// <summary>
        /// Page width and height can be set but have no getters here; only content, page, x, y and
        /// rect width are readable.
        /// </summary>
        private float pageWidth;
        private float pageHeight;
        private float x;          //横坐标
        private float y;          //纵坐标
        private float rectWidth;
        private float rectHeight;

        public string getContent() { return content; }
        public void setContent(string content) { this.content = content; }
        public int getPageNum() { return pageNum; }
        public void setPageNum(int pageNum) { this.pageNum = pageNum; }
        public void setPageWidth(float pageWidth) { this.pageWidth = pageWidth; }
        public void setPageHeight(float pageHeight) { this.pageHeight = pageHeight; }
        public float getX() { return x; }
        public void setX(float x) { this.x = x; }
        public float getY() { return y; }
        public void setY(float y) { this.y = y; }
        public float getRectWidth() { return rectWidth; }
        public void setRectWidth(float rectWidth) { this.rectWidth = rectWidth; }
        public void setRectHeight(float rectHeight) { this.rectHeight = rectHeight; }
    }
}
