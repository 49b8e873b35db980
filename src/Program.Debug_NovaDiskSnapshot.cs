/*
 * Debug routine that opens the NovaDisk window off screen, walks it through home, tree, selection,
 * treemap and back to home, and saves a PNG of each state into the given folder. The steps depend
 * on order: the tree capture waits for the initial scan, and selection works on the scanned tree.
 * Progress and any exception are written to a timestamped log file in the same folder, and the
 * window is closed in the finally block.
 */
using System.Drawing;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype;

public static partial class Program
{
    /// <summary>
    /// Because this is async void, callers cannot await it, and the surrounding try/catch is what
    /// keeps failures inside the body from escaping.
    /// </summary>
    private static async void RunDebugNovaDiskSnapshotAsync(string dir)
    {
        var logPath = Path.Combine(dir, "snapshot_novadisk.log");
        void Log(string s)
        {
            // Log write errors are swallowed so that logging can never abort the capture sequence.
            try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {s}\r\n"); } catch { }
        }

        UI.NovaDiskWindow? wnd = null;
        try
        {
            Log("open");
            wnd = new UI.NovaDiskWindow();
            wnd.StartPosition = FormStartPosition.Manual;
            wnd.ShowInTaskbar = false;
            wnd.Location = new Point(-4000, -4000);
            wnd.Show();
            wnd.Location = new Point(-4000, -4000);
            // Fixed delays before each capture give the window time to update; they are timing
            // assumptions, not completion signals.
            await System.Threading.Tasks.Task.Delay(1500);

            // 捕获胶囊 home
            using (var bmp = CaptureWindowReal(wnd))
                bmp.Save(Path.Combine(dir, "snapshot_novadisk_home.png"), System.Drawing.Imaging.ImageFormat.Png);
            Log("home saved");

            // 切 TREE 模式 + 开始扫描 (等扫描完 tree 才非空)
            wnd.SwitchToDetailedDiskView("TREE");
            await wnd.StartInitialScanAsync();
            Log("scan done");
            await System.Threading.Tasks.Task.Delay(600);

            // 捕获 TREE(扫描后列表)
            using (var bmp = CaptureWindowReal(wnd))
                bmp.Save(Path.Combine(dir, "snapshot_novadisk_tree.png"), System.Drawing.Imaging.ImageFormat.Png);
            Log("tree saved");

            // 选中第一个可移动项
            wnd.DebugSelectFirstMovable();
            Log("selected");
            await System.Threading.Tasks.Task.Delay(300);
            Log("delay done");
            // Only this capture is given the log callback.
            using (var bmp = CaptureWindowReal(wnd, Log))
                bmp.Save(Path.Combine(dir, "snapshot_novadisk_select.png"), System.Drawing.Imaging.ImageFormat.Png);
            Log("select saved");

            // 切树图模式 + TREEMAP 捕获
            wnd.SwitchToDetailedDiskView("TREEMAP");
            wnd.SwitchToTreemapMode();
            await System.Threading.Tasks.Task.Delay(400);
            using (var bmp = CaptureWindowReal(wnd))
                bmp.Save(Path.Combine(dir, "snapshot_novadisk_treemap.png"), System.Drawing.Imaging.ImageFormat.Png);
            Log("treemap saved");

            // 切回胶囊 home + 捕获
            wnd.SwitchToCapsuleHome();
            await System.Threading.Tasks.Task.Delay(500);
            using (var bmp = CaptureWindowReal(wnd))
                bmp.Save(Path.Combine(dir, "snapshot_novadisk_home2.png"), System.Drawing.Imaging.ImageFormat.Png);
            using (var bmp = new Bitmap(wnd.Width, wnd.Height))
            {
                // DrawToBitmap 画所有控件(显隐无关)
                wnd.DrawToBitmap(bmp, new Rectangle(0, 0, wnd.Width, wnd.Height));
                bmp.Save(Path.Combine(dir, "snapshot_novadisk_home_dtb.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            Log("home2 saved");
        }
        catch (Exception ex) { Log("error " + ex); }
        finally
        {
            // Close is attempted even after an error, and its own exceptions are ignored so that
            // "closed" is still logged.
            try { wnd?.Close(); } catch { }
            Log("closed");
        }
    }
}
