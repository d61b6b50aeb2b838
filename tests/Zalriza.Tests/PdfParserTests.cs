using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Xunit;

namespace Zalriza.Tests
{
    public class PdfParserTests
    {
        // Collects what KeyWordPositionListener reads from each chunk: its text and descent-line box.
        class Chunks : IRenderListener
        {
            public List<string> Texts = new List<string>();
            public List<System.util.RectangleJ> Rects = new List<System.util.RectangleJ>();
            public void BeginTextBlock() { }
            public void EndTextBlock() { }
            public void RenderImage(ImageRenderInfo renderInfo) { }
            public void RenderText(TextRenderInfo renderInfo)
            {
                Texts.Add(renderInfo.GetText());
                Rects.Add(renderInfo.GetDescentLine().GetBoundingRectange());
            }
        }

        [Fact]
        public void KeywordFoundAtItsPageAndPosition()
        {
            var ms = new MemoryStream();
            var doc = new Document(PageSize.A4);
            PdfWriter writer = PdfWriter.GetInstance(doc, ms);
            doc.Open();
            doc.Add(new Paragraph("first page"));
            doc.NewPage();
            PdfContentByte cb = writer.DirectContent;
            BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, false);
            cb.BeginText();
            cb.SetFontAndSize(font, 12);
            cb.SetTextMatrix(100, 700);
            cb.ShowText("Contract");
            cb.EndText();
            doc.Close();

            var parser = new PdfReaderContentParser(new PdfReader(ms.ToArray()));
            Chunks page2 = parser.ProcessContent(2, new Chunks());

            int i = page2.Texts.IndexOf("Contract");
            Assert.Equal(100f, page2.Rects[i].X, 1);
            // Helvetica's descent is 207/1000 em below the baseline.
            Assert.Equal(700f - 0.207f * 12, page2.Rects[i].Y, 1);
            Assert.Equal(font.GetWidthPoint("Contract", 12), page2.Rects[i].Width, 1);
            Assert.DoesNotContain("Contract", parser.ProcessContent(1, new Chunks()).Texts);
        }
    }
}
