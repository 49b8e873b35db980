/*
 * Turns JSON messages from a note's web page into window actions and storage writes, and posts
 * load, meta and insert messages back to the page. The constructor subscribes OnReceived to the
 * web view's Received event and Detach removes it, so Detach should run once the bridge is no
 * longer used. OnReceived switches on the message's type field. It either fires one of the public
 * callback fields or calls a private handler that updates the shared TileCustomItem, persists it
 * through NoteStore and answers through _web.Post. The same class serves editor and viewer
 * windows: _editor decides which load payload is sent and whether scroll positions are stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;
using VelteRix.Prototype.UI.Files.Preview;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// JS 消息 ⇄ 窗口动作。回调都是覆盖式的公开字段。
/// </summary>
internal sealed class NoteBridge
{
    private readonly Form _owner;
    private readonly NoteWebView _web;
    /// <summary>
    /// Not readonly because SetItem can swap the note. Every handler reads the field at call time,
    /// so later messages act on the new item.
    /// </summary>
    private TileCustomItem _item;
    private readonly bool _editor;

    /// <summary>
    /// Cleared by the first DoSave. After that, saves no longer add the note to the home tile and
    /// report wasNew as false.
    /// </summary>
    public bool IsNew { get; set; }
    /// <summary>
    /// Callbacks are plain fields, so assigning one replaces any earlier handler. Each is invoked
    /// with ?., so an unset callback is skipped.
    /// </summary>
    public Action CloseRequested;
    public Action EditRequested;
    public Action PinRequested;
    /// <summary>
    /// Receives the page's height field, or 0 when it is missing or does not fit an Int32.
    /// </summary>
    public Action<int> SizeChanged;
    public Action DragRequested;
    public Action<int> NavRequested;
    public Action<bool, bool> Saved;      // 新建, 整张便签已空
    public Action<bool> CompleteRequested; // true=完成 false=取消完成
    public Action MenuOpening;            // 前端弹原生菜单前
    public void SetItem(TileCustomItem item) => _item = item;

    /// <summary>
    /// Shared by all bridges and keyed by ARGB, so the bitmap for each tag color is drawn once and
    /// then reused by every menu.
    /// </summary>
    private static readonly Dictionary<int, Image> _tagDots = new();

    /// <summary>查看器配色：存进便签；传 "" 还原默认。</summary>
    private void SetItemColorFromPage(string key)
    {
        // An empty or null key stores null, which SendLoad turns back into an empty color string.
        _item.ItemColor = string.IsNullOrEmpty(key) ? null : key;
        NoteStore.Persist(_item);
        NoteStore.Log($"viewer color {_item.Id} -> {key ?? "none"}");
    }

    public NoteBridge(Form owner, NoteWebView web, TileCustomItem item, bool editor, bool isNew)
    {
        _owner = owner; _web = web; _item = item; _editor = editor; IsNew = isNew;
        _web.Received += OnReceived;
    }

    public void Detach() => _web.Received -= OnReceived;

    /// <summary>
    /// swap is forwarded only in the viewer payload.
    /// </summary>
    public void SendLoad(bool swap = false)
    {
        var md = NoteStore.ReadMarkdown(_item);
        var meta = new { pinned = _item.IsPinned, tag = _item.Tag ?? "", time = NoteStore.TimeText(_item), color = _item.ItemColor ?? "", done = _item.IsCompleted };
        var title = _item.Title ?? "";
        // The editor payload adds the user's templates and any newer draft. The viewer payload
        // instead adds swap, the saved scroll top and a one-time flash text taken from
        // NoteWindows.
        if (_editor)
        {
            // Every user template gets the same fixed source label.
            var templates = NoteStore.ListTemplates().Select(t => new { name = t.name, source = "我的模板", md = t.md }).ToArray();
            _web.Post(new { type = "load", title, md, meta, baseUrl = NoteStore.BaseUrl(_item), skin = NoteStore.Skin(), templates, missing = NoteStore.MissingVideos(md, _item), draft = NoteStore.DraftIfNewer(_item) });
        }
        else
        {
            _web.Post(new { type = "load", title, md, meta, baseUrl = NoteStore.BaseUrl(_item), skin = NoteStore.Skin(), missing = NoteStore.MissingVideos(md, _item), swap, top = NoteStore.ReadViewTop(_item), flash = NoteWindows.TakeFlash() ?? "" });
        }
        NoteStore.Log($"{(_editor ? "editor" : "viewer")} load {_item.Id} md={md.Length}");
    }

    /// <summary>
    /// dropped holds the file paths delivered with the message and is read only by dropFiles. Any
    /// exception, including malformed JSON, is logged and swallowed, so one bad message does not
    /// escape the event handler.
    /// </summary>
    private void OnReceived(string json, IReadOnlyList<string> dropped)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or non-string type yields an empty string and falls through to the default
            // branch.
            var type = Str(root, "type");
            switch (type)
            {
                case "close":
                    NoteStore.Log($"close {_item.Id}");
                    CloseRequested?.Invoke();
                    break;
                case "edit":
                    NoteStore.Log($"edit {_item.Id}");
                    EditRequested?.Invoke();
                    break;
                case "pin":
                    PinRequested?.Invoke();
                    break;
                case "size":
                    SizeChanged?.Invoke(Int(root, "height"));
                    break;
                case "drag":
                    DragRequested?.Invoke();
                    break;
                case "nav":
                    NavRequested?.Invoke(Int(root, "dir"));
                    break;
                case "open":
                    var href = Str(root, "href");
                    NoteStore.Log($"open {Trim(href, 80)}");
                    OpenHref(href);
                    break;
                case "chip":
                    HandleChip(root);
                    break;
                case "copy":
                    NoteStore.Log($"copy {Str(root, "text").Length} chars");
                    // Clipboard access can throw when the clipboard is busy, so that failure is
                    // logged here instead of reaching the outer catch.
                    try { Clipboard.SetText(Str(root, "text")); }
                    catch (Exception e) { NoteStore.Log("clipboard failed: " + e.Message); }
                    break;
                case "save":
                    DoSave(root);
                    break;
                case "draft":
                    NoteStore.WriteDraft(_item, Str(root, "md"));
                    NoteStore.Log($"draft {_item.Id}");
                    break;
                case "dropDraft":
                    NoteStore.DropDraft(_item);
                    NoteStore.Log($"draft dropped {_item.Id}");
                    break;
                case "setColor":
                    SetItemColorFromPage(Str(root, "key"));
                    break;
                case "pickFile":
                    PickFile(Str(root, "kind"), Str(root, "replace"));
                    break;
                case "complete":
                    CompleteRequested?.Invoke(Bool(root, "done"));
                    break;
                case "toggleCheck":
                    DoToggleCheck(root);
                    break;
                case "preview":
                    // ToLocalPath resolves the page's path against the note. A path that does not
                    // exist only produces the log line.
                    var path = NoteStore.ToLocalPath(Str(root, "path"), _item);
                    NoteStore.Log($"preview {Trim(path, 80)}");
                    if (File.Exists(path)) NotePreview.Show(_owner, path);
                    break;
                case "pickTime":
                    PickTime();
                    break;
                case "scroll":
                    // Only viewer windows remember their scroll position.
                    if (!_editor) NoteStore.WriteViewTop(_item, Int(root, "top"));
                    break;
                case "rename":
                    DoRename(root);
                    break;
                case "saveTemplate":
                    NoteStore.SaveTemplate(Str(root, "name"), Str(root, "md"));
                    break;
                case "screenshot":
                    NoteStore.Log($"screenshot {_item.Id}");
                    // SaveCapture runs later as the capture callback, not inside this handler.
                    Screenshot.ScreenshotManager.StartCaptureForNote(SaveCapture);
                    break;
                case "pasteImage":
                    NoteStore.Log($"pasteImage {_item.Id}");
                    // A null result means nothing was saved, and then no insert is posted.
                    var pasted = NoteStore.SaveDataUrl(_item, Str(root, "dataUrl"), "paste");
                    if (pasted != null) SendInserted("image", pasted, null, "图片");
                    break;
                case "dropFiles":
                    DoDrop(root, dropped);
                    break;
                default:
                    NoteStore.Log($"unknown message {Trim(type, 40)}");
                    break;
            }
        }
        catch (Exception ex) { NoteStore.Log("message failed: " + ex.Message); }
    }

    /// <summary>一次保存假定写成功。</summary>
    private void DoSave(JsonElement root)
    {
        // A blank title becomes the default title string. empty is judged on whitespace, so a note
        // holding only spaces counts as empty for the Saved callback.
        var title = Str(root, "title").Trim();
        var md = Str(root, "md");
        // Captured before IsNew is cleared below, so Saved still learns that this was the first
        // save.
        var wasNew = IsNew;
        var empty = string.IsNullOrWhiteSpace(md);
        var pinned = false;
        var tag = "";
        // Without a meta object, pinned stays false and the tag is left untouched.
        if (root.TryGetProperty("meta", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            pinned = Bool(m, "pinned");
            tag = Str(m, "tag");
        }

        _item.Title = title.Length == 0 ? "未命名" : title;
        _item.IsPinned = pinned;
        // An empty tag keeps the current tag rather than clearing it.
        if (tag.Length > 0) _item.Tag = tag;
        NoteStore.WriteMarkdown(_item, md);
        // The draft is dropped after the markdown is written, so DraftIfNewer does not offer it
        // again on the next editor load.
        NoteStore.DropDraft(_item);
        if (IsNew)
        {
            var home = NoteStore.HomeTile();
            // The Contains check keeps the note from being added twice. With no home tile, the
            // note is only written.
            if (home != null && !home.Config.Items.Contains(_item)) home.Config.Items.Add(_item);
            IsNew = false;
        }
        // Saved fires before Persist. Listeners see the updated item fields before the store write
        // happens.
        Saved?.Invoke(wasNew, empty);
        NoteStore.Log($"save {_item.Id} title={_item.Title.Length} md={md.Length} pinned={pinned}");
        NoteStore.Persist(_item);
    }

    /// <summary>待办点圆：有 detail 文件的改 Markdown，其它改旧的步骤列表。</summary>
    private void DoToggleCheck(JsonElement root)
    {
        // A missing index defaults to -1 and returns at once. A missing or false checked field
        // means unchecking.
        var idx = Int(root, "index", -1);
        var done = Bool(root, "checked");
        if (idx < 0) return;
        // A note with a detail file keeps its checkboxes in markdown. The idx-th box is rewritten,
        // and the file is saved only when ToggleCheck reports a change.
        if (NoteStore.HasDetailFile(_item))
        {
            var md = NoteStore.ReadMarkdown(_item);
            if (NoteStore.ToggleCheck(ref md, idx, done))
                NoteStore.WriteUtf8(NoteStore.FullPath(_item.DetailFile!), md);
            NoteStore.Log($"toggleCheck {_item.Id} #{idx} -> {done}");
        }
        else if (idx < _item.Steps.Count)
        {
            // Legacy path: an idx beyond Steps is ignored. Completion time is stored in UTC and
            // cleared again on uncheck.
            _item.Steps[idx].IsCompleted = done;
            _item.Steps[idx].CompletedAt = done ? DateTime.UtcNow : null;
            NoteStore.Log($"toggleCheck legacy {_item.Id} #{idx} -> {done}");
            NoteStore.Persist(_item);
        }
    }

    private void OpenHref(string href)
    {
        try
        {
            // Only file:, http: and https: links are handled. Any other scheme is ignored without
            // a log line.
            if (href.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                // Trailing backslashes are trimmed. A bare drive such as C: gets its backslash
                // back, because C: alone refers to the current directory on that drive.
                var path = new Uri(href).LocalPath.TrimEnd('\\');
                if (path.Length == 2 && path[1] == ':') path += "\\";
                // Folders open in the app's file manager, and files go to the shell's default
                // handler.
                if (Directory.Exists(path)) FileManager.Open(path);
                else if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                else NoteStore.Log($"open missing {Trim(path, 120)}");
            }
            else if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo(href) { UseShellExecute = true });
            }
        }
        catch (Exception e) { NoteStore.Log("open failed: " + e.Message); }
    }

    /// <summary>
    /// kind selects folder, image/video, or any other file. A non-empty replace is the old media
    /// source to relink instead of inserting a new one.
    /// </summary>
    private void PickFile(string kind, string replace)
    {
        NoteStore.Log($"pickFile {kind}");
        try
        {
            if (kind == "folder")
            {
                using var dlg = new FolderBrowserDialog { Description = "选一个文件夹（只记位置，不复制）", UseDescriptionForTitle = true };
                if (dlg.ShowDialog(_owner) != DialogResult.OK) return;
                var path = dlg.SelectedPath.TrimEnd('\\');
                var label = System.IO.Path.GetFileName(path);
                SendInserted("folder", null, new Uri(path.Length == 2 ? path + "\\" : path).AbsoluteUri, label.Length > 0 ? label : path);
                return;
            }
            if (kind == "image" || kind == "video")
            {
                using var dlg = new OpenFileDialog { Title = kind == "image" ? "选择图片" : "选择视频",
                    Filter = kind == "image" ? "图片|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp" : "视频|*.mp4;*.mov;*.m4v;*.webm;*.mkv;*.avi;*.wmv" };
                if (dlg.ShowDialog(_owner) != DialogResult.OK) return;
                // Images and videos are copied into the note's storage by ImportMedia, videos with
                // the big flag. Folders and plain files are only linked.
                var big = kind == "video";
                var copied = NoteStore.ImportMedia(_item, dlg.FileName, big);
                // With replace set, ApplyRelink rewrites the old source in the detail file. The
                // page hears about it only if that rewrite reports success.
                if (replace.Length > 0) ApplyRelink(replace, copied);
                else SendInserted(kind, copied, null, System.IO.Path.GetFileNameWithoutExtension(dlg.FileName));
                return;
            }
            // Any kind other than folder, image or video ends up here as a plain file link.
            using var d = new OpenFileDialog { Title = "选择文件（只记位置，不复制）", Filter = "所有文件|*.*" };
            if (d.ShowDialog(_owner) != DialogResult.OK) return;
            SendInserted("file", null, new Uri(d.FileName).AbsoluteUri, System.IO.Path.GetFileName(d.FileName));
        }
        catch (Exception e) { NoteStore.Log("pickFile failed: " + e.Message); }
    }

    private void DoDrop(JsonElement root, IReadOnlyList<string> dropped)
    {
        // kinds is matched to dropped by index, and paths beyond the page's list default to file.
        // For example, three paths with one kind entry make the second and third plain file links.
        var kinds = new List<string>();
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var el in items.EnumerateArray()) kinds.Add(Str(el, "kind"));

        for (int i = 0; i < dropped.Count; i++)
        {
            var path = dropped[i];
            var kind = i < kinds.Count ? kinds[i] : "file";
            // Each path has its own try, so one failure does not stop the remaining drops.
            try
            {
                // A directory overrides the page's kind. The forced trailing backslash makes the
                // URI end in a slash.
                if (Directory.Exists(path))
                    SendInserted("folder", null, new Uri(path.TrimEnd('\\') + "\\").AbsoluteUri, System.IO.Path.GetFileName(path.TrimEnd('\\')));
                else if (kind == "image" || kind == "video")
                {
                    var big = kind == "video";
                    var copied = NoteStore.ImportMedia(_item, path, big);
                    SendInserted(kind, copied, null, System.IO.Path.GetFileNameWithoutExtension(path));
                }
                else
                    SendInserted("file", null, new Uri(path).AbsoluteUri, System.IO.Path.GetFileName(path));
                NoteStore.Log($"drop {kind} {Trim(path, 80)}");
            }
            catch (Exception e) { NoteStore.Log("drop failed: " + e.Message); }
        }

        // files holds data-URL payloads read by the page itself. Any entry not marked video is
        // inserted as an image.
        if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in files.EnumerateArray())
            {
                var saved = NoteStore.SaveDataUrl(_item, Str(f, "dataUrl"), "drop");
                if (saved != null) SendInserted(Str(f, "kind") == "video" ? "video" : "image", saved, null, Str(f, "name"));
            }
        }
    }

    private void HandleChip(JsonElement root)
    {
        var kind = Str(root, "kind");
        // The cursor position is read up front, so menus open where the click happened.
        var mouse = Cursor.Position;
        NoteStore.Log($"chip {kind} {_item.Id}");
        // MenuOpening fires before each native menu is shown. PostMeta is handed to PostponeItems,
        // which receives it as a callable for refreshing the chip.
        if (kind == "time") { MenuOpening?.Invoke(); var pi = GeniusWidgetManager.PostponeItems(_item, PostMeta); TodoMenuWindow.ShowAt(pi, mouse.X, mouse.Y); return; }
        if (kind == "tag") { MenuOpening?.Invoke(); TodoMenuWindow.ShowAt(TagMenuItems(), mouse.X, mouse.Y); return; }
        // Pin toggles locally, persists, and pushes back only the meta fields.
        if (kind == "pin")
        {
            _item.IsPinned = !_item.IsPinned;
            NoteStore.Persist(_item);
            NoteStore.Log($"chip pin {_item.Id} -> {_item.IsPinned}");
            PostMeta();
        }
    }

    /// <summary>
    /// Meta carries only pinned, tag and time. Color and done go out only in the load payload.
    /// </summary>
    private void PostMeta() => _web.Post(new { type = "meta", meta = new { pinned = _item.IsPinned, tag = _item.Tag ?? "", time = NoteStore.TimeText(_item) } });

    /// <summary>标签菜单：两个长期标签 + 今日要事设置的预设 + 便签里现有的自定义标签。
    /// 主页/日程提醒这类内部标签不当候选。</summary>
    private List<GeniusMenuItem> TagMenuItems()
    {
        var known = new List<string> { "今日要事", "灵感便签" };
        try
        {
            // Each line of the extra-categories setting contributes the text before its first tab,
            // and blanks and duplicates are skipped. If reading the settings throws, the list
            // keeps whatever categories were added before the failure.
            var extra = GeniusWidgetManager.Instance?.Settings?.TodoExtraCategories ?? "";
            foreach (var line in extra.Split('\n'))
            {
                var cat = line.Split('\t')[0].Trim();
                if (cat.Length > 0 && !known.Contains(cat)) known.Add(cat);
            }
        }
        catch { }

        // Home-tile items that are not events add their tags. An untagged item counts as the
        // default tag.
        var home = NoteStore.HomeTile();
        if (home != null)
            foreach (var it in home.Config.Items.Where(i => !i.IsEvent()))
            {
                var tag = string.IsNullOrEmpty(it.Tag) ? "今日要事" : it.Tag;
                if (!known.Contains(tag) && !IsInternalTag(tag)) known.Add(tag);
            }

        // The same default decides which menu entry is checked.
        var cur = string.IsNullOrEmpty(_item.Tag) ? "今日要事" : _item.Tag;
        return known.Select(name =>
        {
            var palette = TodoCenterWindow.CatPalette;
            var idx = TodoRowPainter.CatIndexOf(name);
            // The double modulo keeps a negative CatIndexOf inside the palette. For example, -1
            // with 8 colors gives (-1 + 8) % 8 = 7.
            return new GeniusMenuItem(name, "", () => SetTag(name))
            { IconImage = TagDot(palette[(idx % palette.Length + palette.Length) % palette.Length]), Checked = name == cur };
        }).ToList();
    }

    /// <summary>
    /// Two names are excluded by substring, so variants containing those words are skipped too. The
    /// other two must match exactly.
    /// </summary>
    private static bool IsInternalTag(string n) => n.Contains("倒数") || n == "主页" || n == "日程提醒" || n.Contains("纪念");

    /// <summary>标签分类的色点图标。</summary>
    private static Image TagDot(Color c)
    {
        // Draws a 10-pixel circle centred in a transparent 16-pixel icon. Cached bitmaps are
        // returned as is and shared.
        if (_tagDots.TryGetValue(c.ToArgb(), out var img)) return img;
        var bmp = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var b = new SolidBrush(c);
            g.FillEllipse(b, 3, 3, 10, 10);
        }
        _tagDots[c.ToArgb()] = bmp;
        return bmp;
    }

    private void SetTag(string tag)
    {
        _item.Tag = tag;
        NoteStore.Persist(_item);
        NoteStore.Log($"chip tag {_item.Id} -> {tag}");
        PostMeta();
    }

    private void DoRename(JsonElement root)
    {
        var title = Str(root, "title").Trim();
        // Uses the same blank-title default as DoSave, but leaves markdown and meta untouched and
        // fires no callback.
        _item.Title = title.Length == 0 ? "未命名" : title;
        NoteStore.Persist(_item);
        NoteStore.Log($"rename {_item.Id} len={_item.Title.Length}");
    }

    private void PickTime()
    {
        NoteStore.Log($"pickTime {_item.Id}");
        // The editor window's callback persists the item and posts only the time field, so the
        // page's other meta values stay as they were.
        new PrireNorEventEditorWindow(_item, _ => { NoteStore.Persist(_item); _web.Post(new { type = "meta", time = NoteStore.TimeText(_item) }); }).Show();
    }

    private void ApplyRelink(string oldSrc, string newSrc)
    {
        if (NoteStore.ReplaceInDetail(_item, oldSrc, newSrc))
            _web.Post(new { type = "relinked", oldSrc, newSrc });
    }

    private void SaveCapture(Bitmap bmp)
    {
        try
        {
            // bmp is disposed in finally whether or not the save succeeds, so the capture source
            // must not use it afterwards.
            var path = NoteStore.SaveBitmapPng(_item, bmp, "shot");
            NoteStore.Log($"screenshot saved {path}");
            SendInserted("image", path, null, "截图");
        }
        catch (Exception ex) { NoteStore.Log("screenshot save failed: " + ex.Message); }
        finally { bmp.Dispose(); }
    }

    /// <summary>
    /// These test entry points call the private handlers directly, without going through a web
    /// message.
    /// </summary>
    internal void RelinkForTest(string oldSrc, string newSrc) => ApplyRelink(oldSrc, newSrc);

    internal void DropForTest(string[] paths, string kind = "file")
    {
        // The kind is wrapped in a one-item list, so only the first path gets it and any other
        // path falls back to file.
        using var doc = JsonDocument.Parse("{\"items\":[{\"kind\":\"" + kind + "\"}]}");
        DoDrop(doc.RootElement, paths);
    }

    internal void CaptureForTest(Bitmap bmp) => SaveCapture(bmp);

    /// <summary>插入类消息的信封。图片给 src，文件/文件夹给 href。</summary>
    private void SendInserted(string kind, string? src, string? href, string name) =>
        _web.Post(new { type = "inserted", kind, src, href, name });

    /// <summary>
    /// These helpers return a default instead of throwing when the element is not an object or the
    /// property is missing or of another type. Bool is true only for a JSON true, and Int succeeds
    /// only for values that fit Int32.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
    private static bool Bool(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
    private static int Int(JsonElement e, string name, int fallback = 0) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : fallback;
    /// <summary>
    /// Used for log lines. With max 80, a longer string keeps its first 80 characters followed by
    /// an ellipsis.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";
}
