/*
 * Holds the state of one file-browser tab: the path it shows, navigation history, view and sort
 * settings, an optional split path and search state, and a title derived from these. Title is set
 * only in the constructor and in UpdateTitle, so code that later changes Path or the search fields
 * must call UpdateTitle again.
 */
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Files
{
    public sealed class FileTab
    {
        /// <summary>
        /// Each tab gets a new GUID written as 32 hex digits with no dashes.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "新建标签";
        // Path of the folder this tab displays; "" means "此电脑".
        public string Path { get; set; } = "";
        // Sentinel path meaning this tab shows the home dashboard; never a real folder.
        public const string HomeKey = "::home";
        public bool IsHome => Path == HomeKey;
        public List<string> History { get; } = new List<string>();
        public int HistoryIndex { get; set; } = -1;
        public View ViewMode { get; set; } = View.Details;
        public bool SortAscending { get; set; } = true;
        // 右侧分屏显示的目录；空表示没有分屏。
        public string? SplitPath { get; set; }
        // 当前排序的列下标。
        public int SortColumn { get; set; }
        // 这个标签的搜索关键词。
        public string? SearchQuery { get; set; }
        // 这枚标签自身是不是搜索标签（标题带放大镜）。
        public bool IsSearchTab { get; set; }
        public IReadOnlyList<FileEntry>? SearchResults { get; set; }

        public FileTab(string path)
        {
            Path = path;
            UpdateTitle();
        }

        /// <summary>
        /// Order of checks: search tab first, then home, then an empty path, then a name taken from
        /// the path.
        /// </summary>
        public void UpdateTitle()
        {
            if (IsSearchTab) { Title = "🔍 搜索: " + SearchQuery; return; }
            if (IsHome)
            {
                Title = "首页";
                return;
            }
            if (string.IsNullOrEmpty(Path)) { Title = "此电脑"; return; }
            // For example, C:\Data\ trims to C:\Data and gives Data, while C:\ trims to C:, whose
            // file name is empty, so the title falls back to the full path; a non-null DemoTitle
            // replaces the file name.
            var trimmed = Path.TrimEnd('\\', '/');
            var name = PromoData.DemoTitle(Path) ?? System.IO.Path.GetFileName(trimmed);
            Title = string.IsNullOrEmpty(name) ? Path : name;
        }
    }
}
