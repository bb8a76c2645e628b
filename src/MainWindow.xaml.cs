/*
 * Runs a grid-based picture editor in which the user builds an image from 48-unit cells by placing
 * icons, lines, shapes, fills, text, numbers and pasted pictures. Each edit is first built as a
 * preview inside CV_Tmp by the mouse and key handlers, using cur1 and cur2 as the start and end
 * cells of a drag. Committing an edit calls Disp_Capt, directly or 100 ms later through
 * Delay_Disp_Capt. Disp_Capt renders CV0 to undo{oCount}.png in the per-user application-data
 * folder and makes that render IMG0's source, so undo, copy, save and the Paint export all read
 * the file for the current oCount. Panel_Change decides which side panel is visible and usually
 * discards the preview. start_Flag, cbWH_Flag and dlg_Flag make handlers skip work during startup,
 * during size changes made in code and while a dialog is running.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace nsmap {
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window {
        // 表示変数
        public  double dpiX     = 96;
        /// <summary>
        /// Device DPI for each axis, set in Window_Loaded from the composition target's transform;
        /// 96 means one device pixel per unit, and 125% scaling gives 120. Many size calculations
        /// multiply by dpi/96 to turn 48-unit cells into device pixels, for example 48 units
        /// becoming 60 pixels at 120 dpi.
        /// </summary>
        public  double dpiY     = 96;
        // その他の変数
        private Image      tImg;                            // Tag(アイコン名)などを取得するために使用する
        /// <summary>
        /// The frame is 48 × 48 with a half-transparent red stroke, styled and re-added to
        /// CV_CurBase in CV_Base_SizeChanged. The mouse handlers and CurM_Move place it by setting
        /// Margin to cell × 48, and the keyboard handlers read the cell back from that Margin.
        /// </summary>
        private Rectangle  CurM = new Rectangle();          // マウス位置表示用「赤枠」
        /// <summary>
        /// Start cell of the current drag, in cell units rather than pixels. The value (-1, -1)
        /// means no drag is in progress, and CV_Base_MouseMove returns early on it after moving the
        /// frame.
        /// </summary>
        private Point      cur1 = new Point() { X = -1, Y = -1 }; // 始点カーソル座標チェック用
        /// <summary>
        /// End cell of the drag. It is set equal to cur1 on mouse down and updated on each move, so
        /// every preview builder can compute its top-left as the smaller coordinate and its size as
        /// |difference| + 1 cells.
        /// </summary>
        private Point      cur2 = new Point() { X = -1, Y = -1 }; // 終点カーソル座標チェック用
        /// <summary>
        /// Copies of cur1 and cur2 taken on mouse up by the paste tools. The paste itself happens
        /// later, after a message from another program, a file dialog or a clipboard read, and by
        /// then Cur_Reset may already have set cur1 and cur2 back to -1.
        /// </summary>
        private Point      cur1BU = new Point() { X = -1, Y = -1 };         // 始点カーソル座標チェック用(貼付け用の控え)
        private Point      cur2BU = new Point() { X = -1, Y = -1 };         // 終点カーソル座標チェック用(貼付け用の控え)
        /// <summary>
        /// Set once in the constructor to a drive root, or to the folder named in nspath.txt, plus
        /// a fixed subfolder name. The Open and Save panels list files only from this folder and
        /// write files only into it.
        /// </summary>
        private string     savePath = "";        // 画像読み込み保存用フォルダ
        /// <summary>
        /// Number of the newest undo capture. Disp_Capt increments it before writing
        /// undo{oCount}.png, so the first real capture is undo0.png, and -1 means nothing has been
        /// captured yet.
        /// </summary>
        private int        oCount = -1;                     // 表示画像更新時のカウント
        /// <summary>
        /// Value of oCount at the last save, or -1 if never saved or undone below it. Closing asks
        /// for confirmation while oCount is above it.
        /// </summary>
        private int        sCount = -1;                     // 保存時のカウント
        public  string     liid = "";                       // 他アプリからわたってきた時のLiIDの控え
        public  string     oldLiid = "";                    // 前回起動時のLiIDの控え
        public  string     ownerLiid = "";                  // 前回起動時からLIDに変更があった場合の、正しかったLiIDの控え
        /// <summary>
        /// Startup phase. The value is 2 until CBWHLst_Set runs; CanvasSize_Set ignores every call
        /// while it is 2. CBWHLst_Set then lowers it to 1, and CB_Shapes_SelectionChanged ignores
        /// changes while it is 1. The first Disp_Capt call after that only sets it to 0 and does
        /// not capture.
        /// </summary>
        private int        start_Flag = 2;                  // 起動時にわたってきたもの。画像更新などで処理しないように
        /// <summary>
        /// Clears TB_Msg three seconds after msg_Timer_Start shows a message.
        /// </summary>
        private DispatcherTimer msg_Timer;
        /// <summary>
        /// Per-user folder under ApplicationData, named after the folder that holds the executable.
        /// It stores the undo PNGs and the image file that ReceiveImage reads.
        /// </summary>
        private string appdataPath;
        /// <summary>
        /// CanvasSize_Adjust sets this to 1 while it changes CB_W and CB_H. CanvasSize_Set, which
        /// those changes trigger, then skips Disp_Capt, so loading a file or undoing does not
        /// record an extra capture.
        /// </summary>
        private int    cbWH_Flag = 0;  // 範囲調整プルダウンの処理が2回走るのを防ぐ
        /// <summary>
        /// Set to 1 while a menu action, the print dialog or the file-paste tool is running.
        /// Window_KeyUp, the selection branch of CV_Base_MouseMove and the file-paste tool check it
        /// and ignore input while it is set.
        /// </summary>
        private int    dlg_Flag = 0;   // ダイアログを開いているかどうかの判定

        // GDIオブジェクトの解放
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr hObject);
        // マウスのカーソルを移動させる
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int X, int Y);
        // 送信用データ構造体
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT {
            /// <summary>
            /// Sequential layout keeps the Win32 field order, so Marshal.PtrToStructure can read
            /// the block that arrives with WM_COPYDATA. Only lpData is used, and it is read as an
            /// ANSI string.
            /// </summary>
            public IntPtr    dwData;
            public int       cbData;
            public IntPtr    lpData;
        }

        /// <summary>
        /// Runs before the window is shown. It creates the application-data folder, shows the icon
        /// panel, hooks native window messages and chooses the save folder, either from nspath.txt
        /// in the program drive's root or from the drive root itself.
        /// </summary>
        public MainWindow() {
            InitializeComponent();

            // GetParent of BaseDirectory, which ends in a backslash, returns that directory
            // itself. For example, C:\Tools\nsmap\ gives the name nsmap, so the data folder
            // becomes ApplicationData\nsmap.
            appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Name;
            if (Directory.Exists(appdataPath) == false) {
                Directory.CreateDirectory(appdataPath);
            }

            // ここでこれやっておくと、ちらつきが起こらない
            Panel_Change(0);

            // 保存・読み込み時の枠表示用
            msg_Timer = new DispatcherTimer();
            // The timer is not started here; msg_Timer_Start starts it for each message.
            msg_Timer.Interval = TimeSpan.FromSeconds(3);
            msg_Timer.Tick += new EventHandler(msg_Timer_Tick);

            // Windows_Messageを受け取るイベントを登録
            IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
            // EnsureHandle creates the native window before Show, so the WndProc hook can be
            // attached from the constructor.
            HwndSource source = HwndSource.FromHwnd(hwnd);
            source.AddHook(WndProc);

            // 起動時フォルダの取得
            string fPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0,3) + "nspath.txt";

            // nspath.txtファイルがあったら
            if (File.Exists(fPath) == true) {
                // ユーザー指定のパスが世界で一つだけのものであるかどうかは、
                // ユーザー自身の責任において処理する
                StreamReader sr = new StreamReader(fPath,
                Encoding.GetEncoding("Shift_JIS"));
                // Only the first line of the file is used. An empty file gives null, which the
                // check below treats as invalid.
                fPath = sr.ReadLine();
                sr.Close();
                // 指定されたフォルダがあるかチェック
                // なかったり、パスが不正な場合は、ドライブレターのみ設定しておく
                if (string.IsNullOrEmpty(fPath) || Directory.Exists(fPath.Substring(0, fPath.Length-1)) == false) {
                    // The existence check drops the last character, so the line is expected to end
                    // in a separator; D:\Maps\ checks D:\Maps. If the folder is missing or the
                    // line is empty, the drive root of the executable is used instead.
                    fPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);
                }
            // nspath.txtファイルがなかったら、実行ファイルのドライブにフォルダを作る
            } else {
                // Substring(0, 3) keeps the drive root together with its backslash, for example
                // C:\ from C:\Tools\nsmap\.
                fPath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);
            }
            
            // fPath is expected to end in a separator here, so the subfolder name is appended
            // without adding one.
            savePath = fPath + "地図_Data";
            if (File.Exists(savePath) == false) {
                Directory.CreateDirectory(savePath);
            }
            // Shows the chosen save folder in the window.
            TB_FilePath.Text = savePath;
        }

        // メッセージ表示ボックスの表示
        private void msg_Timer_Start(String str) {
            // Stopping and then starting restarts the three-second countdown, so a second message
            // shown before the first one clears still stays for a full three seconds.
            msg_Timer.Stop();
            msg_Timer.Start();
            TB_Msg.Text = " " + str + " ";
        }
        private void msg_Timer_Tick(object sender, EventArgs e) {
            // The timer keeps running after this tick, so later ticks only clear a box that is
            // already empty, until msg_Timer_Start restarts the countdown.
            TB_Msg.Text = "";
        }

        // 初期表示 _ 表示位置調整、最初の一回だけの調整
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // DPI情報の取得
            var vModel = PresentationSource.FromVisual(this);
            // FromVisual returns null when the window has no presentation source yet; the default
            // of 96 is then kept for both axes.
            if (vModel != null) {
                // M11 and M22 are the scale from units to device pixels, for example 1.25 at 125%
                // scaling, which gives 120 dpi.
                dpiX = 96 * vModel.CompositionTarget.TransformToDevice.M11;
                dpiY = 96 * vModel.CompositionTarget.TransformToDevice.M22;
            }
            // タイトルにバージョン表示
            FileVersionInfo fvInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location);
            // Shows the major part and the minor part padded to two digits, so file version 1.5
            // appears as "Ver. 1.05".
            LB_Ver.Content = "Ver. " + fvInfo.FileMajorPart.ToString() + "." + fvInfo.FileMinorPart.ToString("00") + "     "; // 半角スペースを右にそれっぽくずらすために5文字追加

            // フォント
            TB_Unit.FontFamily = new FontFamily("Consolas");

            // 変数の初期化
            oCount = -1;
            // Deletes undo files left over from an earlier run. oCount starts again at -1, so the
            // numbering reuses the same file names.
            UndoFile_Clear();

            // アイコンリストの初期化
            IconLst_Set();
            // セットする１行（横）、列（高さ）のリストを設定
            CBWHLst_Set();

            // フォントリストを作成し、プルダウンと接続
            CB_FontFam.ItemsSource = SetFontLst();
            // Selects the window's own font family by name. If that name is not in the list,
            // nothing is selected.
            CB_FontFam.SelectedItem = this.FontFamily.ToString();
            // The colour lists sample LV0 items 50 to 65, so IconLst_Set must run before these
            // calls. Flag 0 adds the Transparent entry and Flag 1 leaves it out.
            ColLst_Set(CB_FontCol, 1);
            CB_FontCol.SelectedIndex = 0;
            ColLst_Set(CB_BackCol, 0);
            // Index 16 is the seventeenth item, the Transparent entry that only the Flag 0 list
            // has. TextInput_Set recognises it as the last item.
            CB_BackCol.SelectedIndex = 16;
            ColLst_Set(CB_ShapesCol, 1);
            CB_ShapesCol.SelectedIndex = 2;
            BoldLst_Set(CBShapesBold);
            // Index 2 is width 12 in BoldLst_Set's list of 32, 24, 12, 8 and 4.
            CBShapesBold.SelectedIndex = 2;
        }

        // Window_key押下
        private void Window_KeyUp(object sender, KeyEventArgs e) {
            // エスケープキー入力で選択解除
            if (e.Key == Key.Escape) {
                // Escape always ends the drag, removes the preview and brings back the icon panel,
                // whichever panel is open.
                Cur_Reset();
                Panel_Change(0);
            } else {
                // LV0が開いている時に有効
                if (LV0.Visibility == Visibility.Collapsed) {
                    // Other keys act only while the icon panel is showing, so typing in the text,
                    // number and file panels is not treated as a command.
                    return;
                }
                // dlg_Flag is 1 only while a menu action or a dialog runs.
                if (dlg_Flag == 1) {
                    return;
                }
                // ctrl + キーリスト
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                    // Keys are matched by the name that Key.ToString() returns. With Ctrl held,
                    // Apps, Tab and Home are listed but do nothing.
                    switch (e.Key.ToString()) {
                        case "Apps":     break;
                        case "Tab":      break;
                        case "Home":     break;
                        // Ctrl+C puts the newest undo capture on the clipboard, and Ctrl+Z steps
                        // back one capture.
                        case "C":        Canvas_Copy();       break;
                        case "Z":        Canvas_Undo();       break;
                        default: break;
                    }
                // 上下左右↑↓←→＋Shiftキー
                } else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                    switch (e.Key.ToString()) {
                        // リストアイコンの選択位置の変更
                        case "Apps":     break;
                        // Shift with an arrow key moves the icon selection: left and right by one,
                        // up and down by five, and Tab by forty. LV0_SelectItem_Change wraps
                        // around at the ends and jumps over items 50 to 76.
                        case "Left":     LV0_SelectItem_Change(-1);                   break;
                        case "Right":    LV0_SelectItem_Change(1);                    break;
                        case "Up":       LV0_SelectItem_Change(-5);                   break;
                        case "Down":     LV0_SelectItem_Change(5);                    break;
                        case "Tab":      LV0_SelectItem_Change(40);                   break;
                        // Item 77 is also the first index after the range that
                        // LV0_SelectItem_Change jumps over.
                        case "Home":     LV0.SelectedIndex = 77;                      break;
                        // Shift+F12 reads the received image file directly, the same way as when
                        // the other program's message arrives.
                        case "F12":      ReceiveImage();                              break;
                        default: break;
                    }
                }
                // 上下左右↑↓←→
                // 矢印キー
                else {
                    switch (e.Key.ToString()) {
                        // Plain arrow keys move the red frame one cell. CurM_Move reads the
                        // current cell from the frame's Margin, so keyboard and mouse placement
                        // stay in step.
                        case "Left":     CurM_Move(e.Key.ToString());                 break;
                        case "Right":    CurM_Move(e.Key.ToString());                 break;
                        case "Up":       CurM_Move(e.Key.ToString());                 break;
                        case "Down":     CurM_Move(e.Key.ToString());                 break;
                        // Space or Enter places the selected icon at the frame's cell and commits
                        // it 100 ms later. Margin / 48 gives the cell, so a Margin of (96, 144)
                        // gives cell (2, 3).
                        case "Space":    CV_Tmp.Children.Clear(); NormalIcon_Add((CurM.Margin.Left/48), (CurM.Margin.Top/48));  Delay_Disp_Capt(); break;
                        case "Return":   CV_Tmp.Children.Clear(); NormalIcon_Add((CurM.Margin.Left/48), (CurM.Margin.Top/48));  Delay_Disp_Capt(); break;
                        // Delete covers the frame's cell with a white cell and commits it in the
                        // same way.
                        case "Delete":   CV_Tmp.Children.Clear(); One_Delete((CurM.Margin.Left/48), (CurM.Margin.Top/48));       Delay_Disp_Capt(); break;
                        case "F5":       break;
                        case "F1":       break;
                    }
                }
            }
        }

        // マウスカーソルの移動 _ 赤枠部分の移動
        private void CurM_Move(string strK) {
            // Turns the frame's unit Margin back into cell indices.
            int X = (int)Math.Floor(CurM.Margin.Left / 48);
            int Y = (int)Math.Floor(CurM.Margin.Top / 48);
            // スクロール領域の左上位置を取得
            Point cur = SV0.PointToScreen(new Point(0, 0));
            switch (strK) {
                case "Left":
                    X--;
                    if (X < 0) {X = 0;}
                    break;
                case "Right":
                    X++;
                    // Clamps to the last column; a width of 576 units, which is 12 cells, allows X
                    // up to 11.
                    if ((CV0.Width / 48)-1 < X) {X = (int)Math.Floor(CV0.Width/48)-1;}
                    break;
                case "Up":
                    Y--;
                    if (Y < 0) {Y = 0;}
                    break;
                case "Down":
                    Y++;
                    if ((CV0.Height / 48)-1 < Y) {Y =(int)Math.Floor(CV0.Height/48)-1;}
                    break;
            }
            // データ位置の表示
            TB_Unit_Set(X+1, Y+1, -1, -1);
            // After the frame moves, the mouse pointer is put at the screen position of the scroll
            // area's top-left corner. PointToScreen returns device pixels, which is what
            // SetCursorPos expects.
            CurM.Margin = new Thickness(X * 48, Y * 48, 0, 0);
            // カーソルの移動
            SetCursorPos((int)cur.X, (int)cur.Y );
        }

        // Formクローズ時 _ 保存されていないデータがあったら終了処理をしない
        private void Window_Closing(object sender,System.ComponentModel.CancelEventArgs e) {
            // 保存時のデータと変更履歴のデータが異なるなら、保存確認
            if (oCount > sCount && oCount > 0) {
                // The question is asked only when oCount is above the saved step and above 0. With
                // oCount 0, the blank start capture, or right after saving at the current step,
                // the window closes without asking.
                if (MessageBox.Show("現在の編集を破棄しますか?", this.Title, MessageBoxButton.YesNo) == MessageBoxResult.No) {
                    // Cancelling keeps the window open and leaves the undo files on disk.
                    e.Cancel = true;
                    return;
                }
            }
            // Every close that goes ahead removes all undo captures from the application-data
            // folder.
            UndoFile_Clear();                
        }

        // 表示リサイズ時
        private void gd_Base_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Lays out a 320-unit icon column inset by 16 and gives the scroll area the rest of
            // the width. A frame 1200 units wide gives SV0 a width of 848, starting at 352.
            int  wOffset = 16;
            // アイコンリスト
            LV0.Width  = 320;
            LV0.Height = GD_Frame.ActualHeight - wOffset * 2;
            LV0.Margin = new Thickness(wOffset, wOffset, 0, 0);
            LV0.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // その他ペインの最大値
            SV0.Width  = GD_Frame.ActualWidth - (320 + wOffset * 2);
            SV0.Height = GD_Frame.ActualHeight;
            SV0.Margin = new Thickness(320 + wOffset * 2, 0, 0, 0);

            // セット縦横変更
            GD_CanvasSize.Width  = SV0.Margin.Left - wOffset * 2;
            // Each side panel uses the same 320-unit column as LV0 (352 − 32). Panel_Change shows
            // at most one of them at a time.
            GD_CanvasSize.Height = GD_Frame.ActualHeight - wOffset * 2;
            GD_CanvasSize.Margin = new Thickness(wOffset, wOffset, 0, 0);
            GD_CanvasSize.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // 道路番号
            GD_RoadNumber.Width  = SV0.Margin.Left - wOffset * 2;
            GD_RoadNumber.Height = GD_Frame.ActualHeight - wOffset * 2;
            GD_RoadNumber.Margin = new Thickness(wOffset, wOffset, 0, 0);
            GD_RoadNumber.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // テキスト入力
            GD_TextInput.Width  = SV0.Margin.Left - wOffset * 2;
            GD_TextInput.Height = GD_Frame.ActualHeight - wOffset * 2;
            GD_TextInput.Margin = new Thickness(wOffset, wOffset, 0, 0);
            GD_TextInput.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // カラートーン
            GD_ColorTone.Width  = SV0.Margin.Left - wOffset * 2;
            GD_ColorTone.Height = GD_Frame.ActualHeight - wOffset * 2;
            GD_ColorTone.Margin = new Thickness(wOffset, wOffset, 0, 0);
            GD_ColorTone.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // 図形描画
            GD_Shapes.Width  = SV0.Margin.Left - wOffset * 2;
            GD_Shapes.Height = GD_Frame.ActualHeight - wOffset * 2;
            GD_Shapes.Margin = new Thickness(wOffset, wOffset, 0, 0);
            GD_Shapes.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // 開ダイアログ
            GD_File.Width = SV0.Margin.Left - wOffset * 2;
            GD_File.Height = GD_Frame.ActualHeight - wOffset * 2;
            GD_File.Margin = new Thickness(wOffset, wOffset, 0, 0);
            GD_File.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }
        
        // 他アプリからの通知受け取り
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            // 74 is WM_COPYDATA; lParam points to the sender's COPYDATASTRUCT.
            if (msg == 74) {
                COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                // 画像作成完了の通知なら画像を受け取る
                if (Marshal.PtrToStringAnsi(cds.lpData) == "123_1") {
                    ReceiveImage();
                }
            }
            // Returns zero and never sets handled, so WPF still processes every message, including
            // this one.
            return IntPtr.Zero;
        }
        
        // ファイルを読み込む _ 起動時と、起動後に送信されたフォトファイルを取得する場合と両方
        private void ReceiveImage() {
            // 一時ファイルの読み込み
            string fFile = appdataPath + "\\napp5m.sys";
            // 無いなら終了
            if (File.Exists(fFile) == false) {
                // With no file there is nothing to paste, and the canvas is left unchanged.
                return;
            }

            // The image is pasted over the cells stored in cur1BU and cur2BU when the paste tool's
            // mouse button was released.
            var bmp = new BitmapImage();
            var stream = File.OpenRead(fFile);
            bmp.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the stream can be closed right
            // afterwards and the file is not kept open.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = stream;
            bmp.EndInit();
            stream.Close();
            if (bmp == null) {
                Cur_Reset();
                return;
            }
            // Paste_Add places the image and schedules the capture.
            Paste_Add(bmp, cur1BU.X, cur1BU.Y, cur2BU.X, cur2BU.Y);
        }

        // ボタンにカーソルが来たら強調表示
        private void Menu_MouseEnter(object sender, MouseEventArgs e) {
            button_Enter_Sub(sender);
        }
        private void Menu_MouseLeave(object sender, MouseEventArgs e) {
            button_Leave_Sub(sender);
        }
        private void button_GotFocus(object sender, RoutedEventArgs e) {
            button_Enter_Sub(sender);
        }
        private void button_LostFocus(object sender, RoutedEventArgs e) {
            button_Leave_Sub(sender);
        }
        /// <summary>
        /// Highlights a button by reloading its image, named in Tag, from the Assets resources.
        /// Each pixel's blue channel is rounded down to 0 or 128, so blue 200 becomes 128 and 100
        /// becomes 0. The three-argument FromArgb sets alpha to 255.
        /// </summary>
        private void button_Enter_Sub(object sender) {
            // ボタンのオブジェクトに入ってくる
            Button button = (Button)sender;
            string str = button.Tag.ToString();

            // The using blocks dispose of the resource stream and the System.Drawing bitmap once
            // the brush has been built.
            using (var stream =System.Windows.Application.GetResourceStream(new Uri("Assets/" + str, UriKind.Relative)).Stream) {
                using (var image = new System.Drawing.Bitmap(stream)) {
                    // 画像の処理をする
                    for (int i = 0; i < image.Width; i++) {
                        for (int j = 0; j < image.Height; j++) {
                            System.Drawing.Color srcImage = image.GetPixel(i, j);
                            // GetPixel and SetPixel run once per pixel, so the cost grows with the
                            // image area on every hover or focus.
                            image.SetPixel(i, j, System.Drawing.Color.FromArgb(srcImage.R, srcImage.G, (srcImage.B / 128) * 128));
                        }
                    }
                    // Bitmap型をBitmapSource型に変換
                    IntPtr hBmp = image.GetHbitmap();
                    ImageBrush ib = new ImageBrush();
                    // CreateBitmapSourceFromHBitmap copies the GDI bitmap, so the handle from
                    // GetHbitmap can be released with DeleteObject straight afterwards.
                    ib.ImageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    button.Background = ib;
                    DeleteObject(hBmp);
                }
            }
        }
        /// <summary>
        /// Reloads the unchanged image from the same resource, which removes the tint added by
        /// button_Enter_Sub.
        /// </summary>
        private void button_Leave_Sub(object sender) {
            // ボタンのオブジェクトから出ていく
            Button button = (Button)sender;
            string str = button.Tag.ToString();
            
            using (var stream =System.Windows.Application.GetResourceStream(new Uri("Assets/" + str, UriKind.Relative)).Stream) {
                using (var image = new System.Drawing.Bitmap(stream)) {
                    // Bitmap型をBitmapSource型に変換
                    IntPtr hBmp = image.GetHbitmap();
                    ImageBrush ib = new ImageBrush();
                    ib.ImageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    
                    button.Background = ib;
                    DeleteObject(hBmp);
                }
            }
        }
        
        //--------------------------------------------------------
        // BitmapSource型 → Bitmap型に変換するメソッド
        public static System.Drawing.Bitmap ToBitmap(BitmapSource bitmapSource) {
            if (bitmapSource == null) {
                return null;
            }
            var bitmap = new System.Drawing.Bitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb
            );
            // ビットマップをロックし、BitmapData オブジェクトを取得
            var bitmapData = bitmap.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb
            );
            // BitmapSource のピクセルを BitmapData にコピー
            bitmapSource.CopyPixels(
                Int32Rect.Empty,
                bitmapData.Scan0,
                bitmapData.Height * bitmapData.Stride,
                bitmapData.Stride
            );
            bitmap.UnlockBits(bitmapData);
            return bitmap;
        } // end of ToBitmap()

        // サイドバーのボタン _ 「weldevo」
        private void Menu_weldevo_Click(object sender, RoutedEventArgs e) {
            Process.Start("https://www.weldevo.example");
            SV0.Focus();
        }
        // サイドバーのボタン _ 「Help」
        private void Menu_Help_Click(object sender, RoutedEventArgs e) {
            // The relative name is looked up in the current working directory, not necessarily in
            // the program folder.
            string fPath = "nsmap.htm";
            if (File.Exists(fPath) == true) {
                Process.Start(fPath);
            }
            SV0.Focus();
        }

        // ファイルを開くサイドバーのボタン _ 「Open」
        private void Menu_Open_Click(object sender, RoutedEventArgs e) {
            // dlg_Flag is raised only while this handler runs. Panel_Change returns straight away,
            // so the flag is already 0 again while the file panel is open.
            dlg_Flag = 1;
            // The list is refilled before the panel is shown. If the file panel is already open,
            // in either mode, the click closes it instead.
            LB_File_Update();

            if (GD_File.Visibility == Visibility.Collapsed) {
                Panel_Change(10);
            } else {
                Panel_Change(0);
            }
            dlg_Flag = 0;
        }
        // ファイルを保存サイドバーのボタン _ 「Save」
        private void Menu_Save_Click(object sender, RoutedEventArgs e) {
            // The same toggle as Open, but case 11 opens the panel in save mode, where the name
            // box can be edited.
            dlg_Flag = 1;
            LB_File_Update();
            
            if (GD_File.Visibility == Visibility.Collapsed) {
                Panel_Change(11);
            } else {
                Panel_Change(0);
            }
            dlg_Flag = 0;
        }

        // 各パネルの閉じるボタン
        private void BU_Close_Click(object sender, RoutedEventArgs e) {
            Panel_Change(0);
            Cur_Reset();
        }

        // LBにファイルリストを書き込む
        private void LB_File_Update() {
            // Lists the name of every file in the save folder, in the order GetFiles returns them;
            // subfolders are not listed.
            string[] files = Directory.GetFiles(savePath);

            LB_File.Items.Clear();
            foreach (var f in files) {
                LB_File.Items.Add(System.IO.Path.GetFileName(f));
            }
        }

        // LB値の変化時、テキストボックスに文字列代入
        private void LB_File_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectionChanged also fires when LB_File_Update clears the list, which leaves the
            // index at -1.
            if (LB_File.SelectedIndex == -1) {
                return;
            }
            // Copies the chosen name into the name box, so in save mode picking a listed file
            // makes the save overwrite it.
            TX_File.Text = LB_File.SelectedItem.ToString();
        }
        // 読込み時ダブルクリックだけでも実行できるように
        private void LB_File_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Double-clicking runs the OK action for the current mode; in save mode that saves
            // under the text in the name box.
            FileGo();
        }
        // ファイル削除
        private void BU_FileDel_Click(object sender, RoutedEventArgs e) {
            if (LB_File.SelectedIndex == -1) {
                return;
            }
            if (MessageBox.Show(LB_File.SelectedItem.ToString() + " を削除しますか?", "削除", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                // Removes the file from the save folder and re-reads the folder into the list.
                File.Delete(savePath + "\\" + LB_File.SelectedItem.ToString());
                LB_File_Update();
            }
        }
        // BUOKをクリックした場合
        private void BU_FileOK_Click(object sender, RoutedEventArgs e) {
            FileGo();
        }
        // 呼び出し時 テキストボックスにEnterで
        private void TX_File_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                FileGo();
            }
        }
        // 呼び出し時 リストボックスにEnterで
        private void LB_File_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                FileGo();
            }
        }

        // ファイル開保存 _ ボタンクリック時
        private void FileGo() {
            // The mode is taken from the OK button's caption, which Panel_Change sets in cases 10
            // and 11. Any other caption does nothing.
            switch (BU_FileOK.Content.ToString()) { 
                case "開く":
                    if (LB_File.SelectedIndex == -1) {
                        return;
                    }
                    FileOpen(savePath + "\\" + LB_File.SelectedItem.ToString());
                    break;
                case "保存":
                    FileSave();
                    break;
            }
        }

        // ファイル開く
        private string FileCheck(string path) {
            // Reads the first two bytes: PNG files start with 137 80 and BMP files with 66 77,
            // which is "BM". A file shorter than two bytes leaves zeros in the buffer and is
            // reported as Other.
            byte[] b = new byte[2];
            using (var fs = File.OpenRead(path)) {
                fs.Read(b, 0, 2);
            }
            if (b[0] == 137 && b[1] == 80) {
                return ".PNG";
            } else if (b[0] == 66 && b[1] == 77) {
                return ".BMP";
            } else {
                return "Other";
            }
        }
        /// <summary>
        /// Loads a saved picture, sizes the canvas to it and places it in CV_Tmp for the capture.
        /// Files identified as BMP are decoded at 1.5 times their pixel size after the user
        /// confirms.
        /// </summary>
        private void FileOpen(string path) {
            // bitmap : 66 77 
            if (FileCheck(path) == ".BMP") {
                // Cancelling returns before anything is loaded.
                if (MessageBox.Show(LB_File.SelectedItem.ToString() +
                        " は以前のバージョンで保存されたファイルです\n" +
                        "このバージョンで読み込むと、引き伸ばされます(荒くなります)\n読み込みますか?", "ファイル", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) {
                    return;
                }
            }

            // 読み込みと同時に表示
            var bmp = new BitmapImage();
            // The file is opened again from savePath and the selected name; FileGo passes the same
            // combination as path.
            var stream = File.OpenRead(savePath + "\\" + LB_File.SelectedItem.ToString());
            try {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
            } catch {
                // A file that is not a picture is not opened.
                MessageBox.Show(LB_File.SelectedItem.ToString() + " は読み込めません", "ファイル");
                return;
            } finally {
                stream.Close();
            }

            // 古いファイルなら1.5倍したサイズで読み込み
            if (FileCheck(path) == ".BMP") {
                // A BMP is decoded a second time with DecodePixelWidth and DecodePixelHeight, so
                // 480 × 384 becomes 720 × 576, which is 15 × 12 cells at 96 dpi.
                int pw = (int)(bmp.PixelWidth * 1.5);
                int ph = (int)(bmp.PixelHeight * 1.5);

                bmp = new BitmapImage();
                stream = File.OpenRead(savePath + "\\" + LB_File.SelectedItem.ToString());
                bmp.BeginInit();
                bmp.DecodePixelWidth = pw;
                bmp.DecodePixelHeight = ph;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                stream.Close();
            }

            // Converts the picture's pixels to device pixels using the file's DPI rounded to a
            // whole number. For example, 720 pixels at 96 dpi on a 120 dpi screen gives 900.
            // CanvasSize_Adjust then picks the cell counts from that.
            CanvasSize_Adjust(
                bmp.PixelWidth * dpiX / Math.Round(bmp.DpiX, MidpointRounding.AwayFromZero),
                bmp.PixelHeight * dpiY / Math.Round(bmp.DpiY, MidpointRounding.AwayFromZero)
                );
            // 上記で調整したCV0のサイズに合わせて作成 _ Fillで伸ばしてからでないとuniformをしても比率はそのまま
            var tImage = new Image();
            // The Image is exactly as large as the resized canvas and uses Uniform stretch, so the
            // picture keeps its proportions inside CV0.
            tImage.Width = CV0.Width;
            tImage.Height = CV0.Height;
            tImage.Stretch = Stretch.Uniform;
            tImage.HorizontalAlignment = HorizontalAlignment.Center;
            tImage.VerticalAlignment = VerticalAlignment.Center;
            tImage.Source = bmp;
            // Because the Image has exactly the canvas size, both margin terms come out as 0.
            tImage.Margin = new Thickness((CV0.Width - tImage.Width) / 2, (CV0.Height - tImage.Height) / 2, 0, 0);
            CV_Tmp.Children.Add(tImage);
            // The capture runs 100 ms later rather than now, so the Image just added has been laid
            // out before CV0 is rendered.
            Delay_Disp_Capt();

            // 一拍置いてから閉じる
            DispatcherTimer timer = new DispatcherTimer();
            // Panel_Change(0) clears CV_Tmp, so closing the panel is delayed as well. Closing it
            // at once would remove the picture before the scheduled capture.
            timer.Interval = TimeSpan.FromMilliseconds(100.0);
            timer.Start();
            timer.Tick += (sender, args) => {
                timer.Stop();
                Panel_Change(0);};
        }
        // ファイル保存
        private void FileSave()
        {
            // 既存ファイルを削除してから、最新の画像をコピー
            // An empty name would make the copy target the folder itself.
            if (TX_File.Text == "") {
                return;
            }
            // Saving copies the newest capture file, undo{oCount}.png, to the typed name. The name
            // is used exactly as typed, and no extension is added.
            string path = savePath + "\\" + TX_File.Text;
            if (File.Exists(path))
            {
                // File.Copy without overwrite fails when the target exists, so an existing file
                // with that name is deleted first.
                File.Delete(path);
            }
            if (File.Exists(appdataPath + "\\undo" + oCount.ToString() + ".png"))
            {
                File.Copy(appdataPath + "\\undo" + oCount.ToString() + ".png", savePath + "\\" + TX_File.Text);
            }
            // Marks the current step as saved, so Window_Closing does not ask again until a new
            // capture raises oCount.
            sCount = oCount;
            MessageBox.Show(TX_File.Text + " 保存しました", "ファイル");
            Panel_Change(0);
        }
        
        // ペイントで開く
        private void Menu_Paint_Click(object sender, RoutedEventArgs e) {
            // The file name is built from the current local time down to the second, with Japanese
            // unit characters, plus .png.
            string fName = string.Format("{0:yyyy年MM月dd日_HH時mm分ss秒}", DateTime.Now) + ".png";
            string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + fName;
            // 一旦削除
            if (File.Exists(path)) {
                File.Delete(path);
            }
            // 最新の画像をデスクトップにコピーしてからペイントを開く
            if (File.Exists(appdataPath + "\\undo" + oCount.ToString() + ".png")) {
                File.Copy(appdataPath + "\\undo" + oCount.ToString() + ".png", path);
            }
            MessageBox.Show("デスクトップに、" + fName + "\nという名称で保存しました\nペイントで起動します", "ファイル");
            // The message box is modal, so Paint starts with the copied file only after the box is
            // dismissed.
            Process.Start("mspaint.exe", path);
        }
        
        // フォントリスト作成
        private List<string> SetFontLst() {
            // 現在のカルチャーでフォント名を取得し、無ければ英語名で取得する
            CultureInfo ciCurrent = CultureInfo.CurrentCulture;
            // Each name is looked up in the current culture first and then in en-US, so the list
            // shows localised family names where the font provides them.
            CultureInfo ciEnglish = new CultureInfo("en-US");
            // リストの作成
            List<string> FontList = new List<string>();
            foreach (FontFamily ff in System.Windows.Media.Fonts.SystemFontFamilies) {
                // Every typeface of every family is checked; a typeface with no glyph typeface is
                // skipped.
                foreach (var tf in ff.GetTypefaces()) {
                    tf.TryGetGlyphTypeface(out var gt0);
                    if (gt0 != null) {
                        // 呼び出し側の言語に合わせて取得できないなら、英語名で取得。
                        string family = gt0.Win32FamilyNames[ciCurrent] ?? gt0.Win32FamilyNames[ciEnglish];
                        // A family with several typefaces yields the same name several times;
                        // Contains keeps only one entry.
                        if (FontList.Contains(family) == false) {
                            FontList.Add(family);
                        }
                    }
                }
            }
            // List.Sort uses the default string comparer, which compares using the current
            // culture.
            FontList.Sort();
            return FontList;
        }

        // カラーリスト作成
        private void ColLst_Set(ComboBox cb, int Flag) {
            // The first sixteen names go with LV0 items 50 to 65 in order. The seventeenth,
            // Transparent, is used only when Flag is 0.
            string[] name = {"Black","Gray","Silver","Maroon","Red","Purple","Fuchsia","Green","Lime",
                "Olive","Yellow","Navy","Blue","Teal","Aqua", "White","Transparent" };
            // Flag=0...背景色指定時(透明を追加)、Flag=1...文字色指定時

            for (int i=0;i<16;i++) {
                // アイコンリストの色アイコンから、座標(1,1)の色を取得する
                //   Crop前にFormatConvertedBitmap(PixelFormatを変更)
                var sb = new FormatConvertedBitmap(new CroppedBitmap((BitmapSource)((Image)LV0.Items[50 + i]).Source, new Int32Rect( 1, 1, 1, 1)), PixelFormats.Bgra32, null, 0);
                byte[] pixels = new byte[4];
                sb.CopyPixels(pixels, 4, 0);
                Color col = Color.FromArgb(pixels[3], pixels[2], pixels[1], pixels[0]);
                // 背景が明るい色の時は文字を黒にする
                Color cln = Colors.White;
                // Indexes 10 and 15 are Yellow and White in the name table, the two light entries,
                // so they get black text.
                if (i == 10 || i == 15) {
                    cln = Colors.Black;
                }
                // Each item is a Grid whose Background is the colour itself. TextInput_Set,
                // Shapes_Add and Shapes_Move read that Background back as the chosen brush.
                Grid gd = new Grid() { Width = 100, Height = 28 , Background = new SolidColorBrush(col)};
                TextBlock tb = new TextBlock() { Foreground = new SolidColorBrush(cln), Text = name[i] };
                gd.Children.Add(tb);
                cb.Items.Add(gd);
            }
            if (Flag == 0) {
                Image aImg = new Image();
                // The Transparent item shows a pack resource image and has no Background, which is
                // why TextInput_Set recognises it by its index.
                BitmapImage asb = new BitmapImage(new Uri(@"pack://application:,,,/Assets/Transparent.png", UriKind.Absolute));
                aImg.Source = asb;
                Grid gdn = new Grid() { Width = 100, Height = 28 };
                TextBlock tn = new TextBlock() { Text = name[16] };
                gdn.Children.Add(aImg);
                gdn.Children.Add(tn);
                cb.Items.Add(gdn);
            }
        }
        // 線の太さリスト作成
        private void BoldLst_Set(ComboBox cb) {
            // Each of the five items draws a line of its width and keeps the number as text in
            // Children[1], which Shapes_Add and Shapes_Move parse back into the stroke width.
            string[] bold = { "32", "24", "12", "8", "4" };

            for (int i = 0; i < 5; i++) {
                Grid gd = new Grid() { Width = 100, Height = 28, Background = new SolidColorBrush(Colors.White) };
                // Starting the line at half its width keeps the round start cap inside the item;
                // width 32 starts at X 16.
                Line ln = new Line() { X1 = int.Parse(bold[i])/2, Y1 = gd.Height/2, X2 = gd.Width, Y2 = gd.Height/2, StrokeThickness = int.Parse(bold[i]), Stroke = new SolidColorBrush(Colors.Black), StrokeStartLineCap = PenLineCap.Round, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
                // The label's text uses the item's white background brush, shown on a gray box.
                TextBlock tb = new TextBlock() { Text = bold[i], Foreground = gd.Background, Background = new SolidColorBrush(Colors.Gray), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                gd.Children.Add(ln);
                gd.Children.Add(tb);
                cb.Items.Add(gd);
            }
        }

        // アイコンリストの作成
        private void IconLst_Set() {
            // Building the list starts with no drag active.
            Cur_Reset();
            // リソースとして埋め込んである場合
            try {
                // Icons are embedded resources whose names contain ".icon." and end in .png,
                // sorted by name. The sorted order therefore fixes every icon's index in LV0,
                // which other code depends on: items 50–65 for colours, 31, and 77.
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();
                foreach (var name in resourceNames.OrderBy(name => name).ToArray()) {
                    if (name.Substring(name.Length - 4) == ".png" && name.IndexOf(".icon.") > -1) {
                        BitmapFrame sb = BitmapFrame.Create(assembly.GetManifestResourceStream(name));
                        Image img = new Image();
                        img.Source = sb;
                        img.Width = sb.Width;
                        img.Height = sb.Height;
                        img.HorizontalAlignment = HorizontalAlignment.Left;
                        img.VerticalAlignment = VerticalAlignment.Top;
                        img.Stretch = Stretch.UniformToFill;
                        // Tag keeps the name from the first underscore onwards, so a resource
                        // ending in .icon.__0001.png gets Tag __0001.png. The mouse handlers
                        // choose tools by the first five or six characters of this Tag.
                        img.Tag = name.Substring(name.IndexOf("_"));
                        LV0.Items.Add(img);
                    }
                }
            } catch { }
            // Selecting item 0 fires LV0_SelectionChanged, which sets tImg so the canvas handlers
            // have an icon to use.
            if (LV0.SelectedIndex == -1) {
                LV0.SelectedIndex = 0;
            }
        } // end of IconLst_Set()
        
        // アイコンの変更
        private void LV0_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // tImg is the icon that every mouse handler and preview builder reads. Changing it
            // ends any drag in progress and clears the preview.
            tImg = (Image)LV0.SelectedItem;
            Cur_Reset();
        }
        // アイコンリスト上下左右キーとページ切替時のスクロール処理
        private void LV0_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Marks every key as handled, so the list's own keyboard navigation never moves the
            // selection. Shift with a key in Window_KeyUp moves it instead.
            e.Handled = true;
        }
        private void LV0_SelectItem_Change(int step) {
            // Adds step with wrap-around, then jumps over items 50 to 76. With 80 items, index 2
            // and step -5 gives -3, which wraps to 77.
            int iX = LV0.SelectedIndex;
            iX = iX + step;
            // カーソルが一番左で左イベント
            if (iX < 0) {
                // Going left past the start wraps to the end: 0 with step = -1 gives Count - 1.
                if (step < 0) {iX = LV0.Items.Count + iX;}
            // カーソルが一番右で右イベント
            } else if (LV0.Items.Count - 1 < iX) {
                // Going past the end wraps to the start; with 80 items, index 79 and step 1 gives
                // 80 − 80 = 0.
                iX = iX - LV0.Items.Count;
            }

            // 50～76のアイコンは飛ばす
            if (49 < iX && iX < 77) {
                // Inside 50..76, going back subtracts 25 and then 5 more if the result is still
                // above 49; going forward adds 25 and then 5 more if it is still below 77. So 49 +
                // 5 = 54 becomes 79, and 55 − 5 = 50 becomes 25.
                if (step < 0) {
                    iX = iX - 25;
                    if (49 < iX) {
                        iX = iX - 5;
                    }
                } else {
                    iX = iX + 25;
                    if (iX < 77) {
                        iX = iX + 5;
                    }
                }
            }
            LV0.SelectedIndex = iX;
            // 一番上を選んでいる時は、一番上に戻す。下側のボタンをクリックした場合などリストが下がるのを防ぐ
            if (LV0.SelectedIndex < 40) {
                // For the first 40 items the list scrolls to the top instead of to the selected
                // item.
                LV0.ScrollIntoView(LV0.Items[0]);
            } else {
                LV0.ScrollIntoView(LV0.SelectedItem);
            }
        }

        // 表示パネル入替
        private void Panel_Change(int Index) {
            // All seven panels are hidden first, so at most one is visible afterwards. An index
            // without a case leaves every panel hidden.
            LV0.Visibility = Visibility.Collapsed;
            GD_CanvasSize.Visibility = Visibility.Collapsed;
            GD_RoadNumber.Visibility = Visibility.Collapsed;
            GD_TextInput.Visibility = Visibility.Collapsed;
            GD_ColorTone.Visibility = Visibility.Collapsed;
            GD_Shapes.Visibility = Visibility.Collapsed;
            GD_File.Visibility = Visibility.Collapsed;
            // パネル表示
            switch (Index) {
                // 初期画面 アイコン表示
                case 0:
                    LV0.Visibility = Visibility.Visible;
                    break;
                // 「Set」
                case 1:
                    GD_CanvasSize.Visibility = Visibility.Visible;
                    break;
                // 道路番号
                case 2:
                    GD_RoadNumber.Visibility = Visibility.Visible;
                    // Cases 2, 3, 5 and 8 show the selected icon with a caption taken from its
                    // Tag: the text after ★, with .png removed. Without ★, IndexOf returns -1 and
                    // the whole Tag is used, so __0082.png gives "__0082 アイコン".
                    IMG_RoadNumber.Source = tImg.Source;
                    TB_RoadNumber.Text = tImg.Tag.ToString().Substring(tImg.Tag.ToString().IndexOf("★") + 1).Replace(".png", "") + " アイコン";
                    break;
                // テキスト
                case 3:
                    GD_TextInput.Visibility = Visibility.Visible;
                    IMG_TextInput.Source = tImg.Source;
                    TB_TextInput.Text = tImg.Tag.ToString().Substring(tImg.Tag.ToString().IndexOf("★") + 1).Replace(".png", "") + " アイコン";
                    break;
                // カラートーン
                case 5:
                    GD_ColorTone.Visibility = Visibility.Visible;
                    IMG_ColorTone.Source = tImg.Source;
                    TB_ColorTone.Text = tImg.Tag.ToString().Substring(tImg.Tag.ToString().IndexOf("★") + 1).Replace(".png", "") + " アイコン";
                    // Cases 5 and 8 return here and skip the CV_Tmp clear at the end, so the
                    // selection or shape being edited stays on the canvas while its panel is open.
                    return;
                // 図形描画
                case 8:
                    GD_Shapes.Visibility = Visibility.Visible;
                    IMG_Shapes.Source = tImg.Source;
                    TB_Shapes.Text = tImg.Tag.ToString().Substring(tImg.Tag.ToString().IndexOf("★") + 1).Replace(".png", "") + " アイコン";
                    return;
                // Open
                case 10:
                    GD_File.Visibility = Visibility.Visible;
                    IMG_File.Source = new BitmapImage(new Uri("/Assets/Open.png", UriKind.Relative));
                    TB_File.Text = "開く";
                    // The name box is read-only in open mode, so the file to open comes only from
                    // the list selection.
                    TX_File.IsReadOnly = true;
                    BU_FileOK.Content = "開く";
                    LB_File.Focus();
                    break;
                // Save
                case 11:
                    GD_File.Visibility = Visibility.Visible;
                    IMG_File.Source = new BitmapImage(new Uri("/Assets/Save.png", UriKind.Relative));
                    TB_File.Text = "保存";
                    TX_File.IsReadOnly = false;
                    BU_FileOK.Content = "保存";
                    // Selecting all the text before focusing lets a new name replace the old one
                    // as soon as the user types.
                    TX_File.SelectAll();
                    TX_File.Focus();
                    break;
            }
            // Every other case, including 0, discards the preview. Handlers that commit call
            // Disp_Capt before coming here, as BU_TextGo_Click and BU_RoadGo_Click do.
            CV_Tmp.Children.Clear();
        }

        // 一行列数、高さを設定するプルダウンを作成
        private void CBWHLst_Set() {
            // Offers 4 to 18 cells for both width and height. CanvasSize_Adjust treats the first
            // and last items as its limits.
            for (int i = 4; i < 19; i++) {
                CB_W.Items.Add(i.ToString());
                CB_H.Items.Add(i.ToString());
            }
            // Setting the defaults raises CB_WH_SelectionChanged, but CanvasSize_Set ignores it
            // because start_Flag is still 2.
            CB_W.SelectedItem = "12";
            CB_H.SelectedItem = "10";

            // 起動時に想定外のタイミングでイベントが発生するとめんどうなので起動時だけ注意
            if (start_Flag == 2) {
                // From here CanvasSize_Set runs. Its call to Disp_Capt only lowers start_Flag to 0
                // without capturing. Canvas_Clear's delayed capture then writes undo0.png, the
                // blank picture that undo cannot go below.
                start_Flag = 1;
                GD_CanvasSize_Opened();
                CanvasSize_Set();
                Canvas_Clear();
            }
        }
        
        // DPI変更時、起動後のメインキャンバスサイズ変更時に、コントロールの大きさも変更
        private void CV_Base_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Keeps the grid layer and the preview layer the same size as CV_Base, which
            // CanvasSize_Set sets to cells × 48.
            CV_CurBase.Width = CV_Base.Width;
            CV_CurBase.Height = CV_Base.Height;
            CV_Tmp.Width = CV_Base.Width;
            CV_Tmp.Height = CV_Base.Height;

            // グリッド線を引き直す
            CV_CurBase.Children.Clear();
            // 48（アイコンサイズ）で割って表示することで半端なく
            for (int j = 0; j < ((CV_CurBase.Width / 48) + 1); j++) {
                // Clearing the grid layer also removes CurM, which is added back at the end. The
                // loop runs Width/48 + 1 times, 13 times for a 12-cell width, with each line's X
                // at j × 48.
                Line l = new Line();
                l.StrokeThickness = 1;
                l.StrokeDashArray = new DoubleCollection() { 2, 2 };
                l.X1 = (j * 48);
                l.Y1 = 0;
                l.X2 = (j * 48);
                l.Y1 = CV_CurBase.Height;
                l.Stroke = new SolidColorBrush(Colors.Gray);
                CV_CurBase.Children.Add(l);
            }
            for (int i = 0; i < ((CV_CurBase.Height / 48) + 1); i++) {
                Line l = new Line();
                l.StrokeThickness = 1;
                l.StrokeDashArray = new DoubleCollection() { 2, 2 };
                l.Y1 = (i * 48);
                l.X1 = 0;
                l.Y2 = (i * 48);
                l.X1 = CV_CurBase.Width;
                l.Stroke = new SolidColorBrush(Colors.Gray);
                CV_CurBase.Children.Add(l);
            }

            // The frame goes back to cell (0, 0) every time the canvas is resized.
            CurM.StrokeThickness = 3;
            CurM.Width = 48;
            CurM.Height = 48;
            CurM.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 0, 0));
            CurM.HorizontalAlignment = HorizontalAlignment.Left;
            CurM.VerticalAlignment = VerticalAlignment.Top;
            CurM.Margin = new Thickness(0, 0, 0, 0);
            CV_CurBase.Children.Add(CurM);
        }
        
        // すべてを削除
        private void Menu_Clear_Click(object sender, RoutedEventArgs e) {
            // While oCount is below 1 only the blank start capture exists, so there is nothing to
            // clear.
            if (oCount < 1) {
                return;
            }
            if (MessageBox.Show("キャンバスを白紙にしますか?", this.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                // The delayed capture records the cleared canvas as a new undo step, so clearing
                // can itself be undone.
                Canvas_Clear();
                SV0.Focus();
            }
        }
        private void Canvas_Clear() {
            // With no source in IMG0 and no preview, CV0 is empty when the delayed capture renders
            // it.
            IMG0.Source = null;
            CV_Tmp.Children.Clear();
            Delay_Disp_Capt();
        }
        
        // コピーアイコン
        private void Menu_Copy_Click(object sender, RoutedEventArgs e) {
            dlg_Flag = 1;
            Canvas_Copy();
            SV0.Focus();
            dlg_Flag = 0;
        }
        private void Canvas_Copy() {
            // 保存されている画像名を取得        
            string fFile = appdataPath + "\\undo" + oCount.ToString() + ".png";

            // Reads the newest capture file rather than rendering the screen, so a preview that
            // has not been committed is not copied.
            var bmp = new BitmapImage();
            var stream = File.OpenRead(fFile);
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = stream;
            bmp.EndInit();
            stream.Close();
            Clipboard.SetImage(bmp);
        }

        // 画像を戻す
        private void Menu_Undo_Click(object sender, RoutedEventArgs e) {
            Canvas_Undo();
            SV0.Focus();
        }

        public void Canvas_Undo() {
            // oCount never goes below 0, so the blank undo0.png is the furthest point undo can
            // reach.
            if (oCount < 1) {
                return;
            }
            // 変更履歴を１つさかのぼって
            oCount = oCount -1;
            // Going below the saved step leaves the canvas different from the saved file.
            if (oCount < sCount) {
                // The saved step is now ahead of the canvas, so Window_Closing will ask before
                // closing.
                sCount = -1;
            }
            // 保存されている画像名を取得
            try {
                // Newer capture files stay on disk. Disp_Capt writes the next capture to oCount +
                // 1, which overwrites them one by one.
                string fFile = appdataPath + "\\undo" + oCount.ToString() + ".png";
                // bitmap
                var bmp = new BitmapImage();
                var stream = File.OpenRead(fFile);
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                stream.Close();

                IMG0.Source = bmp;
                // Sets the cell counts to match the restored picture; cbWH_Flag keeps this from
                // recording a new capture.
                CanvasSize_Adjust(
                    bmp.PixelWidth * dpiX / Math.Round(bmp.DpiX, MidpointRounding.AwayFromZero),
                    bmp.PixelHeight * dpiY / Math.Round(bmp.DpiY, MidpointRounding.AwayFromZero)
                    );
                // Any preview still on the canvas is dropped when stepping back.
                CV_Tmp.Children.Clear();
            } catch {
            }
        }

        // セットサイズ設定
        private void Menu_Size_Click(object sender, RoutedEventArgs e) {
            // プルダウンメニューから選択時の比較用に控えを確保
            if (GD_CanvasSize.Visibility == Visibility.Collapsed) {
                // The same button toggles the panel. The counts are stored only when it opens, so
                // every change made while it is open is compared with the counts from before it
                // opened.
                GD_CanvasSize_Opened();
                Panel_Change(1);
            } else {
                Panel_Change(0);
            }
            SV0.Focus();
        }
        // セット縦横設定ダイアログを開いた時
        private void GD_CanvasSize_Opened() {
            // The Tags hold the counts as text at the moment the panel opens; CanvasSize_Set
            // compares the new selection against them to detect a shrink.
            CB_W.Tag = CB_W.SelectedItem.ToString();
            CB_H.Tag = CB_H.SelectedItem.ToString();
        }
        // セット縦横設定プルダウンリスト変更時
        private void CB_WH_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Fires for both CB_W and CB_H, including changes made in code by CBWHLst_Set and
            // CanvasSize_Adjust.
            CanvasSize_Set();
        }
        
        // セットサイズ変更 _ 起動後に範囲を変更した場合のCapt変更
        private void CanvasSize_Set() {
            // プルダウンリストの作成時とかにシカトされる様に処理を入れる
            if (start_Flag == 2) {
                return;
            }
            // 未選択の時は処理しない
            if (CB_W.SelectedIndex == -1 || CB_H.SelectedIndex == -1) {
                return;
            }

            // Clears the position text.
            TB_Unit_Set(-1, -1, -1, -1);

            // CV_Base and CV0 both become cells × 48 units, so 12 × 10 cells gives 576 × 480.
            CV_Base.Width = (int.Parse(CB_W.SelectedItem.ToString()) * 48);
            CV_Base.Height = (int.Parse(CB_H.SelectedItem.ToString()) * 48);

            CV0.Width = (int.Parse(CB_W.SelectedItem.ToString()) * 48);
            CV0.Height = (int.Parse(CB_H.SelectedItem.ToString()) * 48);
            
            // 表示範囲に収まるようにクリップ
            CV0.Clip =  new RectangleGeometry() { Rect = new Rect(0, 0, CV0.Width, CV0.Height) };

            // サイズ変更したとき、縮小した場合は見た目的にカットする
            if (int.Parse(CB_W.Tag.ToString()) > int.Parse(CB_W.SelectedItem.ToString()) || int.Parse(CB_H.Tag.ToString()) > int.Parse(CB_H.SelectedItem.ToString())) {
                // When either count is smaller than the stored one, CV0 is rendered at the new
                // size and that render becomes IMG0's source. The part that no longer fits is
                // removed from the picture, not just hidden by the clip. The pixel size is units ×
                // dpi / 96, so 576 units at 120 dpi gives 720.
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)(CV0.Width*dpiX/96), (int)(CV0.Height*dpiY/96), dpiX, dpiY, PixelFormats.Pbgra32);
                rtb.Render(CV0);
                IMG0.Width = CV0.Width;
                IMG0.Height = CV0.Height;
                IMG0.Source = rtb;
            }

            // CanvasSize_Adjust sets cbWH_Flag, so only a size change made by the user records a
            // capture here.
            if (cbWH_Flag == 0) {
                Disp_Capt();
            }
        }

        // セットサイズ変更 _ ファイル読み込んだ時に、大きさを設定する
        private void CanvasSize_Adjust(double W, double H) {
            // W and H are in device pixels. A side longer than 1728 is capped with the proportions
            // kept, so 2592 × 1296 becomes 1728 × 864.
            if (1728 < W) {
                H = (1728 / W) * H;
                W = 1728;
            }
            if (1728 < H) {
                W = (1728 / H) * W;
                H = 1728;
            }

            // One cell in device pixels, truncated to an integer: 60 at 120 dpi.
            int  mx = (int)(48 * dpiX / 96);
            // IMG0 gets the size in units, so 864 pixels at 120 dpi becomes 691.2 units.
            IMG0.Width = W * 96 / dpiX;
            IMG0.Height = H * 96 / dpiY;
            // 48で割ったマス数は、ちょっとした誤差で
            // 足りなくなる可能性があるので切り捨てて+1して
            // 画像全体が収まるキャンバスサイズを指定している
            int w = (int)Math.Floor(W / mx);
            int h = (int)Math.Floor(H / mx);
            // The cell counts round up so the whole picture fits. 900 pixels with 60-pixel cells
            // gives exactly 15; 910 gives 15, which is then raised to 16.
            if (w * mx < W) {
                w++;
            }
            if (h * mx < H) {
                h++;
            }
            // 下限は用意したものの下限にする
            if (w < int.Parse(CB_W.Items[0].ToString())) {
                // The counts are clamped to the first and last combo items, 4 and 18 with the
                // lists that CBWHLst_Set builds.
                w = int.Parse(CB_W.Items[0].ToString());
            }
            if (h < int.Parse(CB_H.Items[0].ToString())) {
                h = int.Parse(CB_H.Items[0].ToString());
            }
            // 上限は用意したものの上限に押さえる
            if (w > int.Parse(CB_W.Items[CB_W.Items.Count - 1].ToString())) {
                w = int.Parse(CB_W.Items[CB_W.Items.Count - 1].ToString());
            }
            if (h > int.Parse(CB_H.Items[CB_H.Items.Count - 1].ToString())) {
                h = int.Parse(CB_H.Items[CB_H.Items.Count - 1].ToString());
            }

            // 描画処理が追いつかないので念のため無視設定しておく
            cbWH_Flag = 1;
            // Selecting the matching items fires CanvasSize_Set straight away, which resizes the
            // canvas; because cbWH_Flag is set, it skips Disp_Capt.
            for (int i = 0; i < CB_W.Items.Count; i++) {
                if (int.Parse(CB_W.Items[i].ToString()) == w) {
                    CB_W.SelectedIndex = i;
                }
            }
            for (int i = 0; i < CB_H.Items.Count; i++) {
                if (int.Parse(CB_H.Items[i].ToString()) == h) {
                    CB_H.SelectedIndex = i;
                }
            }
            cbWH_Flag = 0;
        }

        // 参照位置表示文字列変更
        private void TB_Unit_Set(double X, double Y, double W, double H) {
            // A value of -1 leaves that part out, and numbers are padded to two characters. For
            // example, (3, 2, 4, 1) gives " 4 x  1   (  3 ,  2 )   ", with the size first.
            string msg = "";
            if (X != -1 && Y != -1) {
                msg = "( " + X.ToString().PadLeft(2, ' ') + " , " + Y.ToString().PadLeft(2, ' ') + " ) " + "  " + msg;
            }
            if (W != -1 && H != -1) {
                msg = W.ToString().PadLeft(2, ' ') + " x " + H.ToString().PadLeft(2, ' ') + "   " + msg;
            }
            TB_Unit.Text = msg;
        }

        // カーソル四隅座標リセット
        private void Cur_Reset() {
            // Resets only the drag, not cur1BU and cur2BU, so a paste that is still waiting keeps
            // its cells.
            cur1.X = -1;
            cur1.Y = -1;
            cur2.X = -1;
            cur2.Y = -1;
            CV_Tmp.Children.Clear();
        }

        // メインキャンバス左クリック
        private void CV_Base_MouseDown(object sender, MouseButtonEventArgs e) {
            // 何も選択していない時は値参照エラーになるので処理を飛ばす
            if (tImg == null) {
                return;
            }
            // 座標位置を取得
            int  X = (int)Math.Floor(e.GetPosition(CV_Base).X / 48);
            // The cell under the pointer is the floor of position / 48, so x 130 gives column 2.
            int  Y = (int)Math.Floor(e.GetPosition(CV_Base).Y / 48);
            // The tool is chosen from the start of tImg's Tag. Line tools and fill areas start a
            // preview only when no drag is active; shapes always start a new one. Text and number
            // tools open their panels, ordinary icons are placed straight away, and list items 50
            // to 74 start a selection rectangle.
            CurM.Margin = new Thickness(X * 48, Y * 48, 0, 0);
            // 始点位置を取得
            if (tImg.Tag.ToString().Substring(0, 6) == "__0001" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0002" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0003" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0004" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0005") {
                // cur1.X/Yの比較はif文がネストしているので、この位置で
                if (cur1.X == -1 && cur1.Y == -1) {
                    // 線の開始位置点
                    cur1.X = X;
                    cur1.Y = Y;
                    // 異常な終点が残っている時
                    cur2.X = X;
                    cur2.Y = Y;
                    // Both ends are the clicked cell, so the first preview covers one cell. Tags 1
                    // and 2 differ only in stroke width (12 and 8), and tags 4 and 5 only in
                    // colour.
                    switch (tImg.Tag.ToString()) {
                        // 道路追加 cur1 → 始点、cur2 → 終点
                        case "__0001.png": LineRoad_Add(cur1.X, cur1.Y, cur2.X, cur2.Y, 12); break;
                        case "__0002.png": LineRoad_Add(cur1.X, cur1.Y, cur2.X, cur2.Y,  8); break;
                        // レール追加
                        case "__0003.png": LineRailA_Add(cur1.X, cur1.Y, cur2.X, cur2.Y, Colors.Black); break;
                        case "__0004.png": LineRailB_Add(cur1.X, cur1.Y, cur2.X, cur2.Y, Colors.Black); break;
                        case "__0005.png": LineRailB_Add(cur1.X, cur1.Y, cur2.X, cur2.Y, Colors.DarkBlue); break;
                        default: break;
                    }
                }
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0006" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0008" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0010" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0012") {
                // 図形描画開始時はパネルを閉じておく
                Panel_Change(0);
                // 線の開始位置点
                cur1.X = X;
                cur1.Y = Y;
                // 異常な終点が残っている時
                cur2.X = X;
                cur2.Y = Y;
                // Substring(2, 4) of the Tag is the shape number, so __0008.png gives 8, which
                // selects the arrow case in Shapes_Add.
                Shapes_Add(int.Parse(tImg.Tag.ToString().Substring(2, 4)), cur1.X, cur1.Y, cur2.X, cur2.Y);
            } else if (tImg.Tag.ToString().Substring(0, 5) == "__003" ||
                       tImg.Tag.ToString().Substring(0, 5) == "__004") {
                // cur1.X/Yの比較はif文がネストしているので、この位置で
                if (cur1.X == -1 && cur1.Y == -1) {
                    cur1.X = X;
                    cur1.Y = Y;
                    // 異常な終点が残っている時
                    cur2.X = X;
                    cur2.Y = Y;
                    // 範囲着色 cur1 → 始点、cur2 → 終点
                    ColFill_Add(cur1.X, cur1.Y, cur2.X, cur2.Y);
                }
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0082") {
                // 入力ダイアログを開けて文字の大きさを可変に
                CV_Tmp.Children.Clear();
                // The clicked cell is stored as the text "X,Y" in the Go button's Tag;
                // tb_LayoutUpdate parses it to centre the text on that cell.
                BU_TextGo.Tag = X.ToString() + "," + Y.ToString();

                // The panel is shown before the preview is added, because Panel_Change clears
                // CV_Tmp in case 3.
                Panel_Change(3);
                TextInput_Add();
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0090" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0091" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0092") {
                // ダイアログを開いて、文字列を入力してもらう
                CV_Tmp.Children.Clear();
                // As with text, the panel is shown first because case 2 clears CV_Tmp;
                // RoadNumber_Add then builds the preview.
                Panel_Change(2);
                RoadNumber_Add(X, Y);
            } else if (50 > LV0.SelectedIndex || LV0.SelectedIndex >= 75) {
                // 通常アイコンの追加
                CV_Tmp.Children.Clear();
                // Each click places one icon and becomes one undo step.
                NormalIcon_Add(X, Y);
                Delay_Disp_Capt();
            } else {
                // A click while the colour-tone panel is open cancels that operation instead of
                // starting a new selection.
                if (GD_ColorTone.Visibility == Visibility.Visible) {
                    Panel_Change(0);
                    Cur_Reset();
                } else {
                    cur1.X = X;
                    cur1.Y = Y;
                    // 異常な終点が残っている時
                    cur2.X = X;
                    cur2.Y = Y;
                    // Starts a one-cell selection that the drag then stretches.
                    SelectionRect_Add(cur1.X, cur1.Y, cur2.X, cur2.Y);
                }
            }
        }
        // メインキャンバスのカーソル移動中
        private void CV_Base_MouseMove(object sender, MouseEventArgs e) {
            // 何も選択していない時は値参照エラーになるので処理を飛ばす
            if (tImg == null) {
                return;
            }
            int X = (int)Math.Floor(e.GetPosition(CV_Base).X / 48);
            int Y = (int)Math.Floor(e.GetPosition(CV_Base).Y / 48);
            // 座標表示
            TB_Unit_Set(X + 1, Y + 1, -1, -1);

            // Moves the frame and asks the scroll viewer to bring a 3 × 3-cell area around it into
            // view, so dragging near an edge scrolls the canvas.
            CurM.Margin = new Thickness(X * 48, Y * 48, 0, 0);
            // スクロールの自動中央化
            CurM.BringIntoView(new Rect(-48, -48, 48*3, 48*3));
            // 始点が無い(ドラッグ中でない)なら終了
            if (cur1.X == -1 && cur1.Y == -1) {
                return;
            }
            // 線をひく処理
            if (tImg.Tag.ToString().Substring(0, 6) == "__0001" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0002" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0003" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0004" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0005") {
                // Each move updates cur2 and reshapes the existing preview in place. The Move
                // methods do nothing when CV_Tmp is empty.
                cur2.X = X;
                cur2.Y = Y;
                switch (tImg.Tag.ToString()) {
                    case "__0001.png": LineRoad_Move(cur1.X, cur1.Y, cur2.X, cur2.Y); break;
                    case "__0002.png": LineRoad_Move(cur1.X, cur1.Y, cur2.X, cur2.Y); break;
                    case "__0003.png": LineRail_Move (cur1.X, cur1.Y, cur2.X, cur2.Y); break;
                    case "__0004.png": LineRail_Move (cur1.X, cur1.Y, cur2.X, cur2.Y); break;
                    case "__0005.png": LineRail_Move(cur1.X, cur1.Y, cur2.X, cur2.Y); break;
                    default: break;
                }
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0006" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0008" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0010" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0012") {
                // 図形描画パネルが表示されている場合は無視
                if (GD_Shapes.Visibility == Visibility.Visible) {
                    // While the shape panel is open the shape is fixed, so moving the pointer no
                    // longer changes it.
                    return;
                }
                    
                cur2.X = X;
                cur2.Y = Y;
                Shapes_Move(int.Parse(tImg.Tag.ToString().Substring(2, 4)), cur1.X, cur1.Y, cur2.X, cur2.Y);
            } else if (tImg.Tag.ToString().Substring(0, 5) == "__003" ||
                       tImg.Tag.ToString().Substring(0, 5) == "__004") {
                cur2.X = X;
                cur2.Y = Y;
                ColFill_Move(cur1.X, cur1.Y, cur2.X, cur2.Y);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0082") {
                // テキスト入力中は何もしない
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0090" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0091" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0092") {
                // 道路番号は、入力欄のダイアログ表示中は何もしない
            } else if (50 > LV0.SelectedIndex || LV0.SelectedIndex >= 75) {
                // 通常アイコンは何もしない
            } else {
                if (GD_ColorTone.Visibility == Visibility.Visible) {
                    // 色調整中は色範囲変更しない
                } else if (GD_Shapes.Visibility == Visibility.Visible) {
                    // 図形描画追加中は色範囲変更しない
                } else if (dlg_Flag == 1) {
                    // ダイアログを開いている間は無視
                } else {
                    // The selection follows the pointer only when no panel or dialog is holding
                    // it.
                    cur2.X = X;
                    cur2.Y = Y;
                    SelectionRect_Move(cur1.X, cur1.Y, cur2.X, cur2.Y);
                }
            }
        }
        // メインキャンバスからカーソルが外れた時
        private void CV_Base_MouseLeave(object sender, MouseEventArgs e) {
            if (GD_RoadNumber.Visibility == Visibility.Visible ||
                GD_TextInput.Visibility == Visibility.Visible ||
                GD_ColorTone.Visibility == Visibility.Visible ||
                GD_Shapes.Visibility == Visibility.Visible) {
                // 図形描画、道路番号などはダイアログ表示中は消さない。
                // 入力フォーカスがずれて、タイピングできなくなるから
            } else {
                // Otherwise, leaving the canvas cancels the drag and the preview. While an input
                // panel is showing, the preview is kept.
                Cur_Reset();
            }
        }
        // メインキャンバスの左クリックが離された時
        private void CV_Base_MouseUp(object sender, MouseButtonEventArgs e) {
            // 何も選択していない時は値参照エラーになるので処理を飛ばす
            if (tImg == null) {
                return;
            }
            // 座標位置を取得
            int X = (int)Math.Floor(e.GetPosition(CV_Base).X / 48);
            int Y = (int)Math.Floor(e.GetPosition(CV_Base).Y / 48);
            CurM.Margin = new Thickness(X * 48, Y * 48, 0, 0);
            // Mouse up finishes the tool that mouse down started, again chosen by the Tag prefix.
            if (tImg.Tag.ToString().Substring(0, 6) == "__0001" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0002" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0003" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0004" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0005") {
                // 始点と終点が同じでなかったら、キャンバスに画像貼付け
                if (cur1.X != X || cur1.Y != Y) {
                    // Disp_Capt runs straight away, before Cur_Reset clears CV_Tmp. A line that
                    // ends on its start cell is discarded without a capture.
                    Disp_Capt();
                }
                Cur_Reset();
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0006" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0008" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0010" ||
                       tImg.Tag.ToString().Substring(0, 6) == "__0012") {
                // A shape that ends on its start cell is dropped. Otherwise the shape panel opens,
                // and the shape stays until its Go button commits it.
                if (cur1.X == X && cur1.Y == Y) {
                    Cur_Reset();
                } else {
                    // 描画中の図形が無ければ何もしない
                    if (CV_Tmp.Children.Count < 1) {
                        return;
                    }
                    Panel_Change(8);
                }
            } else if (tImg.Tag.ToString().Substring(0, 5) == "__003" ||
                       tImg.Tag.ToString().Substring(0, 5) == "__004") {
                // A filled area is captured at once, before Cur_Reset clears the preview.
                Disp_Capt();
                Cur_Reset();
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0074") {
                // Fixes the selection at the release cell and opens panel 5, which keeps CV_Tmp.
                // BU_ColorToneGo_Click later reads cur1 and cur2 for the area.
                if (cur1.X == -1 && cur1.Y == -1) {
                    return;
                }
                cur2.X = X;
                cur2.Y = Y;
                SelectionRect_Move(cur1.X, cur1.Y, cur2.X, cur2.Y);

                Panel_Change(5);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0076") { 
                // Selection_Effect codes 4, 5 and 6 are a horizontal flip, a vertical flip and a
                // 90° turn of the selection Grid built during the drag.
                Selection_Effect(4);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0077") { 
                Selection_Effect(5);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0079") {
                Selection_Effect(6);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0082") {
                // テキストボックスにフォーカスを設定
                TX_Text.Focus();
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0086") {
                cur2.X = X;
                cur2.Y = Y;
                // Selection_Copy renders CV0 and puts the selected cells on the clipboard.
                Selection_Copy(cur1.X, cur1.Y, cur2.X, cur2.Y);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0084") {
                if (cur1.X == -1 && cur1.Y == -1) {
                    return;
                }
                cur2.X = X;
                cur2.Y = Y;
                // 貼り付け処理のために始点終点を退避
                cur1BU = cur1;
                // Point is a struct, so these are copies that later changes to cur1 and cur2 do
                // not affect. ReceiveImage uses them when the other program's WM_COPYDATA message
                // arrives.
                cur2BU = cur2;

                // ソフトが存在した場合のみ立ち上げる
                // ここで座標位置を控えて他アプリからの通知待ち
                if (File.Exists("nsgmoji.exe") == true) {
                    // The helper is started only if a file of that name exists in the current
                    // working directory; the paste then waits for its message.
                    Process.Start("nsgmoji.exe", "nmap");
                    SV0.Focus();
                } else {
                    if (MessageBox.Show("weldevo♪アプリシリーズ ♪文字 Ver" + FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location).FileMajorPart.ToString() + " をインストールする必要があります\n" + "weldevo♪ホームページへアクセスしますか？", this.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        Process.Start("https://www.weldevo.example");
                        SV0.Focus();
                    }
                }
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0085") {
                if (cur1.X == -1 && cur1.Y == -1) {
                    return;
                }
                cur2.X = X;
                cur2.Y = Y;
                // 貼り付け処理のために始点終点を退避
                cur1BU = cur1;
                cur2BU = cur2;

                if (File.Exists("nsicon.exe") == true) {
                    Process.Start("nsicon.exe", "nmap");
                    SV0.Focus();
                } else {
                    if (MessageBox.Show("weldevo♪アプリシリーズ ♪アイコン Ver" + FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location).FileMajorPart.ToString() + " をインストールする必要があります\n" + "weldevo♪ホームページへアクセスしますか？", this.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        Process.Start("https://www.weldevo.example");
                        SV0.Focus();
                    }
                }
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0087") {
                if (cur1.X == -1 && cur1.Y == -1) {
                    return;
                }
                cur2.X = X;
                cur2.Y = Y;
                // 貼り付け処理のために始点終点を退避
                cur1BU = cur1;
                cur2BU = cur2;

                // The clipboard paste runs at once with the stored cells; an empty clipboard
                // cancels the drag.
                BitmapSource bSS = ClipBoardImage_Get();
                if (bSS == null) {
                    Cur_Reset();
                    return;
                }
                Paste_Add(bSS, cur1BU.X, cur1BU.Y, cur2BU.X, cur2BU.Y);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0088") {
                if (cur1.X == -1 && cur1.Y == -1) {
                    return;
                }
                // dlg_Flag stops a second mouse up from opening another file dialog. Paste_Add
                // sets it back to 0 after pasting.
                if (dlg_Flag == 1) {
                    return;
                }
                dlg_Flag = 1;
                cur2.X = X;
                cur2.Y = Y;
                // 貼り付け処理のために始点終点を退避
                cur1BU = cur1;
                cur2BU = cur2;

                // ファイルから画像を取得
                BitmapSource bSS = FileImage_Get();
                // When the dialog is cancelled or the file is no picture, the flag is cleared here
                // because Paste_Add is not reached.
                if (bSS == null) {
                    Cur_Reset();
                    dlg_Flag = 0;
                    return;
                }
                Paste_Add(bSS, cur1BU.X, cur1BU.Y, cur2BU.X, cur2BU.Y);
            } else if (tImg.Tag.ToString().Substring(0, 6) == "__0090" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0091" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0092") {
                // Focus goes to the number box so the user can type the number straight away.
                TX_Road.Focus();
            } else if (50 > LV0.SelectedIndex || LV0.SelectedIndex >= 75) {
                // 通常アイコンは何もしない
            } else {
                // Panel 8 keeps CV_Tmp. SelectionRect_Add rebuilds the rectangle from cur1 and
                // cur2, and SelectionRect_Move then applies the one-cell rule to its fill.
                Panel_Change(8);
                // 選択範囲枠を描き直す
                SelectionRect_Add(cur1.X, cur1.Y, cur2.X, cur2.Y);
                SelectionRect_Move(cur1.X, cur1.Y, cur2.X, cur2.Y);
            }
        }

        // 線アイコン 道路追加
        private void LineRoad_Add(double X1, double Y1, double X2, double Y2, int  st) {
            // Builds a Grid over the cells between the two ends, with a gray line inside it from
            // cell centre to cell centre. From (5, 2) to (3, 4): Left 3 and Top 2, 3 × 3 cells, so
            // the Grid is 144 × 144 at (144, 96) and the line runs from (120, 24) to (24, 120).
            try {
                double  Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double  Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double  X = (Math.Abs(X2 - X1)) + 1;
                double  Y = (Math.Abs(Y2 - Y1)) + 1;

                // 始点終点の変更を反映するため道路の着色はここで色を再描画
                Grid gdRoad = new Grid();
                gdRoad.Tag = tImg.Tag.ToString();
                gdRoad.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdRoad.Width = X * 48;
                gdRoad.Height = Y * 48;
                gdRoad.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdRoad.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                
                // 線の移動先。大きさは赤枠を対象にする
                Line l = new Line();
                // 48 / 2 is the integer 24, the distance from a cell's corner to its centre.
                l.X1 = ((X1-Left) * 48) + 48 / 2;
                l.Y1 = ((Y1-Top) * 48) + 48 / 2;
                l.X2 = ((X2-Left) * 48) + 48 / 2;
                l.Y2 = ((Y2-Top) * 48) + 48 / 2;
                l.StrokeThickness = st;
                l.Stroke = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192));
                l.HorizontalAlignment = HorizontalAlignment.Left;
                l.VerticalAlignment = VerticalAlignment.Top;
                
                l.StrokeStartLineCap = PenLineCap.Round;
                l.StrokeEndLineCap = PenLineCap.Round;

                gdRoad.Children.Add(l);
                CV_Tmp.Children.Add(gdRoad);
            } catch {
                // Any exception discards the whole preview.
                CV_Tmp.Children.Clear();
            }
        }
        /// <summary>
        /// Reuses the Grid and Line that LineRoad_Add put at CV_Tmp.Children[0] and recomputes the
        /// same geometry, so dragging creates no new elements.
        /// </summary>
        private void LineRoad_Move(double X1, double Y1, double X2, double Y2) {
            // 描画中の線が無ければ何もしない
            if (CV_Tmp.Children.Count < 1) {
                return;
            }
            try {
                // 開始位置。左上を起点にする
                double  Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double  Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double  X = (Math.Abs(X2 - X1)) + 1;
                double  Y = (Math.Abs(Y2 - Y1)) + 1;

                // 背景用のグレー道路移動
                Grid gdRoad = (Grid)CV_Tmp.Children[0];
                gdRoad.Margin = new Thickness(Left*48, Top*48, 0, 0);
                gdRoad.Width = X * 48;
                gdRoad.Height = Y * 48;

                // 線の移動先。大きさは赤枠を対象にする
                Line l = (Line)gdRoad.Children[0];
                l.X1 = (X1 - Left) * 48 + 48/2;
                l.Y1 = (Y1 - Top) * 48 + 48/2;
                l.X2 = (X2 - Left) * 48 + 48/2;
                l.Y2 = (Y2 - Top) * 48 + 48/2;

                // Shows the end cell, counted from 1, together with the span in cells, for example
                // (  3 ,  4 ) with  3 x  3.
                TB_Unit_Set(X2 + 1, Y2 + 1, X, Y);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
        
        // 線アイコン _ 線路追加
        private void LineRailA_Add(double X1, double Y1, double X2, double Y2, Color col)
        {
            // Style A is a 10-unit stroke with dash pattern 0.1, 0.7 under a 2-unit centre line
            // with round caps, both in col. Dash lengths are multiples of the thickness, so the
            // marks are 1 unit long and repeat every 8 units.
            try
            {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1)
                {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1)
                {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // 始点終点の変更を反映するための枠
                Grid gdRail = new Grid();
                gdRail.Tag = tImg.Tag.ToString();
                gdRail.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdRail.Width = X * 48;
                gdRail.Height = Y * 48;
                gdRail.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdRail.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                
                Line lB = new Line();
                lB.X1 = ((X1 - Left) * 48) + 48 / 2;
                lB.Y1 = ((Y1 - Top) * 48) + 48 / 2;
                lB.X2 = ((X2 - Left) * 48) + 48 / 2;
                lB.Y2 = ((Y2 - Top) * 48) + 48 / 2;
                lB.StrokeThickness = 10;
                lB.StrokeDashArray = new DoubleCollection() { 0.1, 0.7 };
                lB.Stroke = new SolidColorBrush(col);
                lB.HorizontalAlignment = HorizontalAlignment.Left;
                lB.VerticalAlignment = VerticalAlignment.Top;
                
                // 線の移動先。大きさは赤枠を対象にする
                Line l = new Line();
                l.X1 = ((X1 - Left) * 48) + 48 / 2;
                l.Y1 = ((Y1 - Top) * 48) + 48 / 2;
                l.X2 = ((X2 - Left) * 48) + 48 / 2;
                l.Y2 = ((Y2 - Top) * 48) + 48 / 2;
                l.StrokeThickness = 2;
                l.Stroke = new SolidColorBrush(col);
                l.HorizontalAlignment = HorizontalAlignment.Left;
                l.VerticalAlignment = VerticalAlignment.Top;
                l.StrokeStartLineCap = PenLineCap.Round;
                l.StrokeEndLineCap = PenLineCap.Round;

                gdRail.Children.Add(lB);
                gdRail.Children.Add(l);
            CV_Tmp.Children.Add(gdRail);
            }
            catch
            {
                CV_Tmp.Children.Clear();
            }
            
        }
        // 線アイコン _ 線路追加
        private void LineRailB_Add(double X1, double Y1, double X2, double Y2, Color col)
        {
            // Style B is a 6-unit line in col with a 4-unit white dashed line drawn on top of it,
            // because it is added second. A dash pattern of 2, 2 at thickness 4 gives 8 units on
            // and 8 off.
            try
            {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1)
                {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1)
                {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // 始点終点の変更を反映するための枠
                Grid gdRail = new Grid();
                gdRail.Tag = tImg.Tag.ToString();
                gdRail.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdRail.Width = X * 48;
                gdRail.Height = Y * 48;
                gdRail.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdRail.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                
                // 線の移動先。大きさは赤枠を対象にする
                Line l1 = new Line();
                l1.X1 = ((X1 - Left) * 48) + 48 / 2;
                l1.Y1 = ((Y1 - Top) * 48) + 48 / 2;
                l1.X2 = ((X2 - Left) * 48) + 48 / 2;
                l1.Y2 = ((Y2 - Top) * 48) + 48 / 2;
                l1.StrokeThickness = 4;
                l1.StrokeDashArray = new DoubleCollection() { 2, 2 };
                l1.Stroke = new SolidColorBrush(Colors.White);
                l1.HorizontalAlignment = HorizontalAlignment.Left;
                l1.VerticalAlignment = VerticalAlignment.Top;
                
                Line l2 = new Line();
                l2.X1 = ((X1 - Left) * 48) + 48 / 2;
                l2.Y1 = ((Y1 - Top) * 48) + 48 / 2;
                l2.X2 = ((X2 - Left) * 48) + 48 / 2;
                l2.Y2 = ((Y2 - Top) * 48) + 48 / 2;
                l2.StrokeThickness = 6;
                l2.Stroke = new SolidColorBrush(col);
                l2.HorizontalAlignment = HorizontalAlignment.Left;
                l2.VerticalAlignment = VerticalAlignment.Top;
                l2.StrokeStartLineCap = PenLineCap.Round;
                l2.StrokeEndLineCap = PenLineCap.Round;
                
                gdRail.Children.Add(l2);
                gdRail.Children.Add(l1);
            CV_Tmp.Children.Add(gdRail);
            }
            catch
            {
                CV_Tmp.Children.Clear();
            }
            
        }
        // 線アイコン _ 線路移動
        private void LineRail_Move(double X1, double Y1, double X2, double Y2)
        {
            // 描画中の線が無ければ何もしない
            if (CV_Tmp.Children.Count < 1)
            {
                return;
            }
            // Works for both rail styles, because each Grid holds exactly two Lines with the same
            // end points.
            try
            {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1)
                {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1)
                {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // 線路の枠移動
                Grid gdRail = (Grid)CV_Tmp.Children[0];
                gdRail.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdRail.Width = X * 48;
                gdRail.Height = Y * 48;

                // 線の移動先。大きさは赤枠を対象にする
                Line l0 = (Line)gdRail.Children[0];
                l0.X1 = (X1 - Left) * 48 + 48 / 2;
                l0.Y1 = (Y1 - Top) * 48 + 48 / 2;
                l0.X2 = (X2 - Left) * 48 + 48 / 2;
                l0.Y2 = (Y2 - Top) * 48 + 48 / 2;

                Line l1 = (Line)gdRail.Children[1];
                l1.X1 = (X1 - Left) * 48 + 48 / 2;
                l1.Y1 = (Y1 - Top) * 48 + 48 / 2;
                l1.X2 = (X2 - Left) * 48 + 48 / 2;
                l1.Y2 = (Y2 - Top) * 48 + 48 / 2;

                TB_Unit_Set(X2 + 1, Y2 + 1, X, Y);
            }
            catch
            {
                CV_Tmp.Children.Clear();
            }
        }
        // 図形アイコン追加
        // 「図形描画」開始追加
        private void Shapes_Add(int opFlag, double X1, double Y1, double X2, double Y2) {
            // Builds a Grid over the dragged cells holding the shape that opFlag selects: 6 a
            // line, 8 a line with a rotated arrowhead, 10 a rectangle, 12 an ellipse. Stroke width
            // and colour come from the selected items of the two shape combos.
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // The width is parsed from the label TextBlock, Children[1] of the item that
                // BoldLst_Set built, and the colour is the Background of the colour item.
                int    bold = int.Parse(((System.Windows.Controls.TextBlock)((System.Windows.Controls.Grid)CBShapesBold.SelectedItem).Children[1]).Text);
                Brush  cValue = ((System.Windows.Controls.Grid)CB_ShapesCol.SelectedItem).Background;

                // 始点終点の変更を反映するための枠
                Grid gdShapes = new Grid();
                gdShapes.Tag = tImg.Tag.ToString();
                gdShapes.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdShapes.Width  = X * 48;
                gdShapes.Height = Y * 48;
                gdShapes.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdShapes.VerticalAlignment = System.Windows.VerticalAlignment.Top;

                // 線の移動先。大きさは赤枠を対象にする
                switch (opFlag) {
                    case 6:
                        Line l6 = new Line();
                        l6.X1 = (X1 - Left) * 48 + 24;
                        l6.Y1 = (Y1 - Top)  * 48 + 24;
                        l6.X2 = (X2 - Left) * 48 + 24;
                        l6.Y2 = (Y2 - Top)  * 48 + 24;
                        l6.StrokeThickness = bold; 
                        l6.Stroke = cValue;
                        l6.HorizontalAlignment = HorizontalAlignment.Left;
                        l6.VerticalAlignment = VerticalAlignment.Top;
                        l6.StrokeStartLineCap = PenLineCap.Round;
                        l6.StrokeEndLineCap = PenLineCap.Round;

                        gdShapes.Children.Add(l6);
                        break;
                    case 8:
                        Line l8 = new Line();
                        l8.X1 = (X1 - Left) * 48 + 24;
                        l8.Y1 = (Y1 - Top)  * 48 + 24;
                        l8.X2 = (X2 - Left) * 48 + 24;
                        l8.Y2 = (Y2 - Top)  * 48 + 24;
                        l8.StrokeThickness = bold; 
                        l8.Stroke = cValue; 
                        l8.HorizontalAlignment = HorizontalAlignment.Left;
                        l8.VerticalAlignment = VerticalAlignment.Top;
                        l8.StrokeStartLineCap = PenLineCap.Round;
                        l8.StrokeEndLineCap = PenLineCap.Triangle;

                        gdShapes.Children.Add(l8);

                        Canvas c81 = new Canvas();
                        c81.Width = 48;
                        c81.Height = 48;
                        // The arrowhead's canvas covers the end cell, so its centre (24, 24) is
                        // the end point of the line.
                        c81.Margin = new Thickness((X2 - Left) * 48, (Y2 - Top) * 48, 0, 0);
                        c81.HorizontalAlignment = HorizontalAlignment.Left;
                        c81.VerticalAlignment = VerticalAlignment.Top;
                        gdShapes.Children.Add(c81);

                        Polyline p81 = new Polyline();
                        p81.StrokeThickness = bold;
                        p81.Stroke          = cValue;
                        p81.HorizontalAlignment = HorizontalAlignment.Left;
                        p81.VerticalAlignment = VerticalAlignment.Top;
                        p81.StrokeStartLineCap = PenLineCap.Round;
                        p81.StrokeEndLineCap = PenLineCap.Round;
                        p81.Margin = new Thickness(0);
                        // The head is a V with its tip at the centre and arms reaching bold units
                        // down and outwards; bold 12 gives (12, 36), (24, 24), (36, 36).
                        // Unrotated, it points up.
                        p81.Points.Add(new Point(24-bold, 24+bold));
                        p81.Points.Add(new Point(24, 24));
                        p81.Points.Add(new Point(24+bold, 24+bold));
                        c81.Children.Add(p81);

                        // Degree_Get reads cur1 and cur2 directly, not this method's parameters.
                        double degree = Degree_Get();
                        // 回転の中心位置 
                        c81.RenderTransformOrigin = new Point(0.5, 0.5); 
                        // 回転情報を入れるTransformGroupを作成する 
                        TransformGroup myTransformGroup = new TransformGroup(); 
                        // 回転情報を作成する
                        myTransformGroup.Children.Add(new RotateTransform(degree)); 
                        // 矢印に回転情報を適用する 
                        c81.RenderTransform = myTransformGroup; 
                        break;
                    case 10:
                        Rectangle r = new Rectangle();
                        // Rectangle and ellipse run from the first cell centre to the last one,
                        // plus the stroke width, centred in the Grid. For example, 3 × 2 cells
                        // (144 × 96) with bold 12 gives 108 × 60.
                        r.Width  = gdShapes.Width - 48 + bold;
                        r.Height = gdShapes.Height - 48 + bold;
                        r.StrokeThickness = bold; 
                        r.Stroke = cValue; 
                        r.HorizontalAlignment = HorizontalAlignment.Center;
                        r.VerticalAlignment = VerticalAlignment.Center;
                        r.StrokeStartLineCap = PenLineCap.Round;
                        r.StrokeEndLineCap = PenLineCap.Round;
                        // bold / 4 is integer division, so 12 gives a corner radius of 3.
                        r.RadiusX = bold/4;
                        r.RadiusY = bold/4;

                        gdShapes.Children.Add(r);
                        break;
                    case 12:
                        Ellipse e = new Ellipse();
                        e.Width  = gdShapes.Width - 48 + bold;
                        e.Height = gdShapes.Height - 48 + bold;
                        e.StrokeThickness = bold; 
                        e.Stroke = cValue; 
                        e.HorizontalAlignment = HorizontalAlignment.Center;
                        e.VerticalAlignment = VerticalAlignment.Center;
                        e.StrokeStartLineCap = PenLineCap.Round;
                        e.StrokeEndLineCap = PenLineCap.Round;

                        gdShapes.Children.Add(e);
                        break;
                }
                // Unlike the line tools, the shape preview replaces whatever CV_Tmp already holds.
                CV_Tmp.Children.Clear();
                CV_Tmp.Children.Add(gdShapes);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
        // 図形追加
        // 図形アイコン移動
        private void Shapes_Move(int opFlag, double X1, double Y1, double X2, double Y2) {
            // 描画中の図形が無ければ何もしない
            if (CV_Tmp.Children.Count < 1) {
                return;
            }
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // Width and colour are read again on every call, so CB_Shapes_SelectionChanged can
                // use this method to restyle a shape that is open in the panel.
                int bold = int.Parse(((TextBlock)((Grid)CBShapesBold.SelectedItem).Children[1]).Text);
                Brush cValue = ((Grid)CB_ShapesCol.SelectedItem).Background;

                Grid gdShapes = (Grid)CV_Tmp.Children[0];
                gdShapes.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdShapes.Width = X * 48;
                gdShapes.Height = Y * 48;
                // 線の移動先。大きさは赤枠を対象にする
                switch (opFlag) {
                    case 6:
                        Line l6 = (Line)gdShapes.Children[0];
                        l6.X1 = (X1 - Left) * 48 + 24;
                        l6.Y1 = (Y1 - Top)  * 48 + 24;
                        l6.X2 = (X2 - Left) * 48 + 24;
                        l6.Y2 = (Y2 - Top)  * 48 + 24;
                        l6.StrokeThickness = bold; 
                        l6.Stroke = cValue; 
                        break;
                    case 8:
                        Line l8 = (Line)gdShapes.Children[0];
                        l8.X1 = (X1 - Left) * 48 + 24;
                        l8.Y1 = (Y1 - Top)  * 48 + 24;
                        l8.X2 = (X2 - Left) * 48 + 24;
                        l8.Y2 = (Y2 - Top)  * 48 + 24;
                        l8.StrokeThickness = bold; 
                        l8.Stroke = cValue; 

                        Canvas c81 = (Canvas)gdShapes.Children[1];
                        c81.Margin = new Thickness((X2 - Left) * 48, (Y2 - Top) * 48, 0, 0);
                        c81.HorizontalAlignment = HorizontalAlignment.Left;
                        c81.VerticalAlignment = VerticalAlignment.Top;

                        Polyline p81 = (Polyline)c81.Children[0];
                        p81.StrokeThickness = bold; 
                        p81.Stroke = cValue;
                        // The points are rebuilt because the width, and with it the arm length,
                        // may have changed.
                        p81.Points.Clear();
                        p81.Points.Add(new Point(24-bold, 24+bold));
                        p81.Points.Add(new Point(24, 24));
                        p81.Points.Add(new Point(24+bold, 24+bold));

                        double degree = Degree_Get();
                        // 回転の中心位置 
                        c81.RenderTransformOrigin = new Point(0.5, 0.5); 
                        // 回転情報を入れるTransformGroupを作成する 
                        TransformGroup t81 = new TransformGroup(); 
                        // 回転情報を作成する
                        t81.Children.Add(new RotateTransform(degree)); 
                        // 矢印に回転情報を適用する 
                        c81.RenderTransform = t81; 
                        break;
                    case 10:
                        Rectangle r = (Rectangle)gdShapes.Children[0];
                        r.Width  = gdShapes.Width - 48 + bold;
                        r.Height = gdShapes.Height - 48 + bold;
                        r.StrokeThickness = bold; 
                        r.Stroke = cValue; 
                        r.RadiusX = bold/4;
                        r.RadiusY = bold/4;
                        break;
                    case 12:
                        Ellipse e = (Ellipse)gdShapes.Children[0];
                        e.Width = gdShapes.Width - 48 + bold;
                        e.Height = gdShapes.Height - 48 + bold;
                        e.StrokeThickness = bold; 
                        e.Stroke = cValue; 
                        break;
                }
                TB_Unit_Set(X2 + 1, Y2 + 1, X, Y);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }

        // 図形描画のコンボ変更用
        private void CB_Shapes_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // プルダウンリストの作成時とかにシカトされる様に処理を入れる
            if (start_Flag == 1) {
                // Window_Loaded sets the combos' first selections while start_Flag is 1, so those
                // early changes do nothing here.
                return;
            }
            // 図形選択時、表示中なら図形を移動、リサイズして色を更新
            if (tImg.Tag.ToString().Substring(0, 6) == "__0006" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0008" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0010" ||
                tImg.Tag.ToString().Substring(0, 6) == "__0012") {
                    Shapes_Move(int.Parse(tImg.Tag.ToString().Substring(2, 4)), cur1.X, cur1.Y, cur2.X, cur2.Y);
            }
        }
        
        // 図形描画Goボタン処理
        private void BU_ShapesGo_Click(object sender, RoutedEventArgs e) {
            Disp_Capt();
            Panel_Change(0);
            Cur_Reset();
        }

        // 矢印の向きを取得_上=0,左=270,下=180,右=90
        private double Degree_Get() {
            // Turns the difference between the cells into a clockwise angle from straight up, the
            // rotation that the up-pointing arrowhead needs. angle is the slope from the
            // horizontal in degrees. Two right and two down gives 45, so 90 + 45 = 135. Equal
            // cells give 0.
            int X = (int)(cur2.X - cur1.X);
            int Y = (int)(cur2.Y - cur1.Y);

            double angle = 0;
            if (X != 0) {
                angle = Math.Atan2(Math.Abs(Y), Math.Abs(X)) * 180 / Math.PI;
            }
            
            double degree = 0;
            // 上
            if (X == 0 && Y < 0) {
                degree = 0 + 0;
            }
            // 左
            if (X < 0 && Y < 0) {
                degree = 270 + angle;
            }
            if (X < 0 && Y == 0) {
                degree = 270 + 0;
            }
            if (X < 0 && 0 < Y) {
                degree = 270 - angle;
            }
            // 下
            if (X == 0 && 0 < Y) {
                degree = 180 + 0;
            }
            // 右
            if (0 < X && 0 < Y) {
                degree = 90 + angle;
            }
            if (0 < X && Y == 0) {
                degree = 90 + 0;
            }
            if (0 < X && Y < 0) {
                degree = 90 - angle;
            }
            return degree;
        }
        
        // カラーツールパレット

        // 範囲を着色 _ レイアウトを作るだけ
        private void ColFill_Add(double X1, double Y1, double X2, double Y2) {
            // Builds a Grid over the dragged cells filled with the colour at pixel (1, 1) of the
            // selected icon, the same sampling that ColLst_Set uses.
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;
                              
                // 始点終点の変更を反映するための枠
                Grid gdColBase = new Grid();
                gdColBase.Tag = tImg.Tag.ToString();
                gdColBase.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdColBase.Width = X * 48;
                gdColBase.Height = Y * 48;
                gdColBase.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdColBase.VerticalAlignment = System.Windows.VerticalAlignment.Top;

                // 選択したアイコンの座標(1,1)の色で塗る
                var sb = new FormatConvertedBitmap(new CroppedBitmap((BitmapSource)tImg.Source, new Int32Rect( 1, 1, 1, 1)), PixelFormats.Bgra32, null, 0);
                byte[] pixels = new byte[4];
                sb.CopyPixels(pixels, 4, 0);
                // Bgra32 bytes come in the order blue, green, red, alpha, which is why the indexes
                // run backwards.
                Color col = Color.FromArgb(pixels[3], pixels[2], pixels[1], pixels[0]);
                gdColBase.Background = new SolidColorBrush(col);

                CV_Tmp.Children.Add(gdColBase);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
        // 範囲を着色 _ 移動
        private void ColFill_Move(double X1, double Y1, double X2, double Y2) {
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズを取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // Resizes the fill Grid that ColFill_Add created at CV_Tmp.Children[0].
                Grid gdColBase = (Grid)CV_Tmp.Children[0];
                gdColBase.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdColBase.Width = X * 48;
                gdColBase.Height = Y * 48;

                TB_Unit_Set(X2 + 1, Y2 + 1, X, Y);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
        // 選択範囲を左右反転、上下反転、90度回転
        private void Selection_Effect(int opFlag) {
            // 選択範囲が無ければ何もしない
            if (CV_Tmp.Children.Count < 1) {
                return;
            }
            try {
                // 選択範囲のサイズを取得
                Grid gdSelection = (Grid)CV_Tmp.Children[0];

                // 決定後の枠を消しておく
                gdSelection.Background = new SolidColorBrush(Colors.Transparent);

                // Turning requires a square selection or even counts on both sides, so 3 × 3 and 4
                // × 2 pass while 3 × 2 is refused. With even counts, the turned area still lines
                // up with whole cells.
                if (opFlag == 6) {
                    double  w1 = Math.Floor(gdSelection.Width / 48 / 2) * 2 * 48;
                    double  h1 = Math.Floor(gdSelection.Height / 48 / 2) * 2 * 48;

                    int     ch = 0;
                    if (gdSelection.Width != w1 || gdSelection.Height != h1) {
                        ch = 1;
                        if (gdSelection.Width == gdSelection.Height) {
                            ch = 0;
                        }
                    }
                    if (ch > 0) {
                        MessageBox.Show("回転は、縦、横が同じマス数か、偶数x偶数のマスで選択してください", this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                Mouse.OverrideCursor = Cursors.Wait;

                // 設定
                Image img = new Image() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Stretch = Stretch.Fill };
                // The edit copies the whole picture from IMG0 and shifts it by minus the
                // selection's offset, so the clip shows only the selected part.
                img.Source = IMG0.Source;
                img.Width = IMG0.Width;
                img.Height = IMG0.Height;
                img.Margin = new Thickness(-gdSelection.Margin.Left, -gdSelection.Margin.Top, 0, 0);
                
                // 画像専用のサイズの組み立て。編集後を選択サイズに納まる様にする
                Canvas gdEdit = new Canvas();
                gdEdit.Width  = gdSelection.Width;
                gdEdit.Height = gdSelection.Height;
                gdEdit.HorizontalAlignment = HorizontalAlignment.Left;
                gdEdit.VerticalAlignment = VerticalAlignment.Top;
                gdEdit.Children.Add(img);
                gdEdit.Clip = new RectangleGeometry() { Rect = new Rect(0, 0, gdSelection.Width, gdSelection.Height) };
                gdEdit.Margin = new Thickness(gdSelection.Margin.Left, gdSelection.Margin.Top, 0, 0);

                // Flips and the turn happen about the centre of the selected area, so the result
                // stays where the selection was.
                gdEdit.RenderTransformOrigin = new Point(0.5, 0.5); 
                TransformGroup myTransformGroup = new TransformGroup();

                switch (opFlag) {
                    case 4:
                        // 左右
                        myTransformGroup.Children.Add(new ScaleTransform(-1,  1));
                        gdEdit.RenderTransform = myTransformGroup; 
                        CV_Tmp.Children.Add(gdEdit);
                        break;
                    case 5:
                        // 上下
                        myTransformGroup.Children.Add(new ScaleTransform( 1, -1));
                        gdEdit.RenderTransform = myTransformGroup; 
                        CV_Tmp.Children.Add(gdEdit);
                        break;
                    case 6:
                        // 90度回転
                        myTransformGroup.Children.Add(new RotateTransform(90)); 
                        gdEdit.RenderTransform = myTransformGroup;
                        CV_Tmp.Children.Add(gdEdit);
                        break;
                }
                // The transformed copy is placed over the picture and committed 100 ms later.
                Delay_Disp_Capt();

                // 後始末(赤枠消す)
                cur1.X = -1;
                // The drag ends without Cur_Reset, which would clear CV_Tmp before the delayed
                // capture runs.
                cur1.Y = -1;
                cur2.X = -1;
                cur2.Y = -1;
            } catch {
                CV_Tmp.Children.Clear();
            }
            // Restores the arrow pointer after both success and failure; the refused turn returns
            // earlier, before the wait pointer is set.
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        // カラートーン _ ボタン押下
        private void BU_ColorToneGo_Click(object sender, RoutedEventArgs e) {
            Button clickedButton = (Button)sender;
            // The button's caption names the channel. ColorTone_Change runs synchronously up to
            // its await, so the picture has already changed and the capture is scheduled when the
            // panel closes.
            ColorTone_Change(clickedButton.Content.ToString(), cur1.X, cur1.Y, cur2.X, cur2.Y);
            Panel_Change(0);
        }
        // 指定範囲の色変換
        private async void ColorTone_Change(string channel, double X1, double Y1, double X2, double Y2) {
            // 選択範囲が無ければ何もしない
            if (CV_Tmp.Children.Count < 1) {
                return;
            }
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズを取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                Mouse.OverrideCursor = Cursors.Wait;

                // The change is made on IMG0's bitmap, the last committed picture, not on the live
                // canvas.
                BitmapSource bS = (BitmapSource)IMG0.Source;
                System.Drawing.Bitmap  bmp     = Bitmap_Conv(bS);
                // 長すぎる式の回避
                double  X18     = Left * 48 * Math.Round(bS.DpiX, MidpointRounding.AwayFromZero)/96;
                // The selection in the picture's own pixels. Cells (2, 1) to (4, 2) cover x 96–240
                // and y 48–144 of a 96 dpi capture, at any screen dpi.
                double  Y18     = Top * 48 * Math.Round(bS.DpiY, MidpointRounding.AwayFromZero)/96;
                double  X28     = X18 + (X * 48 * Math.Round(bS.DpiX, MidpointRounding.AwayFromZero)/96);
                double  Y28     = Y18 + (Y * 48 * Math.Round(bS.DpiY, MidpointRounding.AwayFromZero)/96);
                // 範囲内のピクセルを変換
                for (int i = (int)Y18; i < (int)Y28; i++) {
                    for (int j = (int)X18; j < (int)X28; j++) {
                        // For each pixel in the selected rectangle, the chosen channel is set to
                        // 255 and the others are kept, so gray 100, 100, 100 becomes 255, 100, 100
                        // for red. An unknown caption leaves the colours unchanged. The
                        // three-argument FromArgb writes alpha 255.
                        System.Drawing.Color pixelColor = bmp.GetPixel(j, i);
                        int R = pixelColor.R;
                        int G = pixelColor.G;
                        int B = pixelColor.B;
                        switch (channel) {
                            case "赤系":
                                R = 255;
                                break;
                            case "緑系":
                                G = 255;
                                break;
                            case "青系":
                                B = 255;
                                break;
                        }
                        if (pixelColor != System.Drawing.Color.Transparent) {
                            bmp.SetPixel(j, i, System.Drawing.Color.FromArgb(R, G, B));
                        }
                    }
                }
                IMG0.Source = BitmapSource_Conv(bmp);
                IMG0.Stretch = Stretch.Fill;
                bmp.Dispose();
                CV_Tmp.Children.Clear();
                Delay_Disp_Capt();

                await Task.Delay(1);
                IMG0.Stretch = Stretch.None;
            } catch {
                CV_Tmp.Children.Clear();
            }
            Mouse.OverrideCursor = Cursors.Arrow;
        }
        
        // BitmapSource型 → Bitmap型に変換(カラートーン用)
        private System.Drawing.Bitmap Bitmap_Conv(BitmapSource bs) 
        {
            // Copies the source's bytes unchanged into a premultiplied 32bpp ARGB bitmap, which
            // has the same layout as the Pbgra32 renders that Disp_Capt produces.
            var bmp = new System.Drawing.Bitmap(bs.PixelWidth, bs.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var bd = bmp.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            bs.CopyPixels(System.Windows.Int32Rect.Empty, bd.Scan0, bd.Height * bd.Stride, bd.Stride);
            bmp.UnlockBits(bd);
            return bmp;
        }
        
        // Bitmap型 → BitmapSource型に変換(カラートーン用)
        private BitmapSource BitmapSource_Conv(System.Drawing.Bitmap b) {
            // WPF copies the GDI bitmap into the BitmapSource. The handle is freed in finally, so
            // it is released even when that copy fails.
            IntPtr ip = b.GetHbitmap();
            try {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            } finally {
                DeleteObject(ip);
            }
        }

        // テキスト入力
        // テキスト入力 _ レイアウトを作るだけ
        private void TextInput_Add() {
            // Builds the text preview as a Grid holding one TextBlock. TextInput_Set fills in the
            // text and style, and tb_LayoutUpdate positions it once its size is known.
            Grid gdText = new Grid();
            gdText.Tag = tImg.Tag.ToString();
            gdText.HorizontalAlignment = HorizontalAlignment.Left;
            gdText.VerticalAlignment = VerticalAlignment.Top;
            TextBlock tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.VerticalAlignment = VerticalAlignment.Center;
            gdText.Children.Add(tb);
            CV_Tmp.Children.Add(gdText);
            // LayoutUpdated fires after any layout pass in the window, so the handler checks
            // CV_Tmp again each time. Both handlers are removed when the TextBlock unloads.
            tb.LayoutUpdated += new EventHandler(tb_LayoutUpdate);
            tb.Unloaded += new RoutedEventHandler(tb_Unloaded);
            
            TextInput_Set();

            // テキストボックスにフォーカスを設定
            TX_Text.Focus();
            // 末尾で固定
            TX_Text.SelectionStart = TX_Text.Text.Length;
        }
        
        // テキストの大きさが確定したらグリッドの位置を再設定
        private void tb_LayoutUpdate(object sender, EventArgs e) {
            // The preview may already be gone when a layout pass runs, so both child counts are
            // checked.
            if (CV_Tmp.Children.Count == 0) {
                return;
            }
            Grid gdText = (Grid)CV_Tmp.Children[0];
            if (gdText.Children.Count == 0) {
                return;
            }
            TextBlock tb = (TextBlock)gdText.Children[0];
            string[]  pW = BU_TextGo.Tag.ToString().Split(',');
            // Centres the text on the clicked cell. A text 100 × 30 at cell (2, 3) goes to (96 −
            // 26, 144 + 9), which is (70, 153).
            gdText.Margin = new Thickness(int.Parse(pW[0]) * 48 - (tb.ActualWidth - 48) / 2, int.Parse(pW[1]) * 48 - (tb.ActualHeight - 48) / 2, 0, 0);
        }
        private void tb_Unloaded(object sender, RoutedEventArgs e) {
            TextBlock tb = (TextBlock)sender;
            // Removing with a new delegate works because delegates to the same method on the same
            // instance compare equal.
            tb.LayoutUpdated -= new EventHandler(tb_LayoutUpdate);
            tb.Unloaded -= new RoutedEventHandler(tb_Unloaded);
        }

        // テキスト入力 _ 文字入力欄
        private void TX_Text_TextChanged(object sender, TextChangedEventArgs e) {
            TextInput_Set();
        }
        // テキスト入力 _ 入力フォントプルダウン
        private void CB_FontFam_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            TextInput_Set();
        }
        // テキスト入力 _ 入力フォントサイズスライダー
        private void SL_FontSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            TextInput_Set();
            // The label shows the slider value truncated, so 23.7 appears as 23.
            TB_FontSize.Text = "フォントサイズ (" + ((int)SL_FontSize.Value).ToString() + ")";
        }
        // テキスト入力 _ 入力フォント色プルダウン
        private void CB_FontCol_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            TextInput_Set();
        }
        // テキスト入力 _ 背景色プルダウン
        private void CB_BackCol_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            TextInput_Set();
        }
        // テキスト入力 _ 文字設定
        private void TextInput_Set() {
            // Every text, font, size and colour control calls this method. It does nothing until a
            // text preview exists, and it reads that preview from CV_Tmp.Children[0].
            if (CV_Tmp.Children.Count == 0) {
                return;
            }
            TextBlock tb = (TextBlock)((Grid)CV_Tmp.Children[0]).Children[0];
            tb.Text = TX_Text.Text;
            tb.FontFamily = new FontFamily(CB_FontFam.SelectedItem.ToString());
            tb.FontSize = SL_FontSize.Value;

            tb.Foreground = ((Grid)CB_FontCol.SelectedItem).Background;
            // The last back-colour item is the Transparent entry, which has no Background, so it
            // is recognised by its index.
            if (CB_BackCol.SelectedIndex == CB_BackCol.Items.Count - 1) {
                tb.Background = new SolidColorBrush(Colors.Transparent);
            } else {
                tb.Background = ((Grid)CB_BackCol.SelectedItem).Background;
            }
        }

        // テキスト入力GO
        private void BU_TextGo_Click(object sender, RoutedEventArgs e) {
            // Captures before Panel_Change(0) clears the preview.
            Disp_Capt();
            Panel_Change(0);
        }

        // 選択範囲をコピー
        private void Selection_Copy(double X1, double Y1, double X2, double Y2) {
            // コピー対象なのでチェック
            if (CV_Tmp.Children.Count < 1) {
                return;
            }
            try {
                ((Grid)CV_Tmp.Children[0]).Background = new SolidColorBrush(Colors.Transparent);
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                // After the shading is cleared, CV0 is rendered at device resolution and the
                // selected cells are cropped. Cells 1–2 by 0–1 at 120 dpi give the crop (60, 0,
                // 120, 120).
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)(CV0.Width * dpiX / 96), (int)(CV0.Height * dpiY / 96), dpiX, dpiY, PixelFormats.Pbgra32);
                rtb.Render(CV0);
                Int32Rect targetRect = new Int32Rect((int)(Left * 48 * dpiX / 96), (int)(Top * 48 * dpiY / 96), (int)(X * 48 * dpiX / 96), (int)(Y * 48 * dpiY / 96));
                Clipboard.SetImage(new CroppedBitmap(rtb, targetRect));
                // Changing the icon fires LV0_SelectionChanged, whose Cur_Reset ends the drag and
                // removes the selection.
                LV0.SelectedIndex = 31; // コピー後は選択アイコンを切り替える
            } catch {
                CV_Tmp.Children.Clear();
            }
        }

        // ファイルからの貼り付け
        private BitmapImage FileImage_Get() {
            // ファイル指定のためのダイアログを開く
            var strFilter = "ファイル(*.png,*.jpg,*.jpeg,*.bmp,*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PDF(*.pdf)|*.pdf|PNG(*.png)|*.png|JPEG(*.jpg)|*.jpg|JPEG(*.jpeg)|*.jpeg|BITMAP(*.bmp)|*.bmp|GIF(*.gif)|*.gif|すべてのファイル(*.*)|*.*";
            var openDlg = new OpenFileDialog();
            // The dialog starts in the user's Pictures folder, with common image types as the
            // first filter.
            openDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            openDlg.Filter = strFilter;
            if (openDlg.ShowDialog() == false) {
                return null;
            }
            var bmp = new BitmapImage();
            var stream = File.OpenRead(openDlg.FileName);
            try {
                bmp.BeginInit();
                // OnLoad finishes decoding inside EndInit, so the stream can be closed in finally.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
            } catch {
                // A file that cannot be decoded, such as a PDF, returns null like a cancel.
                MessageBox.Show("画像を読み込めません", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            } finally {
                stream.Close();
            }
            return bmp;
        }

        // クリップボードからの貼り付け
        private BitmapSource ClipBoardImage_Get() {
            // クリップボードに何も入っていない場合null
            // 画像データがあればクリップボードから取得
            // Bgr32に変換しないと、色の深さ指定エラー
            BitmapSource bSS;
            bSS = Clipboard.GetImage();
            if (bSS == null) {
                MessageBox.Show("クリップボードに画像がありません", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // Bgr32 has no alpha channel, so any transparency in the clipboard image is discarded.
            bSS = new FormatConvertedBitmap(bSS, PixelFormats.Bgr32, null, 0);
            return bSS;
        }

        // 画像の貼り付け
        private async void Paste_Add(BitmapSource bmpImage, double X1, double Y1, double X2, double Y2) {
            // 開始位置。左上を起点にする
            try {
                // X and Y become the top-left cell. W and H start as cell counts and become sizes
                // in units below.
                double  X = X1;
                if (X2 < X1) {
                    X = X2;
                }
                double  Y = Y1;
                if (Y2 < Y1) {
                    Y = Y2;
                }

                // 選択サイズをドット座標で取得 _ 通常
                double W = (Math.Abs(X2 - X1)) + 1;
                double H = (Math.Abs(Y2 - Y1)) + 1;

                // 貼付けの後にズレているので、遅延させて
                await Task.Delay(1);

                // 1マスだけ選択した場合
                if (X1 == X2 && Y1 == Y2) {
                    // アイコンサイズなら、元の大きさで貼り付け
                    if (bmpImage.Width == 48 && bmpImage.Height == 48) {
                        // A single-cell target with a 48 × 48 image pastes at icon size without
                        // asking. Width is in units, so a 48-pixel image at 96 dpi qualifies.
                        W = 48;
                        H = 48;
                    // 48以外の画像の場合は確認ダイアログを開く
                    } else {
                        if (MessageBox.Show("アイコンサイズで貼り付けますか?\n\n\u3000[はい]...アイコンとして貼り付け\n\u3000[いいえ]...画像本来のサイズで貼り付け", "貼り付け", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                            W = 48;
                            H = 48;
                        } else {
                            // Keeping the image's own size lets it extend beyond the one cell.
                            W = bmpImage.Width;
                            H = bmpImage.Height;
                        }
                    }
                } else {
                    // A target of several cells is filled, with the image scaled uniformly inside
                    // it; 3 × 2 cells gives 144 × 96.
                    W = W * 48;
                    H = H * 48;
                }
                // Paste_Add_Sub replaces what CV_Tmp holds, and the capture follows 100 ms later.
                // The drag ends without Cur_Reset, so the pasted image is still there when the
                // capture runs.
                Paste_Add_Sub(bmpImage, X, Y, W, H);
                Delay_Disp_Capt();
                cur1.X = -1;
                cur1.Y = -1;
                cur2.X = -1;
                cur2.Y = -1;
                dlg_Flag = 0;
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
        private void Paste_Add_Sub(BitmapSource bmpImage, double X, double Y, double W, double H) {
            // 表示サイズ設定

            Image pImg = new Image() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Stretch = Stretch.Uniform };
            pImg.Source = bmpImage;
            pImg.Width = W;
            pImg.Height = H;
            pImg.Stretch = Stretch.Uniform;
            pImg.HorizontalAlignment = HorizontalAlignment.Center;
            pImg.VerticalAlignment = VerticalAlignment.Center;
            pImg.Margin = new Thickness(0);
            // Inside a Canvas a child sits at its Canvas position, (0, 0) here, so the scaled
            // image starts at the target's top-left corner.
            Canvas gdPaste = new Canvas();
            gdPaste.Width = W;
            gdPaste.Height = H;
            gdPaste.HorizontalAlignment = HorizontalAlignment.Left;
            gdPaste.VerticalAlignment = VerticalAlignment.Top;
            gdPaste.Margin = new Thickness(X * 48, Y * 48, 0, 0);
            gdPaste.Children.Add(pImg);
            CV_Tmp.Children.Clear();
            CV_Tmp.Children.Add(gdPaste);
        }
        
        // 番号アイコン _ 追加
        private void RoadNumber_Add(double X, double Y) {
            // Builds a 48 × 48 Grid holding the selected icon with the number text centred over it
            // in bold white. RoadNumber_Set later changes only Children[1], the text.
            Grid gdRoadN = new Grid();
            gdRoadN.Tag = tImg.Name;
            gdRoadN.Margin = new Thickness(X * 48, Y * 48, 0, 0);
            gdRoadN.Width = 48;
            gdRoadN.Height = 48;
            gdRoadN.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            gdRoadN.VerticalAlignment = System.Windows.VerticalAlignment.Top;

            // アイコン(背景)
            Image rIcon = new Image();
            rIcon.Source = tImg.Source;
            rIcon.HorizontalAlignment = HorizontalAlignment.Left;
            rIcon.VerticalAlignment = VerticalAlignment.Top;
            rIcon.Width = tImg.Width;
            rIcon.Height = tImg.Height;

            // テキスト(入力した番号)
            TextBlock rText = new TextBlock();

            // フォント
            rText.FontFamily = this.FontFamily;

            rText.FontSize = 15;
            rText.FontWeight = FontWeights.Bold;
            rText.Foreground = new SolidColorBrush(Colors.White);
            rText.Background = new SolidColorBrush(Colors.Transparent);
            rText.HorizontalAlignment = HorizontalAlignment.Center;
            rText.VerticalAlignment = VerticalAlignment.Center;
            rText.Text = TX_Road.Text;
            gdRoadN.Children.Add(rIcon);
            gdRoadN.Children.Add(rText);
            CV_Tmp.Children.Add(gdRoadN);

            // テキストボックスにフォーカスを設定
            TX_Road.Focus();
            // 末尾で固定
            TX_Road.SelectionStart = TX_Road.Text.Length;
        }
        // テキスト入力 _ 入力欄
        private void TX_Road_TextChanged(object sender, TextChangedEventArgs e) {
           RoadNumber_Set();
        }
        
        // 番号アイコン _ 表示変更
        private void RoadNumber_Set() {
            if (CV_Tmp.Children.Count == 0) {
                return;
            }
            // テキスト(入力した番号)
            TextBlock rText = (TextBlock)((Grid)CV_Tmp.Children[0]).Children[1];
            // Updates the preview as the user types; Children[1] is the TextBlock that
            // RoadNumber_Add added second.
            rText.Text = TX_Road.Text;
       }
        // Goボタン処理
        private void BU_RoadGo_Click(object sender, RoutedEventArgs e) {
            // Captures before Panel_Change(0) clears the preview.
            Disp_Capt();
            Panel_Change(0);
        }

        // アイコン追加
        // 普通にアイコン追加
        private void NormalIcon_Add(double X, double Y) {
            // Copies the list icon's source and size into a new Image at the cell. The caller
            // schedules the capture.
            Image img = new Image();
            img.Tag = tImg.Tag.ToString();
            img.Source = tImg.Source;
            img.HorizontalAlignment = HorizontalAlignment.Left;
            img.VerticalAlignment = VerticalAlignment.Top;
            img.Width = tImg.Width;
            img.Height = tImg.Height;
            img.Margin = new Thickness((X * 48), (Y * 48), 0, 0);
            CV_Tmp.Children.Add(img);
        }
        
        // 画像削除
        private void One_Delete(double X, double Y) {
            try {
                // Covers the cell with a white 48 × 48 Grid; the Delete key handler schedules the
                // capture that records it.
                Grid gdIcon = new Grid();
                gdIcon.Tag = tImg.Tag.ToString();
                gdIcon.Margin = new Thickness(X * 48, Y * 48, 0, 0);
                gdIcon.Width = 48;
                gdIcon.Height = 48;
                gdIcon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdIcon.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                gdIcon.Background = new SolidColorBrush(Colors.White);
                CV_Tmp.Children.Add(gdIcon);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
    
        // 選択範囲枠追加 ... レイアウトを作るだけ
        private void SelectionRect_Add(double X1, double Y1, double X2, double Y2) {
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;
               
                // Replaces the preview with a red Grid of alpha 50 over the cells. The selection
                // tools later read this Grid at CV_Tmp.Children[0].
                Grid gdSelection = new Grid();
                gdSelection.Tag = tImg.Tag.ToString();
                gdSelection.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdSelection.Width = X * 48;
                gdSelection.Height = Y * 48;
                gdSelection.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                gdSelection.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                gdSelection.Background = new SolidColorBrush(Color.FromArgb(50, 255, 0, 0));
                
                CV_Tmp.Children.Clear();
                CV_Tmp.Children.Add(gdSelection);
           } catch {
               CV_Tmp.Children.Clear();
           }
        }
        // 選択範囲枠表示 _ 移動
        private void SelectionRect_Move(double X1, double Y1, double X2, double Y2) {
            // マウス左クリックしてない時は無視
            if (cur1.X == -1 || cur1.Y == -1) {
                return;
            }
            // 選択範囲枠が無ければ何もしない
            if (CV_Tmp.Children.Count < 1) {
                return;
            }
            try {
                // 開始位置。左上を起点にする
                double Left = X1;
                if (X2 < X1) {
                    Left = X2;
                }
                double Top = Y1;
                if (Y2 < Y1) {
                    Top = Y2;
                }

                // 選択サイズをドット座標で取得
                double X = (Math.Abs(X2 - X1)) + 1;
                double Y = (Math.Abs(Y2 - Y1)) + 1;

                Grid gdSelection = (Grid)CV_Tmp.Children[0];
                gdSelection.Margin = new Thickness(Left * 48, Top * 48, 0, 0);
                gdSelection.Width = X * 48;
                gdSelection.Height = Y * 48;

                // A one-cell selection gets alpha 0, so a click without a drag shows no shading; a
                // larger selection gets red with alpha 50.
                if (X1 == X2 && Y1 == Y2) {
                    gdSelection.Background = new SolidColorBrush(Color.FromArgb(0 , 255, 0, 0));
                } else {
                    gdSelection.Background = new SolidColorBrush(Color.FromArgb(50, 255, 0, 0));
                }

                TB_Unit_Set(X2 + 1, Y2 + 1, X, Y);
            } catch {
                CV_Tmp.Children.Clear();
            }
        }
        
        // undo用ファイルをすべて削除
        private void UndoFile_Clear() {
            DirectoryInfo tempDir = new DirectoryInfo(appdataPath);
            // Matches every file in the application-data folder whose name contains "undo", which
            // includes each undo{n}.png that Disp_Capt writes.
            FileInfo[] tempFiles = tempDir.GetFiles("*undo*");
            foreach (FileInfo file in tempFiles) {
		        file.Delete();
            }
        }
    
        // 一定時間後にキャンバスの画像を取得
        private void Delay_Disp_Capt() {
            // 一定時間待ってからキャンバスのコピーを保存する
            DispatcherTimer timer = new DispatcherTimer();
            // Each call creates its own timer that stops on its first tick, so each call produces
            // exactly one Disp_Capt, 100 ms later, on the UI thread.
            timer.Interval = TimeSpan.FromMilliseconds(100.0);
            timer.Start();
            timer.Tick += (sender, args) => {
                timer.Stop();
                Disp_Capt();
            };
        }
        // キャンバスの画像を取得して、undo用に保存する
        private void Disp_Capt() {
            // 初回起動時は影響を与えないようにする。セットサイズ変更用でもキャプったデータが残ると
            // 「さかのぼって取り消し」が「取り消しすぎて起動直後より前」に戻ってしまう
            if (start_Flag == 1) {
                start_Flag = 0;
                return;
            }

            // The count is increased before writing. After an undo, the next capture therefore
            // overwrites the file at oCount + 1, and the steps that were undone are lost.
            oCount = oCount + 1;
            
            // The clip is given in device pixels: 576 × 480 units at 120 dpi gives 720 × 600.
            CV0.Clip = new RectangleGeometry() { Rect = new Rect(0, 0, CV0.Width*dpiX/96, CV0.Height*dpiY/96) };
            // Renders at 96 dpi, one pixel per unit, so every capture has cells of exactly 48
            // pixels at any screen DPI. ColorTone_Change's pixel arithmetic relies on this.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)(CV0.Width), (int)(CV0.Height), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(CV0);

            PngBitmapEncoder pbe = new PngBitmapEncoder();
            pbe.Frames.Add(BitmapFrame.Create(rtb));
            // Captures are numbered undo0.png, undo1.png and so on in the application-data folder.
            string fFile = appdataPath + "\\undo" + oCount.ToString() + ".png";
            try {
                using (FileStream fs = new FileStream(fFile, FileMode.Create, FileAccess.Write)) {
                    pbe.Save(fs);
                }
            } catch {
                // If the file cannot be written, IMG0 and the canvas size are left as they were.
                return;
            }
            //  キャンバスが変わった場合はImageも再作成しないと、すぐ消えてしまう
            IMG0.Width = CV0.Width *dpiX/96;
            IMG0.Height = CV0.Height *dpiY/96;
            // IMG0 takes the render as its source, so the next edit builds on the picture just
            // committed.
            IMG0.Source = rtb;
            // With 96-dpi renders this passes pixels × dpi / 96; 576 pixels at 120 dpi gives 720,
            // which CanvasSize_Adjust turns back into 12 cells of 60 pixels.
            CanvasSize_Adjust(
                rtb.PixelWidth * dpiX / Math.Round(rtb.DpiX, MidpointRounding.AwayFromZero),
                rtb.PixelHeight * dpiY / Math.Round(rtb.DpiY, MidpointRounding.AwayFromZero)
                );
        }

        // 印刷ダイアログを開く
        private void Menu_Print_Click(object sender, RoutedEventArgs e) {
            // ShowDialog blocks until the print window closes, so dlg_Flag stays 1 for the whole
            // time it is open.
            dlg_Flag = 1;
            PrintDialog_Show();
            SV0.Focus();
            dlg_Flag = 0;
        }
        // 印刷ダイアログを開く処理
        private void PrintDialog_Show() {
            WindowPrint dlg = new WindowPrint(this);
            dlg.ShowDialog();
        }
    }
}
