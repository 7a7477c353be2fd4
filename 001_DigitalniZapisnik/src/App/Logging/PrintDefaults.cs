/*
 * Supplies landscape A4 print settings and builds the printable document for match sheets.
 * CreateLandscapeTicket forces landscape orientation and A4 media on a ticket, the PrintDialog
 * extensions apply it both before and after the user's choice, and BuildFixedDocumentAsync lays
 * out one ZapisnikPage view per context on a FixedPage. All sizes agree: 1122.52 by 793.7 is 297
 * by 210 mm at 96 units per inch.
 */
using DigitalniZapisnik.App.Printing.Context;
using DigitalniZapisnik.App.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class PrintDefaults
    {
        public static System.Printing.PrintTicket CreateLandscapeTicket(System.Printing.PrintTicket baseTicket = null)
        {
            // When a ticket is passed in, that same instance is changed and returned, so the
            // caller's ticket becomes landscape A4 as well.
            var ticket = baseTicket ?? new System.Printing.PrintTicket();
            ticket.PageOrientation = System.Printing.PageOrientation.Landscape;
            ticket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);

            return ticket;
        }

        public static (double WidthDip, double HeightDip) GetPageSizePixels()
        {
            const double MmToIn = 0.03937007874015748;
            const double DipPerIn = 96;

            double widthMm = 210;
            double heightMm = 297;

            // The height comes from the 210 mm side and the width from the 297 mm side, giving the
            // landscape pair (1122.52, 793.7), e.g. 210 × 0.03937 × 96 ≈ 793.7.
            double heightDip = widthMm * MmToIn * DipPerIn;
            return (heightMm * MmToIn * DipPerIn, heightDip);
        }
    }

    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class PrintDialogExtensions
    {
        public static void SetPrintTicket(this System.Windows.Controls.PrintDialog dlg, System.Printing.PrintTicket ticket)
        {
            dlg.PrintTicket = ticket;

            // Without a selected queue the ticket is kept only on dlg.PrintTicket.
            if (dlg.PrintQueue != null)
                dlg.PrintQueue.DefaultPrintTicket = ticket;
        }

        public static bool ShowDialogWithTicket(this System.Windows.Controls.PrintDialog dlg)
        {
            
            // Applied before showing so the dialog opens with landscape A4 preselected.
            dlg.SetPrintTicket(PrintDefaults.CreateLandscapeTicket(dlg.PrintTicket));

            var ok = dlg.ShowDialog() == true;
            // Cancelling or closing the dialog (ShowDialog returns false or null) returns false
            // and leaves the ticket as it was.
            if (!ok) return false;

            // Applied again after confirmation, so an orientation or paper size picked in the
            // dialog is replaced by landscape A4 while other settings on that ticket stay.
            dlg.SetPrintTicket(PrintDefaults.CreateLandscapeTicket(dlg.PrintTicket));

            return true;
        }
    }

    [System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class FixedDocumentBuilder
    {
        public const double PageWidthDip = 1122.52;
        public const double PageHeightDip = 793.7;


        /// <summary>
        /// The pages and views are created on the calling thread; the dispatcher is used only to
        /// yield between pages.
        /// </summary>
        public static async Task<System.Windows.Documents.FixedDocument> BuildFixedDocumentAsync(System.Collections.Generic.IEnumerable<DigitalniZapisnik.App.Printing.Context.ZapisnikPrintContext> pages, System.Windows.Threading.Dispatcher dispatcher)
        {
            // Formiranje liste zapisnika
            var list = pages?.ToList() ?? new System.Collections.Generic.List<DigitalniZapisnik.App.Printing.Context.ZapisnikPrintContext>();
            var document = new System.Windows.Documents.FixedDocument();
            // Set before the empty check, so even an empty document reports the landscape page
            // size.
            document.DocumentPaginator.PageSize = new System.Windows.Size(PageWidthDip, PageHeightDip);

            // Ako je lista prazna, vrati prazan dokument
            if (list.Count == 0)
                return document;
            var count = list.Count;

            // Prolaz kroz svaku stranicu zapisnika
            for(int c = 0; c < count; c++)
            {
                var ctx = list[c];               

                // Kreiranje FixedPage sa A4 dimenzijama
                var page = new System.Windows.Documents.FixedPage
                {
                    Width  = PageWidthDip,
                    Height = PageHeightDip,
                    Background = System.Windows.Media.Brushes.White
                };

                // Kreiranje ZapisnikPage kontrole
                var visual = new DigitalniZapisnik.App.Views.ZapisnikPage
                {
                    DataContext = ctx,
                    Width       = PageWidthDip,
                    Height      = PageHeightDip,
                };
                // Pins the view to the top-left corner so it covers the whole FixedPage.
                visual.SetValue(System.Windows.Documents.FixedPage.LeftProperty, 0.0);
                visual.SetValue(System.Windows.Documents.FixedPage.TopProperty,  0.0);

                page.Children.Add(visual);

                // Merenje i pozicioniranje kontrole
                visual.Measure(new System.Windows.Size(PageWidthDip, PageHeightDip));
                visual.Arrange(new System.Windows.Rect(0, 0, PageWidthDip, PageHeightDip));

                // Merenje i pozicioniranje FixedPage
                page.Measure(new System.Windows.Size(PageWidthDip, PageHeightDip));
                page.Arrange(new System.Windows.Rect(0, 0, PageWidthDip, PageHeightDip));

                // Dodavanje stranice u dokument
                var content = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);

                document.Pages.Add(content);

                // Mala pauza da se UI ne “zamrzne”
                await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }

            return document;
        }
    }
}
