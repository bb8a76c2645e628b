/*
 * Prints the owner window's canvas CV0 with a printer, paper size, orientation and copy count
 * chosen here. The constructor fills the combo boxes, and the click handler reads them back, using
 * PaperSize_Set to fill the print ticket. The canvas is rendered to a bitmap at the owner's
 * dpiX/dpiY and placed in an Image with a margin. That image is printed centred at full size if it
 * fits, or shrunk to fit if it does not, and then the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Drawing.Printing;
using System.Printing;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace nsmap
{
    /// <summary>
    /// WindowPrint.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowPrint : Window
    {
        /// <summary>
        /// Gives access to the canvas CV0, its dpiX/dpiY and the Title used as the print job name.
        /// </summary>
        private MainWindow owner;

        public WindowPrint(MainWindow mw)
        {
            InitializeComponent();
            owner = mw;
            //このウィンドウの設定
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            LocalPrintServer printServer = new LocalPrintServer();
            // The default queue's name is compared with each installed printer name below to
            // preselect that printer.
            string DefaultPrinterName = printServer.DefaultPrintQueue.Name;
            printServer.Dispose();
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                cb_Printer.Items.Add(printerName);
                if (printerName == DefaultPrinterName)
                {
                    cb_Printer.SelectedItem = printerName;
                }
            }
            // No installed name matched the default, so the first printer is selected instead.
            if (cb_Printer.SelectedIndex == -1)
            {
                cb_Printer.SelectedIndex = 0;
            }

            //用紙サイズの一覧
            cb_Size.Items.Add("A3");
            cb_Size.Items.Add("A4");
            cb_Size.Items.Add("A5");
            cb_Size.Items.Add("A6");
            cb_Size.Items.Add("B4");
            cb_Size.Items.Add("B5");
            cb_Size.Items.Add("はがき");
            cb_Size.Items.Add("L2判");
            cb_Size.Items.Add("L判");
            cb_Size.Items.Add("名刺");
            // Index 1 is "A4".
            cb_Size.SelectedIndex = 1;

            cb_Direction.Items.Add("縦長");
            cb_Direction.Items.Add("横長");
            // Index 0 is portrait; PaperSize_Set maps any other index to landscape.
            cb_Direction.SelectedIndex = 0;

            //部数の一覧
            for (int i = 1; i < 101; i++)
            {
                // Copies 1 to 100 are stored as strings and parsed back to an int when printing.
                cb_Copy.Items.Add(i.ToString());
            }
            cb_Copy.SelectedIndex = 0;
        }
        //印刷ボタンを押したら印刷
        private void bu_Print_Click(object sender, RoutedEventArgs e)
        {
            //プリンタ設定
            PrintDialog dialog = new PrintDialog();
            LocalPrintServer printServer = new LocalPrintServer();
            // The queue is looked up by the printer name selected in cb_Printer.
            dialog.PrintQueue = printServer.GetPrintQueue(cb_Printer.SelectedItem.ToString());

            //設定
            PrintTicket ticket = dialog.PrintTicket;
            PaperSize_Set(ticket);//用紙は紙サイズのコンボボックスで指定
            ticket.CopyCount = int.Parse(cb_Copy.SelectedItem.ToString());//部数設定

            //キャンバスをビットマップに描画
            // The owner's canvas is used itself, so the Clip set next stays on the main window's
            // canvas after printing.
            Canvas cv = this.owner.CV0;

            // Scales the canvas size by dpi/96; for example, a 800-wide canvas at dpiX 144 gives a
            // clip width of 1200.
            cv.Clip = new RectangleGeometry() { Rect = new Rect(0, 0, cv.Width * owner.dpiX / 96, cv.Height * owner.dpiY / 96) };
            // With the same numbers the bitmap is 1200 pixels wide, but its Width in 1/96-inch
            // units is 1200*96/144 = 800, which is what the fit test compares.
            RenderTargetBitmap bmpsrc = new RenderTargetBitmap((int)(cv.Width * owner.dpiX / 96), (int)(cv.Height * owner.dpiY / 96), owner.dpiX, owner.dpiY, PixelFormats.Pbgra32);
            bmpsrc.Render(cv);
            //プリントマージンを設定
            double PrintMargin = 36; //1/96インチ単位
            Image im = new Image();
            im.Margin = new Thickness(PrintMargin); //印刷後の上下左右の余白
            im.Source = bmpsrc;

            // The image fits only if both sides are smaller than the printable area less 36 units
            // on each side; for example, a printable width of 793 leaves 721, and 721 < 800 takes
            // the shrink branch.
            if (dialog.PrintableAreaWidth - PrintMargin * 2 > bmpsrc.Width && dialog.PrintableAreaHeight - PrintMargin * 2 > bmpsrc.Height)
            {
                im.HorizontalAlignment = HorizontalAlignment.Center;
                im.VerticalAlignment = VerticalAlignment.Center;
                // The image prints at its own size, centred inside the margins.
                im.Stretch = Stretch.None;
            }
            else
            {
                im.HorizontalAlignment = HorizontalAlignment.Stretch;
                im.VerticalAlignment = VerticalAlignment.Stretch;
                // Uniform keeps the aspect ratio while fitting the image inside the margins.
                im.Stretch = Stretch.Uniform;
                MessageBox.Show("縮小して印刷します", "印刷");
            }


            //イメージの描画
            // The image is laid out on the printable area, or it has no size and prints blank.
            im.Measure(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
            im.Arrange(new Rect(0, 0, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
            // The owner window's title names the print job.
            dialog.PrintVisual(im, owner.Title);
            dialog.PrintQueue.Dispose();
            printServer.Dispose();
            Close();
        }

        //プリンタ設定 用紙サイズの設定
        private void PaperSize_Set(PrintTicket ticket)
        {
            PageMediaSizeName PMSname = PageMediaSizeName.ISOA4;
            // Maps each label in cb_Size to its media size; any unlisted label falls back to A4.
            switch (cb_Size.SelectedItem.ToString())
            {
                case "A3":
                    PMSname = PageMediaSizeName.ISOA3;
                    break;
                case "A4":
                    PMSname = PageMediaSizeName.ISOA4;
                    break;
                case "A5":
                    PMSname = PageMediaSizeName.ISOA5;
                    break;
                case "A6":
                    PMSname = PageMediaSizeName.ISOA6;
                    break;
                case "B4":
                    PMSname = PageMediaSizeName.JISB4;
                    break;
                case "B5":
                    PMSname = PageMediaSizeName.JISB5;
                    break;
                case "はがき":
                    PMSname = PageMediaSizeName.JapanHagakiPostcard;
                    break;
                case "L2判":
                    PMSname = PageMediaSizeName.Japan2LPhoto;
                    break;
                case "L判":
                    PMSname = PageMediaSizeName.JapanLPhoto;
                    break;
                case "名刺":
                    PMSname = PageMediaSizeName.BusinessCard;
                    break;
                default:
                    PMSname = PageMediaSizeName.ISOA4;
                    break;
            }
            ticket.PageMediaSize = new PageMediaSize(PMSname);

            // Orientation comes from the cb_Direction index, where 0 is "縦長".
            if (cb_Direction.SelectedIndex == 0)
            {
                ticket.PageOrientation = PageOrientation.Portrait;
            }
            else
            {
                ticket.PageOrientation = PageOrientation.Landscape;
            }
        }
    }
}
