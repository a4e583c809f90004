using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ExcelSplitter.Controls;

public enum Glyph
{
    Bolt, Check, Clock, Close, Copy, Export, Folder, FolderOpen, Info, Sheet, Stop,
    Minimize, Maximize, Restore, Settings, Rows, Columns
}

/// <summary>线条图标：按 24×24 网格设计，缩放到目标矩形，圆头圆角描边。</summary>
public static class Icons
{
    public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color, float stroke)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        float sx = r.Width / 24f, sy = r.Height / 24f;
        PointF P(float x, float y) => new PointF(r.X + x * sx, r.Y + y * sy);
        void Line(params float[] xy)
        {
            var pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[i * 2], xy[i * 2 + 1]);
            g.DrawLines(pen, pts);
        }
        void Shape(params float[] xy)
        {
            var pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[i * 2], xy[i * 2 + 1]);
            g.DrawPolygon(pen, pts);
        }
        void Box(float x, float y, float w, float h, float rad)
        {
            using var path = new GraphicsPath();
            float dx = rad * 2 * sx, dy = rad * 2 * sy;
            var a = P(x, y); float W = w * sx, H = h * sy;
            path.AddArc(a.X, a.Y, dx, dy, 180, 90);
            path.AddArc(a.X + W - dx, a.Y, dx, dy, 270, 90);
            path.AddArc(a.X + W - dx, a.Y + H - dy, dx, dy, 0, 90);
            path.AddArc(a.X, a.Y + H - dy, dx, dy, 90, 90);
            path.CloseFigure();
            g.DrawPath(pen, path);
        }
        void Circle(float cx, float cy, float rad) => g.DrawEllipse(pen, r.X + (cx - rad) * sx, r.Y + (cy - rad) * sy, rad * 2 * sx, rad * 2 * sy);
        void Dot(float cx, float cy, float rad) => g.FillEllipse(brush, r.X + (cx - rad) * sx, r.Y + (cy - rad) * sy, rad * 2 * sx, rad * 2 * sy);

        switch (glyph)
        {
            case Glyph.Bolt: Shape(13.5f, 2, 4.5f, 13.5f, 11.5f, 13.5f, 10.5f, 22, 19.5f, 10.5f, 12.5f, 10.5f); break;
            case Glyph.Check: Line(4.5f, 12.5f, 9.5f, 17.5f, 19.5f, 6.5f); break;
            case Glyph.Clock: Circle(12, 12, 9); Line(12, 7, 12, 12, 15.5f, 14); break;
            case Glyph.Close: Line(6, 6, 18, 18); Line(18, 6, 6, 18); break;
            case Glyph.Copy:
                Box(8, 8, 13, 13, 2);
                Line(16, 8, 16, 4.5f, 15, 3, 4.5f, 3, 3, 4.5f, 3, 15, 4.5f, 16, 8, 16);
                break;
            case Glyph.Export:
                Line(4, 15, 4, 20, 20, 20, 20, 15);
                Line(12, 3.5f, 12, 15);
                Line(7, 8.5f, 12, 3.5f, 17, 8.5f);
                break;
            case Glyph.Folder: Shape(3, 5.5f, 9.5f, 5.5f, 11.5f, 8, 21, 8, 21, 19, 3, 19); break;
            case Glyph.FolderOpen:
                Line(3, 18.5f, 3, 5, 9.5f, 5, 11.5f, 7.5f, 19, 7.5f, 19, 10.5f);
                Shape(3, 19, 6, 10.5f, 22, 10.5f, 19, 19);
                break;
            case Glyph.Info: Circle(12, 12, 9); Line(12, 11, 12, 16.5f); Dot(12, 7.5f, 1.3f); break;
            case Glyph.Sheet:
                Box(4, 3, 16, 18, 2.5f);
                Line(4, 9, 20, 9); Line(4, 15, 20, 15); Line(10, 9, 10, 21);
                break;
            case Glyph.Stop: Box(6, 6, 12, 12, 2.5f); break;
            case Glyph.Minimize: Line(6, 12.5f, 18, 12.5f); break;
            case Glyph.Maximize: Box(6, 6, 12, 12, 1.5f); break;
            case Glyph.Restore:
                Box(5, 9, 10, 10, 1.5f);
                Line(9, 9, 9, 6.5f, 10.5f, 5, 17.5f, 5, 19, 6.5f, 19, 13.5f, 17.5f, 15, 15, 15);
                break;
            case Glyph.Settings:
            {
                // 8 齿的齿轮：内外半径交替的多边形 + 中心圆
                var pts = new float[8 * 4 * 2];
                int n = 0;
                for (int k = 0; k < 8; k++)
                {
                    double a = k * Math.PI / 4;
                    foreach (var (rad, da) in new[] { (7.2, -0.33), (9.8, -0.17), (9.8, 0.17), (7.2, 0.33) })
                    {
                        pts[n++] = (float)(12 + rad * Math.Cos(a + da));
                        pts[n++] = (float)(12 + rad * Math.Sin(a + da));
                    }
                }
                Shape(pts);
                Circle(12, 12, 3);
                break;
            }
            case Glyph.Rows:
                Box(3, 4, 18, 16, 2.5f);
                Line(3, 9.5f, 21, 9.5f); Line(3, 14.5f, 21, 14.5f);
                break;
            case Glyph.Columns:
                Box(3, 4, 18, 16, 2.5f);
                Line(9, 4, 9, 20); Line(15, 4, 15, 20);
                break;
        }
        g.SmoothingMode = old;
    }

    /// <summary>品牌标记：渐变圆角方块 + 顶部高光 + 白色表格图标。</summary>
    public static void DrawBrandMark(Graphics g, Rectangle r, Color colorA, Color colorB, int radius)
    {
        if (r.Width <= 4 || r.Height <= 4) return;
        using (var b = new LinearGradientBrush(r, colorA, colorB, 45f))
            Gfx.FillRound(g, r, radius, b);
        var hi = new Rectangle(r.X, r.Y, r.Width, r.Height / 2);
        using (var hb = new LinearGradientBrush(new Rectangle(hi.X, hi.Y, hi.Width, Math.Max(1, hi.Height)),
            Color.FromArgb(60, Color.White), Color.FromArgb(0, Color.White), 90f))
        using (var path = Gfx.Round(r, radius))
        {
            using var clip = g.Clip;
            g.SetClip(path);
            g.FillRectangle(hb, hi);
            g.Clip = clip;
        }
        float s = r.Width * 0.58f;
        Draw(g, Glyph.Sheet, new RectangleF(r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s), Color.White, Math.Max(1.4f, r.Width / 15f));
    }
}
