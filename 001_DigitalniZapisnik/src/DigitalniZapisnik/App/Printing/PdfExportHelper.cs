/*
 * Turns each match-sheet print context into a bitmap of the ZapisnikPage view and writes one
 * bitmap per page into a PDF file, in input order, with a null sequence treated as empty. Each
 * page is rendered through the given dispatcher, so the WPF view is built on that dispatcher's
 * thread, then encoded to PNG and stretched over a new PDF page.
 */
using App.Logging;
using DigitalniZapisnik.App.Printing.Context;
using DigitalniZapisnik.App.Views;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace DigitalniZapisnik.App.Printing
{
    public static class PdfExportHelper
    {
        public static async Task ExportToPdfAsync(
            IEnumerable<ZapisnikPrintContext> pages,
            string filePath,
            Dispatcher dispatcher)
        {
            var list = (pages ?? Enumerable.Empty<ZapisnikPrintContext>()).ToList();
            var document = new PdfDocument();

            try
            {
                // The landscape A4 size in device-independent units (297 by 210 mm at 96 per inch),
                // used here as the PDF page size in points.
                var pageWidth = XUnit.FromPoint(FixedDocumentBuilder.PageWidthDip);

                var pageHeight = XUnit.FromPoint(FixedDocumentBuilder.PageHeightDip);

                foreach (var ctx in list)
                {
                    // renderuj HORIZONTALNO
                    var bmp = await dispatcher.InvokeAsync(() => RenderPage(ctx));

                    var pdfPage = document.AddPage();

                    // FORSIRAJ LANDSCAPE
                    pdfPage.Width  = pageWidth;
                    pdfPage.Height = pageHeight;

                    // The PNG round trip through a memory stream is how the WPF bitmap reaches
                    // PDFsharp; the stream stays open until the image has been drawn.
                    using var ms = new MemoryStream();
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    encoder.Save(ms);
                    ms.Position = 0;

                    using var img = XImage.FromStream(ms);
                    using var gfx = XGraphics.FromPdfPage(pdfPage);

                    gfx.DrawImage(img, 0, 0, pageWidth.Point, pageHeight.Point);
                }

                // The file is opened only after every page is drawn, so a failure while rendering
                // leaves an existing file at filePath untouched.
                using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                document.Save(fs, false);
            }
            finally
            {
                document.Dispose();
            }
        }

        private static RenderTargetBitmap RenderPage(ZapisnikPrintContext ctx)
        {
            var page = new ZapisnikPage
            {
                DataContext = ctx,
                Width  = FixedDocumentBuilder.PageWidthDip,
                Height = FixedDocumentBuilder.PageHeightDip
            };

            // The view belongs to no window, so layout is run by hand here; without it the view
            // would render with no size.
            page.Measure(new System.Windows.Size(FixedDocumentBuilder.PageWidthDip, FixedDocumentBuilder.PageHeightDip));
            page.Arrange(new System.Windows.Rect(0, 0, FixedDocumentBuilder.PageWidthDip, FixedDocumentBuilder.PageHeightDip));
            page.UpdateLayout();

            // Together with the 120 DPI below (120 / 96 = 1.25) one unit maps to 1.25 pixels, so
            // the view fills the bitmap: 1122.52 × 1.25 rounds to 1403 and 793.7 × 1.25 to 992
            // pixels.
            int pxW = (int)Math.Round(FixedDocumentBuilder.PageWidthDip * 1.25);
            int pxH = (int)Math.Round(FixedDocumentBuilder.PageHeightDip * 1.25);

            var bmp = new RenderTargetBitmap(
                pxW,
                pxH,
                120,
                120,
                PixelFormats.Pbgra32);

            bmp.Render(page);

            return bmp;
        }
    }
}
