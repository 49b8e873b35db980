/*
 * Builds an in-memory TileConfig filled with sample entries, opens a ModernWorkspaceWindow on it
 * and runs a WinForms message loop. The same config object goes to the window and is read by the
 * state callback, so the console line shows whatever the window has written into IsCollapsed, X
 * and Y. Sample entries come from AddItem for apps, folders and favourites, and from AddTodoItem
 * for to-dos, each stamped with the current time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Demo
{
    /// <summary>
    /// ModernWorkspaceWindow 演示程序
    /// 
    /// 演示：
    /// 1. 折叠状态与位置变化回调
    /// 2. 应用、文件夹、收藏与待办测试项目
    /// </summary>
    public class ModernWorkspaceDemo
    {
        [STAThread]
        public static void RunDemo(string[] args = null)
        {
            // Both calls must come before any window is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            var config = CreateTestConfig();
            // The lambda captures config rather than copying its fields, so each call prints the
            // values current at that moment, not the startup 100,100.
            var window = new ModernWorkspaceWindow(config, () => {
                Console.WriteLine($"状态已更改：折叠={config.IsCollapsed}, 位置=({config.X}, {config.Y})");
            });
            
            window.Show();
            // Run without a form does not end when the window closes; it returns only after
            // Application.Exit or ExitThread is called.
            Application.Run();
        }
        
        private static TileConfig CreateTestConfig()
        {
            var config = new TileConfig
            {
                Title = "ZENITH WORKSPACE",
                Subtitle = "现代化工作台演示",
                Type = TileType.IconBox,
                X = 100,
                Y = 100,
                Width = 960,
                Height = 680,
                IsCollapsed = false,
                Items = new List<TileCustomItem>()
            };
            
            // ★ 添加测试用项目
            AddTestItems(config);
            
            return config;
        }
        
        private static void AddTestItems(TileConfig config)
        {
            // 添加常用程序
            AddItem(config, "记事本", @"C:\Windows\System32\notepad.exe", "应用");
            AddItem(config, "计算器", @"C:\Windows\System32\calc.exe", "应用");
            AddItem(config, "画图", @"C:\Windows\System32\mspaint.exe", "应用");
            
            // 添加文件夹
            AddItem(config, "桌面", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "文件夹");
            AddItem(config, "文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "文件夹");
            AddItem(config, "下载", GetDownloadsFolder(), "文件夹");
            AddItem(config, "图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "文件夹");
            
            // 添加收藏夹
            AddItem(config, "收藏网站", @"C:\Windows\System32\notepad.exe", "收藏");
            AddItem(config, "重要文档", @"C:\Windows\System32\notepad.exe", "收藏");

            // 添加今日要事（待办）
            AddTodoItem(config, "完成项目设计", false);
            AddTodoItem(config, "测试新功能", false);
            AddTodoItem(config, "已完成任务", true);
        }
        
        /// <summary>
        /// IsDirectory is decided by Directory.Exists when the entry is added. The folder entries
        /// get true only if that folder exists, and the .exe paths get false.
        /// </summary>
        private static void AddItem(TileConfig config, string title, string path, string tag = "今日要事")
        {
            config.Items.Add(new TileCustomItem
            {
                Title = title,
                FilePath = path,
                Tag = tag,
                IsDirectory = Directory.Exists(path),
                CreatedAt = DateTime.Now
            });
        }

        /// <summary>待办条目（分类为「今日要事」）</summary>
        private static void AddTodoItem(TileConfig config, string title, bool completed)
        {
            // To-do entries carry no FilePath, and CompletedAt is set only when completed is true,
            // otherwise it stays null.
            config.Items.Add(new TileCustomItem
            {
                Title = title,
                IsCompleted = completed,
                Tag = "今日要事",
                CreatedAt = DateTime.Now,
                CompletedAt = completed ? DateTime.Now : null
            });
        }
        
        private static string GetDownloadsFolder()
        {
            // Environment.SpecialFolder has no Downloads member, so the path is composed from the
            // profile folder plus "Downloads".
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
