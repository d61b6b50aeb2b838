// Stand-in for iTextSharp 5's iTextSharp.text.pdf.parser (absent from the 4.1.6 port):
// each text-showing operation of a page, with its real position, taken from PdfPig.
using System;
using System.Linq;
using UglyToad.PdfPig.Content;
using iTextSharp.text.pdf;

namespace System.util
{
    public class RectangleJ
    {
        public float X, Y, Width, Height;

        public RectangleJ(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public interface IRenderListener
    {
        void BeginTextBlock();
        void RenderText(TextRenderInfo renderInfo);
        void EndTextBlock();
        void RenderImage(ImageRenderInfo renderInfo);
    }

    public class ImageRenderInfo
    {
    }

    public class LineSegment
    {
        private readonly double x1, y1, x2, y2;

        public LineSegment(double x1, double y1, double x2, double y2)
        {
            this.x1 = x1; this.y1 = y1; this.x2 = x2; this.y2 = y2;
        }

        public System.util.RectangleJ GetBoundingRectange()
        {
            double x = Math.Min(x1, x2), y = Math.Min(y1, y2);
            return new System.util.RectangleJ((float)x, (float)y, (float)(Math.Max(x1, x2) - x), (float)(Math.Max(y1, y2) - y));
        }
    }

    /// <summary>The letters one text-showing operation drew.</summary>
    public class TextRenderInfo
    {
        private readonly Letter[] letters;

        internal TextRenderInfo(Letter[] letters)
        {
            this.letters = letters;
        }

        public string GetText()
        {
            return string.Concat(letters.Select(l => l.Value));
        }

        /// <summary>The baseline moved down by the font's descent, in user space.</summary>
        public LineSegment GetDescentLine()
        {
            Letter first = letters[0], last = letters[letters.Length - 1];
            double dx = last.EndBaseLine.X - first.StartBaseLine.X, dy = last.EndBaseLine.Y - first.StartBaseLine.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len == 0) { dx = 1; dy = 0; len = 1; }
            var font = first.GetFont();
            double descent = (font == null ? 0 : font.GetDescent()) * first.PointSize;
            // 垂直于基线方向偏移
            double ox = -dy / len * descent, oy = dx / len * descent;
            return new LineSegment(first.StartBaseLine.X + ox, first.StartBaseLine.Y + oy, last.EndBaseLine.X + ox, last.EndBaseLine.Y + oy);
        }
    }

    public class PdfReaderContentParser
    {
        private readonly PdfReader reader;
        private UglyToad.PdfPig.PdfDocument document;

        public PdfReaderContentParser(PdfReader reader)
        {
            this.reader = reader;
        }

        public E ProcessContent<E>(int pageNumber, E listener) where E : IRenderListener
        {
            if (document == null)
            {
                RandomAccessFileOrArray file = reader.SafeFile;
                file.ReOpen();
                byte[] bytes = new byte[file.Length];
                file.Seek(0);
                file.ReadFully(bytes);
                file.Close();
                document = UglyToad.PdfPig.PdfDocument.Open(bytes);
            }
            // BeginTextBlock and EndTextBlock wrap the whole page once here, and RenderImage is
            // never called. iTextSharp 5 calls them once per BT/ET block and once per image.
            listener.BeginTextBlock();
            foreach (var op in document.GetPage(pageNumber).Letters.GroupBy(l => l.TextSequence))
                listener.RenderText(new TextRenderInfo(op.ToArray()));
            listener.EndTextBlock();
            return listener;
        }
    }
}
