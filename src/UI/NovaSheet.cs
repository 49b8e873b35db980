/*
 * A borderless modal confirmation dialog that paints its own title, wrapped message and one or two
 * rounded buttons, then reports the choice as a string. Ask builds the dialog, shows it modally
 * and reads _result once it closes. The constructor measures the message to size the window.
 * OnPaint recomputes both button rectangles on each paint, and the mouse handlers hit-test against
 * those rectangles. Hover changes repaint the form, and clicks or keys set _result before closing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 自绘确认弹层。
/// 返回 "primary"（确认）或 "cancel"（取消 / Esc）。
/// </summary>
internal sealed class NovaSheet : Form
{
	public const string Primary = "primary";
	public const string Cancel = "cancel";

	private readonly string _title;
	private readonly string _message;
	private readonly string _primary;
	private readonly string? _cancel;
	private readonly bool _danger;
	private readonly Font _titleFont = ZenithFontManager.Create(12f, FontStyle.Bold);
	private readonly Font _bodyFont = ZenithFontManager.Create(9.5f, FontStyle.Regular);
	private readonly Font _btnFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
	private Rectangle _primaryRect;
	private Rectangle _cancelRect;
	private int _bodyHeight;
	private string _hover = "";
	/// <summary>
	/// Starts as Cancel, so closing by any path that does not set it, such as the system close
	/// command, yields "cancel".
	/// </summary>
	private string _result = Cancel;

	/// <summary>弹出确认层；挂在 owner 上便于居中（owner 为 null 时屏幕居中）。</summary>
	public static string Ask(IWin32Window? owner, string title, string message, string primary,
		string? cancel = null, bool danger = false)
	{
		// The result is read before the using block disposes the form and its fonts.
		using var sheet = new NovaSheet(title, message, primary, cancel, danger);
		sheet.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
		sheet.ShowDialog(owner);
		return sheet._result;
	}

	private NovaSheet(string title, string message, string primary, string? cancel, bool danger)
	{
		_title = title;
		_message = message;
		_primary = primary;
		_cancel = cancel;
		_danger = danger;

		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		// Lets the form see Enter and Escape in OnKeyDown before any child control receives them.
		KeyPreview = true;
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		DoubleBuffered = true;
		BackColor = Color.FromArgb(28, 32, 45);

		const int width = 540;
		// The text area is 488 px wide (540 minus 26 px margins on each side). Measuring with the
		// same font and flags as OnPaint keeps the wrapped height consistent with what is drawn.
		var size = TextRenderer.MeasureText(message, _bodyFont, new Size(width - 52, 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
		// The body is capped at 460 px, and longer text is ellipsised when painted. For example, a
		// measured 40 px gives 46, so the client height is 67 + 46 + 83 = 196.
		_bodyHeight = Math.Min(460, size.Height + 6);
		const int titleBlock = 67;
		// A 24 px gap, the 38 px button row and a 21 px bottom margin, matching btnY in OnPaint.
		const int footer = 24 + 38 + 21;
		ClientSize = new Size(width, titleBlock + _bodyHeight + footer);
	}

	protected override CreateParams CreateParams
	{
		get
		{
			var cp = base.CreateParams;
			cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
			return cp;
		}
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		try
		{
			var round = 2;
			Win32.DwmSetWindowAttribute(Handle, 33, ref round, sizeof(int));
		}
		catch
		{
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		var w = ClientSize.Width;
		var h = ClientSize.Height;

		using (var frame = new LinearGradientBrush(new Rectangle(0, 0, w, h),
			Color.FromArgb(34, 39, 54), Color.FromArgb(24, 27, 38), 90f))
			g.FillRectangle(frame, 0, 0, w, h);
		using (var border = new Pen(Color.FromArgb(60, 255, 255, 255)))
			g.DrawRectangle(border, 0, 0, w - 1, h - 1);

		using (var titleBrush = new SolidBrush(Color.FromArgb(244, 247, 252)))
			g.DrawString(_title, _titleFont, titleBrush, 24f, 22f);
		// Top 67 equals titleBlock, so the body starts where the constructor reserved space for
		// it.
		TextRenderer.DrawText(g, _message, _bodyFont, new Rectangle(26, 67, w - 52, _bodyHeight),
			Color.FromArgb(206, 214, 230), TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

		var btnY = h - 21 - 38;
		// The primary button is right-aligned with a 24 px margin and is at least 128 px wide.
		// With 60 px of text, the width is 128 and X is 540 - 24 - 128 = 388.
		_primaryRect = new Rectangle(w - 24 - Math.Max(128, TextRenderer.MeasureText(_primary, _btnFont).Width + 40), btnY,
			Math.Max(128, TextRenderer.MeasureText(_primary, _btnFont).Width + 40), 38);
		var accent = _danger ? Color.FromArgb(239, 68, 68) : GeniusSkins.AccentColor;
		var accentEnd = _danger ? Color.FromArgb(185, 28, 28) : GeniusSkins.AccentStrongColor;
		using (var btn = ZenithGlassRenderer.CreateRoundedPath(_primaryRect, 19))
		using (var brush = new LinearGradientBrush(new Rectangle(_primaryRect.X, _primaryRect.Y - 1, _primaryRect.Width, _primaryRect.Height + 2),
			_hover == Primary ? GeniusDraw.Mix(accent, Color.White, 0.15f) : accent, accentEnd, 90f))
			g.FillPath(brush, btn);
		TextRenderer.DrawText(g, _primary, _btnFont, _primaryRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

		if (_cancel != null)
		{
			var cancelWidth = Math.Max(96, TextRenderer.MeasureText(_cancel, _bodyFont).Width + 36);
			// The cancel button sits 13 px left of the primary one. A 96 px cancel button next to
			// the example above lands at X = 388 - 13 - 96 = 279.
			_cancelRect = new Rectangle(_primaryRect.X - 13 - cancelWidth, btnY, cancelWidth, 38);
			using var btn = ZenithGlassRenderer.CreateRoundedPath(_cancelRect, 19);
			using var fill = new SolidBrush(Color.FromArgb(_hover == Cancel ? 46 : 24, 255, 255, 255));
			g.FillPath(fill, btn);
			using var border = new Pen(Color.FromArgb(70, 255, 255, 255));
			g.DrawPath(border, btn);
			TextRenderer.DrawText(g, _cancel, _bodyFont, _cancelRect, Color.FromArgb(220, 228, 240), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
		else
		{
			// An empty rectangle contains no point, so with no cancel button, hover and click
			// tests never match it.
			_cancelRect = Rectangle.Empty;
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// The primary button is tested first, and a point outside both buttons clears the hover
		// state.
		var hover = _primaryRect.Contains(e.Location) ? Primary : (_cancelRect.Contains(e.Location) ? Cancel : "");
		Cursor = hover.Length > 0 ? Cursors.Hand : Cursors.Default;
		if (hover != _hover) { _hover = hover; Invalidate(); }
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.Button != MouseButtons.Left) return;
		if (_primaryRect.Contains(e.Location)) { _result = Primary; Close(); return; }
		if (_cancelRect.Contains(e.Location)) { _result = Cancel; Close(); return; }
		// A left press in the top 54 px outside the buttons is handed to Windows as a caption
		// click, which lets the user drag the borderless window.
		if (e.Y < 54) { Win32.ReleaseCapture(); Win32.SendMessage(Handle, Win32.WM_NCLBUTTONDOWN, (IntPtr)Win32.HTCAPTION, IntPtr.Zero); }
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Enter confirms only when there is no cancel button. With two buttons, Enter does
		// nothing, while Escape always cancels.
		if (e.KeyCode == Keys.Enter && _cancel == null) { _result = Primary; Close(); return; }
		if (e.KeyCode == Keys.Escape) { _result = Cancel; Close(); }
	}

	protected override void Dispose(bool disposing)
	{
		// The three fonts are created per instance and released here.
		if (disposing) { _titleFont.Dispose(); _bodyFont.Dispose(); _btnFont.Dispose(); }
		base.Dispose(disposing);
	}
}
