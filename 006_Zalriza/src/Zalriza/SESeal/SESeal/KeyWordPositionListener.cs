/*
 * Collects every text chunk that iTextSharp's content parser reports as a MatchItem, holding the
 * cleaned text, the chunk's descent-line box, and the page number and size. Chunks whose whole
 * text equals the keyword are also kept in a separate match list. The keyword, page size and page
 * number setters must be called before parsing, because RenderText reads all three. After parsing,
 * the static findKeywordItems scans the collected chunks again. It catches keywords split across
 * several chunks or embedded in a longer chunk, and adds them to that same match list.
 */
using iTextSharp.text.pdf.parser;
using iTextSharp.text;
using System;
using System.Collections.Generic;
using System.Text;
using Zalriza.SESeal;
using Zalriza.Common;

namespace Zalriza.SESeal.SESeal
{
    public class KeyWordPositionListener : IRenderListener
    {
        private iTextSharp.text.Rectangle curPageSize;  //文档尺寸
        private string keyword;  //匹配的关键字
        /// <summary>
        /// Chunks whose cleaned text equals the keyword, ignoring case; findKeywordItems appends
        /// further items to this same list.
        /// </summary>
        private List<MatchItem> matches = new List<MatchItem>();

        /// <summary>
        /// 整个页面的文本匹配项。
        /// </summary>
        private List<MatchItem> allItems = new List<MatchItem>();
        /// <summary>
        /// Copied into each MatchItem. Nothing here advances it, so it has to be set before each
        /// page is parsed.
        /// </summary>
        private int pageNumber = 0;  //关键字所处的页码

        public void BeginTextBlock()
        { }

        public void RenderText(TextRenderInfo renderInfo)
        {
            String text = renderInfo.GetText();

            // 过滤一下文本，可能会影响实被的结果
            text = text.Replace("<", "").Replace("《", "").Replace("(", "")
                 .Replace("（", "").Replace("\"", "").Replace("'", "")
                 .Replace(">", "").Replace("》", "").Replace(")", "")
                 .Replace("）", "").Replace("、", "").Replace(".", "").Replace("：", "").Replace(":", "")
                 .Replace(" ", "");// 把空白符去掉

            // X and Y come from the bounding rectangle of the chunk's descent line, so Y lies at
            // the descender level below the baseline rather than at the top of the glyphs.
            System.util.RectangleJ rect = renderInfo.GetDescentLine().GetBoundingRectange();

            float x = rect.X;
            float y = rect.Y;

            MatchItem mItem = new MatchItem();
            mItem.setContent(text);
            mItem.setPageNum(pageNumber);//页码
            mItem.setPageWidth(curPageSize.Width);
            mItem.setPageHeight(curPageSize.Height);
            mItem.setX(x);//横坐标
            mItem.setY(y);//纵坐标
            
            mItem.setRectWidth(rect.Width);
            mItem.setRectHeight(rect.Height);
            if (null != text && text != "")
            {
                // The cleaned text is compared, so a chunk "(合同)" matches the keyword "合同" once
                // its brackets are stripped.
                if (text.ToLower() == keyword.ToLower())
                {
                    matches.Add(mItem);
                }
            }
            else
            {
                // Empty chunks are still recorded in allItems, but with a fixed placeholder text;
                // an empty content would make keyword.IndexOf("") return 0 in findKeywordItems and
                // count as a keyword fragment.
                mItem.setContent("空字符串");
            }
            allItems.Add(mItem);
        }

        public void EndTextBlock()
        { }

        public void RenderImage(ImageRenderInfo renderInfo)
        { }

        public void setPageNumber(int pageNumber)
        {
            this.pageNumber = pageNumber;
        }

        public void setKeyword(String keyword)
        {
            this.keyword = keyword;
        }

        public List<MatchItem> getMatches()
        {
            return matches;
        }

        public void setCurPageSize(iTextSharp.text.Rectangle rect)
        {
            curPageSize = rect;
        }

