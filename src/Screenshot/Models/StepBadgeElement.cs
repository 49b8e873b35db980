using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>步骤序号徽章：以 center 为圆心的红色实心圆，白边，中间白色数字。</summary>
public sealed class StepBadgeElement : AnnotationElement
{
    private const float Radius = 14f;

    public PointF Center { get; set; }
    public int Number { get; }

    public StepBadgeElement(PointF center, int number)
    {
        Center = center;
        Number = number;
        Color = Color.FromArgb(235, 47, 47);
    }

    public override void Draw(Graphics g)
    {
        var sm = g.SmoothingMode;
        var th = g.TextRenderingHint;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var circle = new RectangleF(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

        using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
        {
            g.FillEllipse(shadow, circle.X + 1, circle.Y + 2, circle.Width, circle.Height);
        }
        using (var fill = new SolidBrush(Color))
        using (var ring = new Pen(Color.White, 2f))
        {
            g.FillEllipse(fill, circle);
            g.DrawEllipse(ring, circle);
        }

        // 两位数时字号略缩小，保证落在圆内
        float size = Number >= 10 ? 12f : 14f;
        using (var font = new Font("Microsoft YaHei UI", size, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var text = new SolidBrush(Color.White))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            g.DrawString(Number.ToString(), font, text, circle, sf);
        }
        g.SmoothingMode = sm;
        g.TextRenderingHint = th;
    }
}
