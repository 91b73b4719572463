// Stand-in for the PdfiumViewer library, which the registry does not serve: it opens a PDF with
// the native pdfium (NuGet bblanchon.PDFium.Linux) and prints it through System.Drawing's
// PrintDocument, each page rendered at the printer's resolution onto a sheet of its own.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public enum PdfPrintMode
    {
        /// <summary>The page fills the whole sheet; what lies under the printer's margins is cut.</summary>
        CutMargin,
        /// <summary>The page is scaled down to fit within the margins.</summary>
        ShrinkToMargin
    }

    public class PdfDocument
    {
        readonly IntPtr _document;

        static PdfDocument()
        {
            Native.FPDF_InitLibrary();
        }

        PdfDocument(IntPtr document)
        {
            _document = document;
        }

        ~PdfDocument()
        {
            Native.FPDF_CloseDocument(_document);
        }

        /// <summary>
        /// Opens the PDF file at path; a file that pdfium cannot read as a PDF throws.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            var document = Native.FPDF_LoadDocument(path, null);
            if (document == IntPtr.Zero)
                throw new IOException($"Cannot open PDF '{path}' (pdfium error {Native.FPDF_GetLastError()})");
            return new PdfDocument(document);
        }

        public PrintDocument CreatePrintDocument(PdfPrintMode printMode)
        {
            return new PdfPrintDocument(this, printMode);
        }

        internal int PageCount => Native.FPDF_GetPageCount(_document);

        /// <summary>
        /// Draws page index into area (hundredths of an inch) of the sheet, keeping its aspect
        /// ratio, from a bitmap of as many pixels as the printer puts there.
        /// </summary>
        internal void DrawPage(int index, Graphics graphics, RectangleF area, float dpiX, float dpiY)
        {
            var page = Native.FPDF_LoadPage(_document, index);
            try
            {
                var width = Native.FPDF_GetPageWidth(page);
                var height = Native.FPDF_GetPageHeight(page);
                var scale = Math.Min(area.Width / width, area.Height / height);
                var target = new RectangleF(area.X, area.Y, (float)(width * scale), (float)(height * scale));

                var pixelWidth = Math.Max(1, (int)(target.Width * dpiX / 100));
                var pixelHeight = Math.Max(1, (int)(target.Height * dpiY / 100));
                using (var bitmap = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppRgb))
                {
                    var bits = bitmap.LockBits(new Rectangle(0, 0, pixelWidth, pixelHeight), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                    var pdfBitmap = Native.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, Native.FPDFBitmap_BGRx, bits.Scan0, bits.Stride);
                    Native.FPDFBitmap_FillRect(pdfBitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
                    Native.FPDF_RenderPageBitmap(pdfBitmap, page, 0, 0, pixelWidth, pixelHeight, 0, Native.FPDF_ANNOT | Native.FPDF_PRINTING);
                    Native.FPDFBitmap_Destroy(pdfBitmap);
                    bitmap.UnlockBits(bits);
                    graphics.DrawImage(bitmap, target);
                }
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    class PdfPrintDocument : PrintDocument
    {
        readonly PdfDocument _document;
        readonly PdfPrintMode _printMode;
        int _page;

        public PdfPrintDocument(PdfDocument document, PdfPrintMode printMode)
        {
            _document = document;
            _printMode = printMode;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            _page = 0;
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            var resolution = e.PageSettings.PrinterResolution;
            var dpiX = resolution.X > 0 ? resolution.X : e.Graphics.DpiX;
            var dpiY = resolution.Y > 0 ? resolution.Y : e.Graphics.DpiY;
            var area = _printMode == PdfPrintMode.ShrinkToMargin ? e.MarginBounds : e.PageBounds;
            _document.DrawPage(_page, e.Graphics, area, dpiX, dpiY);
            e.HasMorePages = ++_page < _document.PageCount;
        }
    }

    static class Native
    {
        const string Pdfium = "pdfium";
        public const int FPDFBitmap_BGRx = 2;
        public const int FPDF_ANNOT = 0x01;
        public const int FPDF_PRINTING = 0x800;

        [DllImport(Pdfium)] public static extern void FPDF_InitLibrary();
        [DllImport(Pdfium, CharSet = CharSet.Ansi)] public static extern IntPtr FPDF_LoadDocument(string path, string password);
        [DllImport(Pdfium)] public static extern uint FPDF_GetLastError();
        [DllImport(Pdfium)] public static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Pdfium)] public static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Pdfium)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport(Pdfium)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Pdfium)] public static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport(Pdfium)] public static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport(Pdfium)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Pdfium)] public static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Pdfium)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Pdfium)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