        /// <summary>
        /// Nothing here clears this list, so it keeps growing across pages unless setAllItems
        /// replaces it.
        /// </summary>
        public List<MatchItem> getAllItems()
        {
            return allItems;
        }

        public void setAllItems(List<MatchItem> allItems)
        {
            this.allItems = allItems;
        }

        //从KeyWordPositionListener中的所有文本匹配项中找出与关键字匹配的项。  
        public static List<MatchItem> findKeywordItems(KeyWordPositionListener renderListener, string keyword)
        {
            // Joining all chunk texts first lets the method return early when the keyword cannot
            // occur anywhere, even across chunk boundaries.
            List<MatchItem> allPageItems = renderListener.getAllItems();

            // 防止是空格
            StringBuilder sb = new StringBuilder("");
            foreach (MatchItem item in allPageItems)
            {
                sb.Append(item.getContent());
            }

            // 不存在关键字，提前返回
            if (sb.ToString().IndexOf(keyword) == -1)
            {
                return renderListener.getMatches();
            }

            // This is the listener's own matches list, not a copy, so every item added below also
            // shows up in getMatches().
            List<MatchItem> keywordItems = renderListener.getMatches();

            // 完整的整页文本拼接而成字符串,
            sb = new StringBuilder("");

            // 这个临时文档，存储当前拼接的文本块
            List<MatchItem> tempItems = new List<MatchItem>();
            // 不是完整关键字，但是可能是被内容拆分成多个MatchItem，需要再次去做一次处理
            foreach (MatchItem item in allPageItems)
            {
                // Only chunks that are a proper part of the keyword build a run. A chunk equal to
                // the keyword was already matched in RenderText, and any other chunk breaks the
                // run.
                if (keyword.IndexOf(item.getContent()) != -1 && keyword != item.getContent())
                {
                    // 存档合并
                    tempItems.Add(item);
                    sb.Append(item.getContent());

                    // When appending makes the run stop being part of the keyword, the run
                    // restarts from this chunk alone. Example with keyword "ABC" and chunks
                    // "A","B","A","B","C": "ABA" fails, so the run restarts at "A", grows to "AB",
                    // and "ABC" matches.
                    if(keyword.IndexOf(sb.ToString()) == -1){
                        // 没得匹配上
                        sb = new StringBuilder(item.getContent());
                        tempItems.Clear();
                        tempItems.Add(item);
                    }

                    if (sb.ToString().ToLower() == keyword.ToLower())
                    {
                        // Every run item passed the proper-part check, so getRightItem returns the
                        // run's first chunk, whose position marks where the keyword starts.
                        MatchItem mItem = getRightItem(tempItems, keyword);
                        // 将匹配
                        if (null != mItem)
                        {
                            keywordItems.Add(mItem);
                        }
                        // 重建存档
                        sb = new StringBuilder("");
                        tempItems.Clear();
                    }
                }
                else
                {
                    // 重建存档
                    sb = new StringBuilder("");
                    tempItems.Clear();
                }
            }

            // 可能单个文本块只是关键字的部分，需要找出那些文本块是具有匹配意义的
            foreach (MatchItem item in allPageItems)
            {
                // 满足条件的，被丢到 keywordItems 里面去
                if (item.getContent().IndexOf(keyword) != -1 && keyword != item.getContent())
                {
                    // A chunk containing the keyword plus other text is added whole, so the
                    // position reported is the chunk's, not the keyword's; for example, the chunk
                    // "甲方合同章" for the keyword "合同章".
                    keywordItems.Add(item);
                }
            }
            return keywordItems;
        }

        /// <summary>
        /// 从拼接成关键字的文本块中返回第一个属于关键字片段的项
        /// </summary>
        /// <returns></returns>
        public static MatchItem getRightItem(List<MatchItem> tempItems, String keyword)
        {
            // Returns null only when no item is a proper part of the keyword, which includes an
            // empty list.
            foreach (MatchItem item in tempItems)
            {
                if (keyword.IndexOf(item.getContent()) != -1 && keyword != item.getContent())
                {
                    return item;
                }
            }
            return null;
        }
    }

}
