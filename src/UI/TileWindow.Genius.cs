/*
 * Paints the home view of the tile window for the non-Breathe skin: a header with the title and
 * four round buttons, a segmented tab strip with count badges, a clock and date block, a "tidy
 * desktop" banner and a row of four shortcut tiles. When IsBreatheSkin is set,
 * DrawGeniusHomeHeader and RenderGeniusHome hand off to their V3 variants instead. While painting,
 * the render methods clear and refill hit-test lists that pair rectangles with command strings, so
 * click handling reads whatever the last paint produced. Each hover state comes from testing a
 * rectangle against _lastHoverPoint. EnsureGeniusHomeSize and ResizeGeniusHome keep the stored
 * size at the fixed home dimensions, keep the position inside the screen's working area and move
 * the native window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 进展版界面（GEN0 对齐）：浅色玻璃卡 + 当前皮肤主色。
/// </summary>
public partial class TileWindow
{
	/// <summary>
	/// Hover highlighting is applied only when interactive is true. Otherwise the header paints as
	/// if nothing were hovered.
	/// </summary>
	private void DrawGeniusHomeHeader(Graphics g, int width, bool interactive)
	{
		if (IsBreatheSkin)
		{
			DrawGeniusHomeHeaderV3(g, width, interactive);
			return;
		}

		g.SmoothingMode = SmoothingMode.AntiAlias;
		// The logo rectangle has zero width, so logo.Right is 16 and the title text starts at
		// x=16.
		Rectangle logo = new(16, 13, 0, 26);
		int leftRight = GeniusHeaderButton(3).X - 8;

		using Font titleFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
		using var fmt = GeniusDraw.Left(true);
		fmt.Trimming = StringTrimming.EllipsisCharacter;
		fmt.FormatFlags |= StringFormatFlags.NoWrap;
		using var titleText = new SolidBrush(Color.White);
		// The title box runs to 8 px left of button 3 and is never narrower than 40 px. A long
		// title is cut with an ellipsis because wrapping is turned off.
		g.DrawString(GeniusHomeTitle, titleFont, titleText,
			new Rectangle(logo.Right, 10, Math.Max(40, leftRight - logo.Right), 32), fmt);

		for (int i = 0; i < 4; i++)
		{
			var r = GeniusHeaderButton(i);
			bool hover = interactive && r.Contains(_lastHoverPoint);
			switch (i)
			{
				// Button 0 shows a close icon in pet mode and an up chevron otherwise.
				case 0: DrawGeniusRoundButton(g, r, GeniusPetManager.IsPetMode ? "close" : "chevron-up", hover); break;
				case 1: DrawGeniusRoundButton(g, r, "dots-h", hover); break;
				case 2: DrawGeniusPlusButton(g, r, hover); break;
				case 3: DrawGeniusHelpButton(g, r, hover); break;
			}
		}
	}

	/// <summary>圆形玻璃按钮，3D 效果：渐变底 + 顶亮边 + 暗边。</summary>
	private static void DrawGeniusRoundButton(Graphics g, Rectangle r, string icon, bool hover)
	{
		// The gradient bounds reach one pixel above and below the ellipse, so the ellipse's edge
		// pixels fall inside the gradient and not on its repeat seam.
		using var fill = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
			Color.FromArgb(hover ? 76 : 40, 255, 255, 255), Color.FromArgb(hover ? 44 : 18, 255, 255, 255), 90f);
		g.FillEllipse(fill, r);
		using var edge = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
			Color.FromArgb(hover ? 200 : 140, 255, 255, 255), Color.FromArgb(hover ? 80 : 40, 255, 255, 255), 90f);
		using var pen = new Pen(edge, 1f);
		g.DrawEllipse(pen, r);
		// The horizontal dots icon is drawn at 11 px and other icons at 9 px, centred in r. For a
		// 26 px button, a 9 px icon starts 8.5 px in.
		float s = icon == "dots-h" ? 11 : 9;
		GeniusIcons.Draw(g, icon, new RectangleF(r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s),
			Color.White, 1.7f);
	}

	/// <summary>球形 + 按钮：主色渐变球面 + 上半球高光 + 白描边。</summary>
	private static void DrawGeniusPlusButton(Graphics g, Rectangle r, bool hover)
	{
		Color accent = GeniusPalette.Accent;
		Color accent2 = GeniusPalette.AccentStrong;
		// 悬停时外圈主色光晕
		if (hover)
		{
			using var haze = new SolidBrush(Color.FromArgb(70, accent));
			g.FillEllipse(haze, Rectangle.Inflate(r, 3, 3));
		}

		// The fill runs at 60° from the accent colour mixed toward white (12%, or 28% on hover) to
		// AccentStrong.
		using var fill = new LinearGradientBrush(new Rectangle(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2),
			GeniusDraw.Mix(accent, Color.White, hover ? 0.28f : 0.12f), accent2, 60f);
		g.FillEllipse(fill, r);
		// 上半球高光 —— 实体感
		using var gloss = new LinearGradientBrush(
			new Rectangle(r.X, r.Y, r.Width, r.Height / 2 + 1),
			Color.FromArgb(90, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
		// The gloss is inset 3 px on each side and 2 px from the top, and covers roughly the upper
		// half of the ball.
		g.FillEllipse(gloss, new Rectangle(r.X + 3, r.Y + 2, r.Width - 6, r.Height / 2));
		using var pen = new Pen(Color.FromArgb(150, 255, 255, 255), 1f);
		g.DrawEllipse(pen, r);
		GeniusIcons.Draw(g, "plus", new RectangleF(r.X + (r.Width - 10) / 2f, r.Y + (r.Height - 10) / 2f, 10, 10),
			Color.White, 2f);
	}

	/// <summary>圆形 ? 按钮（btn-help）：径向亮面 + 主色描边 + 淡内环。</summary>
	private static void DrawGeniusHelpButton(Graphics g, Rectangle r, bool hover)
	{
		Color accent = GeniusPalette.Accent;
		// 径向亮面，高光中心偏左上
		using (var p = new GraphicsPath())
		{
			p.AddEllipse(r);
			// The gradient centre sits at 38% across and 30% down the button, so the brightest
			// spot is upper-left of centre.
			using var topShade = new PathGradientBrush(p)
			{
				CenterPoint = new PointF(r.X + r.Width * 0.38f, r.Y + r.Height * 0.30f),
				CenterColor = Color.FromArgb(hover ? 120 : 84, 255, 255, 255),
				SurroundColors = [Color.FromArgb(hover ? 46 : 22, 255, 255, 255)],
			};
			g.FillPath(topShade, p);
		}
		using var coolEdge = new Pen(Color.FromArgb(hover ? 230 : 150, GeniusDraw.Mix(accent, Color.White, 0.35f)), hover ? 1.6f : 1.2f);
		g.DrawEllipse(coolEdge, r);
		// 很淡的内环，给按钮加一点层次
		using var innerRing = new Pen(Color.FromArgb(50, 255, 255, 255), 1f);
		// The inner ring is drawn 3 px inside the outer edge on every side.
		g.DrawEllipse(innerRing, Rectangle.Inflate(r, -3, -3));
		// 暗文字 drop-shadow + 高对比白「?」
		using var f = new Font("Georgia", 11.5f, FontStyle.Bold, GraphicsUnit.Point);
		using var qFmt = GeniusDraw.Center();
		using var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0));
		using var ink = new SolidBrush(Color.White);
		// The dark copy is drawn 1 px below the white glyph, which gives a drop shadow.
		g.DrawString("?", f, shadow, new RectangleF(r.X, r.Y + 1.5f, r.Width, r.Height), qFmt);
		g.DrawString("?", f, ink, new RectangleF(r.X, r.Y + 0.5f, r.Width, r.Height), qFmt);
	}

	// ===== Tab 导航：深色玻璃面板、固定四槽、高对比选中 =====
	private void DrawGeniusSectionTabs(Graphics g)
	{
		// 小红点数字（绑定数据）：到期提醒数 / 纪念日数
		_todoNavRects.Clear();
		int cardWidth = Config.Width;
		// 主页分段面板：canvasW - 28 宽、高 28、顶 50、左 14
		int navW = cardWidth - 28;
		var anchor = new Rectangle(14, GeniusNavTop, navW, 28);
		using (var panelPath = ZenithGlassRenderer.CreateRoundedPath(anchor, 10))
		{
			// 主页分段面板：白色低透明底 + 白色低透明描边
			using var panelFill = new SolidBrush(Color.FromArgb(22, 255, 255, 255));
			using var edge = new Pen(Color.FromArgb(30, 255, 255, 255), 1f);
			g.FillPath(panelFill, panelPath); g.DrawPath(edge, panelPath);
		}
		// The reminder badge counts non-event items that are not completed. The anniversary badge
		// counts every event, completed or not.
		int reminderCount = Config.Items.Count(it => !it.IsEvent() && !it.IsCompleted);
		int eventCount = Config.Items.Count(it => it.IsEvent());
		(string tab, string label, int badge)[] tabs =
		[
			("home", "主页", 0),
			("reminders", "提醒", reminderCount),
			("anniversary", "纪念日", eventCount),
		];
		using Font f = ZenithFontManager.Create(9.5f, FontStyle.Bold);
		using Font badgeFont = ZenithFontManager.CreateNumeric(7.5f, FontStyle.Bold);
		using var fmtTab = GeniusDraw.Center();
		// The three tabs share the panel width less 2 px of inset on each side. With Config.Width
		// 300, navW is 272 and w2 is 268/3 = 89.
		int w2 = (anchor.Width - 4) / Math.Max(1, tabs.Length);
		for (int i = 0; i < tabs.Length; i++)
		{
			var t = tabs[i];
			// Every tab except the last leaves a 2 px gap. With w2 = 89, tabs start at x 16, 105
			// and 194 with widths 87, 87 and 89.
			var r = new Rectangle(anchor.X + 2 + i * w2, anchor.Y + 2, w2 - (i == tabs.Length - 1 ? 0 : 2), anchor.Height - 4);
			// A tab's rectangle is recorded for hit testing whether it is active, hovered or
			// neither.
			_todoNavRects.Add((r, t.tab));
			// The reminders tab counts as active whenever neither the home view nor the
			// anniversary section is showing.
			bool active = t.tab == "home" ? IsTodoHome : (t.tab == "anniversary" ? IsAnniversarySection : (!IsTodoHome && !IsAnniversarySection));
			bool hover = r.Contains(_lastHoverPoint);
			if (active)
			{
				using var p = ZenithGlassRenderer.CreateRoundedPath(r, 8);
				using var fill = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
					Color.FromArgb(235, GeniusPalette.Accent), Color.FromArgb(235, GeniusPalette.AccentStrong), 90f);
				g.FillPath(fill, p);
			}
			else if (hover)
			{
				// hover 仅加微亮覆盖，不再用彩字提示
				using var p = ZenithGlassRenderer.CreateRoundedPath(r, 8);
				using var tint = new SolidBrush(Color.FromArgb(30, 255, 255, 255));
				g.FillPath(tint, p);
			}
			// 选中或悬浮的 tab 白字，其余用次要文字色
			using var textBrush = new SolidBrush(active ? Color.White : (hover ? Color.White : GeniusPalette.TextSecondary));
			if (t.badge > 0)
			{
				// 有计数的 tab 带数字徽标（对齐绑定数据）
				var labelSize = g.MeasureString(t.label, f);
				// Counts above 99 are shown as "99+".
				string b = t.badge > 99 ? "99+" : t.badge.ToString();
				// The badge is the measured text width plus 6 px, but never less than 16 px.
				int badgeW = Math.Max(16, (int)g.MeasureString(b, badgeFont).Width + 6);
				int total = (int)labelSize.Width + 4 + badgeW;
				// The label, a 4 px gap and the badge are centred as one group. A 30 px label with
				// a 16 px badge gives a total of 50, so in an 87 px tab the group starts 18 px in.
				int lx = r.X + (r.Width - total) / 2;
				g.DrawString(t.label, f, textBrush, new RectangleF(lx, r.Y, labelSize.Width + 2, r.Height), fmtTab);
				// The badge capsule is 14 px tall and vertically centred in the tab.
				var br = new Rectangle(lx + (int)labelSize.Width + 4, r.Y + (r.Height - 14) / 2, badgeW, 14);
				using var bp = ZenithGlassRenderer.CreateCapsulePath(br);
				using var bg = new SolidBrush(active ? Color.FromArgb(70, 255, 255, 255) : Color.FromArgb(46, 255, 255, 255));
				g.FillPath(bg, bp);
				using var bt = new SolidBrush(Color.White);
				g.DrawString(b, badgeFont, bt, br, fmtTab);
			}
			else
			{
				g.DrawString(t.label, f, textBrush, r, fmtTab);
			}
		}
	}

	private void EnsureGeniusHomeSize()
	{
		// Resizing happens only on the home panel, when expanded and showing the home tab.
		if (!IsGeniusHomePanel || Config.IsCollapsed || !IsTodoHome) return;
		int wh = IsBreatheSkin ? BreatheHomeHeight : GeniusHomeHeight;
		// The method returns early when the size already matches, which avoids a repeated
		// SetWindowPos call and state notification.
		if (Config.Width == GeniusHomeWidth && Config.Height == wh) return;
		ResizeGeniusHome(GeniusHomeWidth, wh);
	}

	private void ResizeGeniusHome(int w, int h)
	{
		// All three stored width/height pairs are set to the home size, so each one agrees with
		// the current window.
		Config.Width = w; Config.Height = h;
		Config.ExpandedWidth = w; Config.ExpandedHeight = h;
		Config.HomeExpandedWidth = w; Config.HomeExpandedHeight = h;
		// If the screen lookup or clamping throws, X and Y keep their previous values and the
		// resize still goes ahead.
		try
		{
			// The monitor is chosen from a point P(20) in from the window's top-left corner.
			var wa = Screen.FromPoint(new Point(Config.X + P(20), Config.Y + P(20))).WorkingArea;
			// Math.Max keeps the upper bound at or above the lower bound, so Clamp cannot throw. A
			// window wider than the working area is pinned to its left edge.
			Config.X = Math.Clamp(Config.X, wa.Left, Math.Max(wa.Left, wa.Right - P(w)));
			Config.Y = Math.Clamp(Config.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - P(h)));
		}
		catch { }
		// The native window is moved only when a handle exists. 0x0014 combines SWP_NOZORDER and
		// SWP_NOACTIVATE, so the z-order and focus are left alone.
		if (Hwnd != IntPtr.Zero) Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, P(w), P(h), 0x0014u);
		// The state-changed callback runs even when no native window was moved.
		_onStateChanged();
	}
	private void RenderGeniusHome(Graphics g, int curH)
	{
		if (IsBreatheSkin)
		{
			RenderGeniusHomeV3(g, curH);
			return;
		}

		// The hit-test lists and rectangles are reset at the start of every paint, so areas from
		// an earlier layout cannot be clicked.
		_todoHomeActionRects.Clear();
		_workspaceBoxCardRects.Clear();
		_geniusGroupArea = Rectangle.Empty;
		_todoNavRects.Clear();
		_todoHomeAddTaskRect = Rectangle.Empty;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		int cardWidth = Config.Width;
		// rightX is the content width: the card width minus padding on both sides.
		int rightX = cardWidth - GPad * 2;
		Color acc = GeniusPalette.Accent;
		using var l = GeniusDraw.Left(true);
		using var c = GeniusDraw.Center();
		using var ink = new SolidBrush(Color.White);
		using var inkD = new SolidBrush(Color.FromArgb(220, 255, 255, 255));
		using var inkG = new SolidBrush(Color.FromArgb(160, 255, 255, 255));

		int contentTop = GeniusHeaderBottom;
		DateTime now = DateTime.Now;
		using Font timeF = ZenithFontManager.CreateNumeric(25f, FontStyle.Bold);
		using Font secF = ZenithFontManager.CreateNumeric(10.5f, FontStyle.Bold);
		using Font bigF = ZenithFontManager.Create(8.8f, FontStyle.Bold);
		using Font titleText = ZenithFontManager.Create(8f, FontStyle.Regular);

		// 左侧时间
		string time = now.ToString("HH:mm");
		SizeF timeSize = g.MeasureString(time, timeF);
		// 左侧 padding 10
		float leftPad = 10f;
		float timeY = contentTop + 4;
		// A faint dark copy offset by (1, 1.5) sits behind the time as a shadow.
		using (var hs = new SolidBrush(Color.FromArgb(45, 0, 0, 0))) g.DrawString(time, timeF, hs, leftPad + 1f, timeY + 1.5f);
		g.DrawString(time, timeF, ink, leftPad, timeY);
		// The seconds overlap the end of HH:mm by 8 px and sit 21 px lower, near the baseline of
		// the large digits.
		using (var sb = new SolidBrush(GeniusDraw.Mix(acc, Color.White, 0.30f)))
			g.DrawString(now.ToString("ss"), secF, sb, leftPad + timeSize.Width - 8f, timeY + 21f);
		// 日期 / 农历同 x 起点，避免和上方时间错位
		g.DrawString($"{now:M月d日}  {GetChineseWeekday(now)}", bigF, inkD, new Rectangle(GPad, contentTop + 47, 170, 18), l);
		string lunar = GetChineseLunarDateString(now);
		// The lunar line is skipped when the lunar string is null or empty.
		if (!string.IsNullOrEmpty(lunar)) g.DrawString(lunar, titleText, inkG, new Rectangle(GPad, contentTop + 65, 170, 16), l);

		// 右侧状态卡：宽 89、高 55，贴右边距
		var petCard = new Rectangle(cardWidth - GPad - 89, contentTop + 17, 89, 55);
		DrawGeniusPetCard(g, petCard);

		// 主 CTA「一键整理桌面」banner：主色渐变、顶部亮面、hover 加深 + 边框点亮
		var hero = new Rectangle(GPad, contentTop + 89 + 8, rightX, 55);
		bool heroHover = hero.Contains(_lastHoverPoint);
		using (var cp = ZenithGlassRenderer.CreateRoundedPath(hero, 13))
		{
			using var fill = new LinearGradientBrush(new Rectangle(hero.X - 1, hero.Y - 1, hero.Width + 2, hero.Height + 2),
				Color.FromArgb(heroHover ? 255 : 235, GeniusDraw.Mix(acc, Color.White, 0.12f)), Color.FromArgb(heroHover ? 255 : 235, GeniusPalette.AccentStrong), 15f);
			g.FillPath(fill, cp);
			// 顶亮面：上半部白→透明，让 banner 呈现 lit 玻璃面
			var gs = g.Save(); g.SetClip(cp);
			using (var refl = new LinearGradientBrush(new Rectangle(hero.X, hero.Y, hero.Width, hero.Height / 2 + 1),
				Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
				g.FillRectangle(refl, hero.X, hero.Y, hero.Width, hero.Height / 2);
			using var orb = new SolidBrush(Color.FromArgb(22, 255, 255, 255));
			// Both orbs extend past the banner's right and top edges and are cut off by the clip.
			g.FillEllipse(orb, hero.Right - 68, hero.Y - 28, 110, 110);
			using var orb2 = new SolidBrush(Color.FromArgb(22, 255, 255, 255));
			g.FillEllipse(orb2, hero.Right - 46, hero.Y - 6, 68, 68);
			g.Restore(gs);
			using var edge = new Pen(Color.FromArgb(heroHover ? 190 : 120, 255, 255, 255), 1f);
			g.DrawPath(edge, cp);
		}
		var iconOrb = new Rectangle(hero.X + 11, hero.Y + 10, 34, 34);
		// 图标圆：半透明白底 + 细白边
		using (var io = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) g.FillEllipse(io, iconOrb);
		using (var ip = new Pen(Color.FromArgb(90, 255, 255, 255), 1f)) g.DrawEllipse(ip, iconOrb);
		GeniusIcons.Draw(g, "bolt", new RectangleF(iconOrb.X + 10, iconOrb.Y + 9, 14, 16), Color.White, 1.9f);
		using (Font oneKey = ZenithFontManager.Create(10.5f, FontStyle.Bold))
		using (Font subKey = ZenithFontManager.Create(8f, FontStyle.Regular))
		{
			g.DrawString("一键整理桌面", oneKey, ink, new Rectangle(iconOrb.Right + 10, hero.Y + 9, rightX - 90, 20), l);
			// 副标题略透明，形成主次层次
			using var subInk = new SolidBrush(Color.FromArgb(210, 255, 255, 255));
			g.DrawString("自动归类到收纳盒 · 可撤销", subKey, subInk, new Rectangle(iconOrb.Right + 10, hero.Y + 29, rightX - 90, 16), l);
		}
		// 右侧 chevron
		GeniusIcons.Draw(g, "chevron-right", new RectangleF(hero.Right - 22, hero.Y + 21.5f, 7, 12),
			Color.FromArgb(heroHover ? 255 : 210, 255, 255, 255), 2f);
		// A click on the banner maps to the "g_tool:tidy" command.
		_todoHomeActionRects.Add((hero, "g_tool:tidy"));

		// 4 个快捷操作：等分磁贴
		var actions = new[]
		{
			("new_box", "新建收纳", "box", Color.FromArgb(110, 231, 183), Color.FromArgb(5, 150, 105)),
			("files", "文件管理", "folder", Color.FromArgb(125, 211, 252), Color.FromArgb(2, 132, 199)),
			("quick", "快捷设置", "keyboard", Color.FromArgb(196, 181, 253), Color.FromArgb(124, 58, 237)),
			("settings", "设置中心", "gear", Color.FromArgb(253, 186, 116), Color.FromArgb(234, 88, 12)),
		};
		int actionsTop = hero.Bottom + GPad;
		// Using float division splits rightX evenly across the four tiles. A rightX of 276 gives
		// 69 px per tile.
		float tileW = rightX / (float)actions.Length;
		const int iconSz = 38;                  // 磁贴 icon 38 圆
		const int tileHeight = 89;              // 整个磁贴高度
		using Font actionLabel = ZenithFontManager.Create(8.5f, FontStyle.Regular);
		for (int i = 0; i < actions.Length; i++)
		{
			// Tiles start at x=13 and their positions are truncated to whole pixels. With tileW 69
			// they sit at 13, 82, 151 and 220.
			var (code, label, icon, c1, c2) = actions[i];
			// 4 等分
			var tile = new Rectangle((int)(13f + i * tileW),
				actionsTop, (int)tileW, tileHeight);
			bool th = tile.Contains(_lastHoverPoint);
			if (th)
			{
				using var hp = ZenithGlassRenderer.CreateRoundedPath(Rectangle.Inflate(tile, -2, 0), 13);
				using var hfill = new SolidBrush(Color.FromArgb(34, 255, 255, 255));
				g.FillPath(hfill, hp);
			}
			// The icon is centred horizontally and rises 1 px on hover, while the label below
			// drops 1 px.
			var ib = new Rectangle(tile.X + (tile.Width - iconSz) / 2, tile.Y + GPad + (th ? -1 : 0), iconSz, iconSz);
			DrawGeniusAppIcon(g, ib, c1, c2, icon, th);
			g.DrawString(label, actionLabel, th ? ink : inkD, new Rectangle(tile.X, ib.Bottom + 8 + (th ? 1 : 0), tile.Width, 17), c);
			// Each tile is registered as "g_tool:" plus its code, matching the banner's command
			// format.
			_todoHomeActionRects.Add((tile, "g_tool:" + code));
		}
	}

}
