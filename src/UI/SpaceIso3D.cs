namespace VelteRix.Prototype.UI;

/// <summary>空间管家的 2.5D 等轴投影：x 轴朝右下、y 轴朝左下（与水平成 30°），z 轴朝上。</summary>
internal static class SpaceIso3D
{
    private static readonly float Cos30 = (float)Math.Cos(Math.PI / 6);

    /// <summary>把空间里的 (x, y, z) 投到屏幕上，origin 是 (0, 0, 0) 的落点，scale 是每单位的像素。</summary>
    public static PointF Project(float x, float y, float z, PointF origin, float scale)
        => new(origin.X + (x - y) * Cos30 * scale, origin.Y + ((x + y) * 0.5f - z) * scale);

    /// <summary>静态自检：原点、对称、竖直方向、等轴边长，结果一行一条写进 log。</summary>
    public static void SelfTest(List<string> log)
    {
        var o = new PointF(100, 100);
        void Check(bool ok, string what) => log.Add((ok ? "PASS " : "FAIL ") + what);
        bool Near(float a, float b) => Math.Abs(a - b) < 0.01f;

        var p0 = Project(0, 0, 0, o, 10);
        Check(Near(p0.X, 100) && Near(p0.Y, 100), "原点落在 origin");
        var px = Project(1, 0, 0, o, 10);
        var py = Project(0, 1, 0, o, 10);
        Check(Near(px.X - o.X, o.X - py.X) && Near(px.Y, py.Y) && px.Y > o.Y, $"x、y 轴左右对称、往下斜（{px} / {py}）");
        var pz = Project(0, 0, 1, o, 10);
        Check(Near(pz.X, o.X) && Near(pz.Y, o.Y - 10), "z 轴竖直朝上");
        float len(PointF a) => (float)Math.Sqrt((a.X - o.X) * (a.X - o.X) + (a.Y - o.Y) * (a.Y - o.Y));
        Check(Near(len(px), 10) && Near(len(py), 10) && Near(len(pz), 10), "三条轴投影后一样长（等轴）");
        var far = Project(1, 1, 1, o, 10);
        Check(Near(far.X, o.X) && Near(far.Y, o.Y), "(1,1,1) 落回原点正上方的视线上（方块顶角与底角重合）");
    }
}
