using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 双击桌宠弹出的快捷卡片：头像 + 问候语 + 陪伴语（专注 / 计时中显示状态），
/// 底部三个胶囊按钮：打开主页、专注开关、记录待办。点按钮执行后卡片收起。
/// </summary>
internal sealed class GeniusPetCard : Control
{
    private const int CardW = 300, CardH = 132;
    private readonly List<(Rectangle Rect, Action Click)> _hits = new();
    private Point _hover = new(-1, -1);

    public GeniusPetCard()
    {
        DoubleBuffered = true;
        Size = new Size(CardW, CardH);
        BackColor = Color.FromArgb(40, 44, 56);
    }

    /// <summary>在桌宠上方（放不下就下方）弹出卡片，失去焦点即关。</summary>
    public static void ShowNear(Rectangle pet)
    {
        var wa = Screen.FromRectangle(pet).WorkingArea;
        var card = new GeniusPetCard { Dock = DockStyle.Fill };
        var host = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            TopMost = true,
            Size = card.Size,
            BackColor = card.BackColor,
        };
        int x = Math.Clamp(pet.Left + pet.Width / 2 - CardW / 2, wa.Left + 8, wa.Right - CardW - 8);
        int y = pet.Top - CardH - 4 >= wa.Top ? pet.Top - CardH - 4 : Math.Min(pet.Bottom + 4, wa.Bottom - CardH);
        host.Location = new Point(x, y);
        using (var path = GeniusIcons.RoundPath(new RectangleF(0, 0, CardW, CardH), 16)) host.Region = new Region(path);
        host.Controls.Add(card);
        host.Deactivate += (_, _) => host.Close();
        host.Show();
        host.Activate();
    }

    /// <summary>诊断：把卡片画成 PNG（location 是卡片在屏幕上的落点，画面本身与位置无关）。</summary>
    public static void SaveDebugSnapshot(string path, Point location)
    {
        using var card = new GeniusPetCard { Location = location };
        using var bmp = new Bitmap(CardW, CardH, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) card.PaintCard(g);
        bmp.Save(path, ImageFormat.Png);
    }

    protected override void OnPaint(PaintEventArgs e) => PaintCard(e.Graphics);

    private void PaintCard(Graphics g)
    {
        GeniusDraw.PrepareHighQuality(g);
        _hits.Clear();
        var r = new Rectangle(0, 0, CardW - 1, CardH - 1);
        using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, 0, 0, CardW, CardH);
        GeniusDraw.FillSkinGlass(g, r, 16, GeniusSkins.Widgets);

        var avatar = new Rectangle(16, 16, 48, 48);
        using (var glow = new SolidBrush(Color.FromArgb(55, GeniusSkins.AccentColor))) g.FillEllipse(glow, Rectangle.Inflate(avatar, 3, 3));
        var img = TileWindow.GetModernAppIconImage("cat_avatar.png");
        if (img != null)
        {
            using var clip = new GraphicsPath();
            clip.AddEllipse(avatar);
            var st = g.Save();
            g.SetClip(clip);
            g.DrawImage(img, avatar);
            g.Restore(st);
        }
        else GeniusDraw.DrawBadge(g, avatar, GeniusSkins.AccentColor, GeniusSkins.AccentStrongColor, "heart", 12);

        var (greeting, companion) = GeniusPetManager.Greeting();
        using (var title = ZenithFontManager.Create(15f, FontStyle.Bold))
        using (var sub = ZenithFontManager.Create(12f))
        using (var white = new SolidBrush(Color.White))
        using (var muted = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
        using (var left = GeniusDraw.Left(true))
        {
            left.Trimming = StringTrimming.EllipsisCharacter;
            left.FormatFlags |= StringFormatFlags.NoWrap;
            g.DrawString("天天 · " + greeting, title, white, new Rectangle(76, 16, CardW - 92, 24), left);
            g.DrawString(GeniusPetManager.StatusText() ?? companion, sub, muted, new Rectangle(76, 42, CardW - 92, 20), left);
        }

        bool focusing = GeniusPetManager.FocusEndsAt.HasValue;
        var buttons = new (string Text, string Icon, Action Click)[]
        {
            ("主页", "home", () => GeniusPetManager.ShowHomePanel("home")),
            (focusing ? "结束专注" : "专注", "timer", GeniusPetManager.ToggleFocus),
            ("记待办", "plus", () => GeniusPetManager.HomeTile?.PromptAddTodoItem()),
        };
        int bw = (CardW - 32 - 2 * 8) / 3;
        using var bf = ZenithFontManager.Create(12f, FontStyle.Bold);
        using var bt = new SolidBrush(Color.White);
        using var center = GeniusDraw.Center();
        for (int i = 0; i < buttons.Length; i++)
        {
            var b = new Rectangle(16 + i * (bw + 8), CardH - 16 - 34, bw, 34);
            bool hover = b.Contains(_hover);
            using (var path = ZenithGlassRenderer.CreateCapsulePath(b))
            using (var fill = new SolidBrush(i == 1 ? Color.FromArgb(hover ? 230 : 200, GeniusSkins.AccentColor) : Color.FromArgb(hover ? 60 : 34, 255, 255, 255)))
                g.FillPath(fill, path);
            GeniusIcons.Draw(g, buttons[i].Icon, new RectangleF(b.X + 12, b.Y + 11, 12, 12), Color.White, 1.6f);
            g.DrawString(buttons[i].Text, bf, bt, new Rectangle(b.X + 18, b.Y, b.Width - 18, b.Height), center);
            var click = buttons[i].Click;
            _hits.Add((b, click));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _hover = e.Location;
        Cursor = _hits.Any(h => h.Rect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var hit = _hits.FirstOrDefault(h => h.Rect.Contains(e.Location));
        if (hit.Click == null) return;
        FindForm()?.Close();
        hit.Click();
    }
}
