// 代用品(スタブ): 別製品の ♪文字 (nsgmoji.exe) と ♪アイコン (nsicon.exe) の両方の代わりに、同じ一つのプログラムを使う
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace nsgmoji {
    /// <summary>
    /// Reads one console line, draws it black on a transparent bitmap sized to the measured text
    /// (at least 1×1), saves it as PNG to napp5m.sys under the app-data folder, then sends "123_1"
    /// by WM_COPYDATA to any window titled "地図".
    /// </summary>
    class Program {
        // 地図のウィンドウを探す
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        // WM_COPYDATA を送る
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
        // 送信用データ構造体 _ MainWindow の COPYDATASTRUCT と同じ並び
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT {
            public IntPtr    dwData;
            public int       cbData;
            public IntPtr    lpData;
        }

        static void Main(string[] args) {
            Console.Write("文字を入力してください: ");
            string text = Console.ReadLine() ?? "";

            // MainWindow の appdataPath と同じ決まり _ 実行ファイルのあるフォルダの名前
            string appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Name;
            Directory.CreateDirectory(appdataPath);

            // 文字の大きさに合わせた画像に、透明な背景で黒い文字を描いて PNG で保存
            using (Font font = new Font(FontFamily.GenericSansSerif, 32)) {
                SizeF size;
                using (Bitmap one = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(one)) {
                    size = g.MeasureString(text, font);
                }
                using (Bitmap bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height)))) {
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        g.Clear(Color.Transparent);
                        g.DrawString(text, font, Brushes.Black, 0, 0);
                    }
                    bmp.Save(appdataPath + "\\napp5m.sys", ImageFormat.Png);
                }
            }

            // 画像作成完了の通知 _ WndProc が読む ANSI 文字列 "123_1"
            IntPtr hwnd = FindWindow(null, "地図");
            if (hwnd == IntPtr.Zero) {
                return;
            }
            IntPtr lpData = Marshal.StringToHGlobalAnsi("123_1");
            try {
                COPYDATASTRUCT cds = new COPYDATASTRUCT() { dwData = IntPtr.Zero, cbData = "123_1".Length + 1, lpData = lpData };
                SendMessage(hwnd, 74, IntPtr.Zero, ref cds);
            } finally {
                Marshal.FreeHGlobal(lpData);
            }
        }
    }
}
