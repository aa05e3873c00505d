/*
 * Builds PDF files by hand. Each SimplePdfPage gathers raw content-stream operators for text and
 * check marks over an optional full-page JPEG, and SimplePdf.Save numbers the objects, embeds each
 * distinct image once, and writes the body, cross-reference table and trailer. Callers add pages
 * with Add, fill each page through its drawing methods, then call Save. Most drawing methods take
 * coordinates on a 912×1180 artwork grid measured from the top and convert them to 612×792 points
 * with the y axis flipped; the TextPoints methods take points directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LormeLix
{
    /// <summary>Small dependency-free PDF page builder used by the shipped app.</summary>
    sealed class SimplePdfPage
    {
        /// <summary>
        /// Null means the page has no background image.
        /// </summary>
        internal string ImagePath;
        /// <summary>
        /// Holds operators in call order, so later drawing lands on top of earlier drawing; Save
        /// places it after the background image.
        /// </summary>
        internal readonly StringBuilder Operations = new StringBuilder();
        internal SimplePdfPage(string image) { ImagePath = image; }

        /// <summary>
        /// Draws an X across the middle half of a box given in artwork units; the two scales equal
        /// 612/912 and 792/1180. For x=100 and width=40 the strokes span 110 to 130 artwork units,
        /// about 73.82 to 87.24 points.
        /// </summary>
        internal void MarkBox(double x, double y, double width, double height)
        {
            double horizontalScale = 0.6710526315789473;
            double verticalScale = 0.6711864406779661;
            double left = (x + width*0.25) * horizontalScale;
            double right = (x + width*0.75) * horizontalScale;
            double top = 792 - (y + height*0.25) * verticalScale;
            double bottom = 792 - (y + height*0.75) * verticalScale;
            Operations.AppendFormat(CultureInfo.InvariantCulture, "q 0.04 0.15 0.35 RG 1.15 w 1 J {0:0.###} {1:0.###} m {2:0.###} {3:0.###} l {0:0.###} {3:0.###} m {2:0.###} {1:0.###} l S Q\n",
                left, top, right, bottom);
        }
        /// <summary>
        /// For example, x=456 on the artwork grid becomes 306 points.
        /// </summary>
        internal void Text(double x, double top, int size, string value, double maxWidth)
        {
            // Converts positions from the 912x1180 artwork scale to 612x792 points.
            TextPoints(x * 612d / 912d, top * 792d / 1180d, size, value, maxWidth * 612d / 912d);
        }
        /// <summary>
        /// Uses a 500-point width limit, so only very long strings get shortened.
        /// </summary>
        internal void TextPoints(double x, double top, int size, string value)
        {
            TextPoints(x, top, size, value, 500);
        }
        /// <summary>
        /// For "1,234.56" at size 10, six digits give 3336 units and the comma and point add 556,
        /// so 3892 units make 38.92 points. With rightX 912 the text starts at 612 − 38.92 = 573.08
        /// points.
        /// </summary>
        internal void TextRight(double rightX, double top, int size, string value, double maxWidth)
        {
            // Right-aligned currency: width is computed from Helvetica
            // glyph widths and subtracted from the right edge of the field.
            if (string.IsNullOrWhiteSpace(value)) return;
            string text = value.Trim();
            double unitWidth = 0;
            foreach (char c in text)
            {
                // Letters and any other unlisted characters are counted at digit width.
                if (c >= '0' && c <= '9') unitWidth += 556; // Helvetica digit width in 1/1000 ems
                else if (c == '.' || c == ',') unitWidth += 278;
                else if (c == '-') unitWidth += 333;
                else if (c == '$') unitWidth += 556;
                else if (c == ' ') unitWidth += 278;
                else unitWidth += 556;
            }
            double width = unitWidth * size / 1000.0, rightEdge = rightX * 612 / 912.0, fieldWidth = maxWidth * 612 / 912.0;
            // Amounts are never truncated. A value that does not fit fails rather than print a
            // wrong number; one that fits is passed on with no width, so the rough estimate there
            // cannot cut it.
            if (width > fieldWidth) throw new InvalidOperationException("Amount is too wide for its printed field: " + text);
            TextPoints(rightEdge - width, top * 792 / 1180.0, size, text, 0);
        }
        /// <summary>
        /// Works like TextPoints with a 500-point limit, but draws with F2, which Save binds to
        /// Times-Roman, and accepts fractional sizes.
        /// </summary>
        internal void TextPointsMail(double x, double top, double size, string value)
        {
            TextPointsFont(x, top, size, value, 500, "F2");
        }
        /// <summary>
        /// F1 is bound to Helvetica in Save.
        /// </summary>
        internal void TextPoints(double x, double top, int size, string value, double maxWidth)
        {
            TextPointsFont(x, top, size, value, maxWidth, "F1");
        }
        private void TextPointsFont(double x, double top, double size, string value, double maxWidth, string font)
        {
            // Blank or whitespace-only values draw nothing.
            if (string.IsNullOrWhiteSpace(value)) return;
            value = value.Trim();
            StringBuilder safe = new StringBuilder();
            // Characters outside 32–255 become '?', so every remaining character fits in a single
            // byte.
            foreach (char c in value) safe.Append(c >= 32 && c <= 255 ? c : '?');
            string text = safe.ToString();
            // Truncation uses an estimate of 0.54 em per character and applies only when maxWidth
            // is positive. With size 10 and 20 characters the estimate is 108 points, and a
            // 54-point limit keeps (int)(20·54/108) − 1 = 9 characters, never fewer than one.
            double estimatedWidth = size * 0.54 * text.Length;
            if (estimatedWidth > maxWidth && maxWidth > 0 && text.Length > 0)
                text = text.Substring(0, Math.Max(1, (int)(text.Length * maxWidth / estimatedWidth) - 1));
            // Backslashes are escaped first so the backslashes added before parentheses are not
            // doubled; this keeps the PDF literal string balanced.
            text = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            // The text matrix puts the baseline origin at x and 792 − top, because PDF y grows
            // upward from the bottom of the page.
            Operations.AppendFormat(CultureInfo.InvariantCulture, "BT /{4} {0:0.###} Tf 0.07 0.15 0.30 rg 1 0 0 1 {1:0.###} {2:0.###} Tm ({3}) Tj ET\n",
                size, x, 792 - top, text, font);
        }
    }

    /// <summary>
    /// Keeps pages in insertion order, which becomes the page order in the file.
    /// </summary>
    sealed class SimplePdf : IDisposable
    {
        readonly List<SimplePdfPage> pages = new List<SimplePdfPage>();
        public SimplePdfPage Add(string image) { SimplePdfPage p = new SimplePdfPage(image); pages.Add(p); return p; }
        /// <summary>
        /// Code page 1252 matches the WinAnsiEncoding declared for every font, so each character
        /// becomes one byte.
        /// </summary>
        static byte[] Ascii(string s) { return Encoding.GetEncoding(1252).GetBytes(s); }
        sealed class Obj { public byte[] Bytes; }
        /// <summary>
        /// Returns the new object's 1-based number, which is also its position in the
        /// cross-reference table.
        /// </summary>
        static int AddObj(List<Obj> objs, byte[] bytes) { objs.Add(new Obj{ Bytes = bytes }); return objs.Count; }
        /// <summary>
        /// /Length counts only the payload bytes, not the line breaks around them, as PDF stream
        /// syntax requires.
        /// </summary>
        static byte[] Stream(byte[] bytes, string dict)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] header = Ascii("<< /Length " + bytes.Length.ToString(CultureInfo.InvariantCulture) + " " + dict + " >>\nstream\n"); ms.Write(header, 0, header.Length); ms.Write(bytes, 0, bytes.Length);
                byte[] footer = Ascii("\nendstream"); ms.Write(footer, 0, footer.Length); return ms.ToArray();
            }
        }
        public void Save(string filename, bool demo)
        {
            // An empty document is rejected before any file is created.
            if (pages.Count == 0) throw new InvalidOperationException("No PDF pages were created.");
            List<Obj> objs = new List<Obj>();
            // The catalog and page tree are added first so they become objects 1 and 2; the
            // literal "2 0 R" references depend on this order.
            int catalog = AddObj(objs, Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            // [PAGES] is a placeholder; the real Kids list is written once the page objects have
            // numbers.
            int pagesObj = AddObj(objs, Ascii("<< /Type /Pages /Kids [PAGES] /Count " + pages.Count + " >>"));
            int font = AddObj(objs, Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            int fontTimes = AddObj(objs, Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding /WinAnsiEncoding >>"));
            int fontBold = AddObj(objs, Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            // Sets fill and stroke opacity to 0.31, used only by the demo watermark.
            int gs = AddObj(objs, Ascii("<< /Type /ExtGState /ca 0.31 /CA 0.31 >>"));
            // Paths compare case-insensitively, so one file reached through differently cased
            // paths is embedded once.
            Dictionary<string,int> imageObjects = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            foreach (SimplePdfPage p in pages)
            {
                if (p.ImagePath == null || imageObjects.ContainsKey(p.ImagePath)) continue;
                // The raw file bytes are embedded under DCTDecode, so the image must be a JPEG;
                // Image.FromFile only supplies the pixel size. A missing or unreadable file throws
                // here, before the output file is opened.
                byte[] bytes = File.ReadAllBytes(p.ImagePath); using (Image img = Image.FromFile(p.ImagePath))
                {
                    string dict = String.Format(CultureInfo.InvariantCulture, "/Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", img.Width, img.Height);
                    imageObjects[p.ImagePath] = AddObj(objs, Stream(bytes, dict));
                }
            }
            List<int> pageObjs = new List<int>();
            foreach (SimplePdfPage p in pages)
            {
                // The matrix stretches the image's unit square over the full 612×792 page,
                // whatever its pixel size.
                string img = p.ImagePath == null ? "" : "q 612 0 0 792 0 0 cm /Im0 Do Q\n";
                // The watermark comes last, drawn over all other content in Helvetica-Bold at 116
                // points, rotated and at 0.31 opacity.
                string demoOps = demo ? "q /GSdemo gs 0.63 0.05 0.05 rg 0.866 0.5 -0.5 0.866 102 346 cm BT /F3 116 Tf 1 0 0 1 0 0 Tm (DEMO) Tj ET Q\n" : "";
                int content = AddObj(objs, Stream(Ascii(img + p.Operations.ToString() + demoOps), ""));
                // Every page names its image Im0 in its own resource dictionary, pointing at the
                // shared object for that path.
                string image = p.ImagePath == null ? "" : "/XObject << /Im0 " + imageObjects[p.ImagePath] + " 0 R >>";
                string dictText = String.Format(CultureInfo.InvariantCulture, 
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 {0} 0 R /F2 {3} 0 R /F3 {4} 0 R >> /ExtGState << /GSdemo {5} 0 R >> {1} >> /Contents {2} 0 R >>",
                    font, image, content, fontTimes, fontBold, gs);
                pageObjs.Add(AddObj(objs, Ascii(dictText)));
            }
            // Now that Kids are known fill in pages object.
            objs[pagesObj - 1].Bytes = Ascii("<< /Type /Pages /Kids [" + string.Join(" ", pageObjs.Select(x => x + " 0 R").ToArray()) + "] /Count " + pages.Count + " >>");
            // CreateNew throws if the file already exists, so an existing file is never
            // overwritten.
            using (var stream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] header = Ascii("%PDF-1.4\n%LANRERIA\n"); stream.Write(header, 0, header.Length);
                List<long> offsets = new List<long>();
                for (int i = 0; i < objs.Count; i++)
                {
                    // Each object's byte offset is recorded before it is written, and objects go
                    // out in number order, so offsets[i] belongs to object i+1.
                    offsets.Add(stream.Position); byte[] prefix = Ascii((i + 1) + " 0 obj\n"); stream.Write(prefix, 0, prefix.Length); stream.Write(objs[i].Bytes, 0, objs[i].Bytes.Length); byte[] suffix = Ascii("\nendobj\n"); stream.Write(suffix, 0, suffix.Length);
                }
                // The table begins with the required free entry for object 0, which is why the
                // count and /Size are objs.Count + 1.
                long xref = stream.Position; byte[] x = Ascii("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n"); stream.Write(x, 0, x.Length);
                // Offsets are zero-padded to ten digits so every entry, including the space before
                // the newline, is exactly 20 bytes.
                foreach (long offset in offsets) { x = Ascii(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n"); stream.Write(x, 0, x.Length); }
                x = Ascii("trailer\n<< /Size " + (objs.Count + 1) + " /Root " + catalog + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n"); stream.Write(x, 0, x.Length);
            }
        }
        public void Dispose() { }
    }
}
