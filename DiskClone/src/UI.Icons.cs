/*
 * Draws named line icons whose coordinates are written on a 24 by 24 grid and scaled into the
 * target rectangle. P and R convert grid coordinates to pixels, and Box uses R plus Theme.Rounded
 * for rounded rectangles. Draw sets antialiasing, builds pens whose width follows the box size,
 * draws the shape chosen by name and then puts the smoothing mode back. A name not in the switch
 * draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DiskClone {
  // Ikony v řádkovém stylu s jednotnou tloušťkou čar, kreslené v mřížce 24×24.
  internal static class Icons {
    /// <summary>
    /// Reads the numbers as x,y pairs, and integer division ignores an odd trailing value. For a 48
    /// pixel box at (10,10), grid point (12,6) becomes (10+12*2, 10+6*2) = (34,22).
    /// </summary>
    static PointF[] P(RectangleF b, params float[] xy) {
      PointF[] r = new PointF[xy.Length / 2];
      for (int i = 0; i < r.Length; i++) r[i] = new PointF(b.X + xy[2 * i] * b.Width / 24f, b.Y + xy[2 * i + 1] * b.Height / 24f);
      return r;
    }

    /// <summary>
    /// X and width scale by b.Width, while Y and height scale by b.Height, so a non-square box
    /// stretches the icon.
    /// </summary>
    static RectangleF R(RectangleF b, float x, float y, float w, float h) {
      return new RectangleF(b.X + x * b.Width / 24f, b.Y + y * b.Height / 24f, w * b.Width / 24f, h * b.Height / 24f);
    }

    static void Box(Graphics g, Pen pen, RectangleF b, float x, float y, float w, float h, float radius = 2f) {
      RectangleF r = R(b, x, y, w, h);
      // Theme.Rounded takes an integer Rectangle, so the rectangle is rounded. The radius is
      // scaled by width, truncated and kept at least 1: radius 2 in a 48 pixel box gives 4.
      using (GraphicsPath p = Theme.Rounded(Rectangle.Round(r), (int)Math.Max(1f, radius * b.Width / 24f)))
        g.DrawPath(pen, p);
    }

    public static void Draw(Graphics g, string name, Rectangle box, Color color) {
      // The caller's smoothing mode is saved here and set back after drawing.
      SmoothingMode old = g.SmoothingMode;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      RectangleF b = box;
      // Stroke width is a twelfth of the box width with a floor of 1.4. A 24 pixel box gets 2,
      // while a 12 pixel box gets 1.4 because 12/12 = 1 is below the floor.
      using (Pen p = new Pen(color, Math.Max(1.4f, box.Width / 12f))) {
        using (SolidBrush fill = new SolidBrush(color))
        using (Pen hole = new Pen(Color.White, Math.Max(1.6f, box.Width / 10f))) {
          p.StartCap = p.EndCap = hole.StartCap = hole.EndCap = LineCap.Round;
          p.LineJoin = hole.LineJoin = LineJoin.Round;
          switch (name) {
            case "home": g.DrawLines(p, P(b, 3, 11, 12, 3.5f, 21, 11)); g.DrawLines(p, P(b, 5.5f, 10, 5.5f, 20, 18.5f, 20, 18.5f, 10)); g.DrawLines(p, P(b, 10, 20, 10, 14, 14, 14, 14, 20)); break;
            case "search": g.DrawEllipse(p, R(b, 4, 4, 13, 13)); g.DrawLines(p, P(b, 15.5f, 15.5f, 20.5f, 20.5f)); break;
            case "folder": g.DrawPolygon(p, P(b, 3, 5.5f, 9, 5.5f, 11.5f, 8, 21, 8, 21, 19, 3, 19)); break;
            case "disk": g.DrawLines(p, P(b, 3, 13, 6, 5.5f, 18, 5.5f, 21, 13)); Box(g, p, b, 3, 13, 18, 6.5f, 1.5f); g.FillEllipse(fill, R(b, 16, 15.3f, 2, 2)); break;
            // GDI+ measures arc angles clockwise from the x-axis. Starting at 215° and sweeping
            // 300° leaves a 60° gap at the top left, where the first polyline sits.
            case "history": g.DrawArc(p, R(b, 4, 4, 16, 16), 215, 300); g.DrawLines(p, P(b, 3, 6, 4.8f, 10.2f, 9, 8.6f)); g.DrawLines(p, P(b, 12, 8, 12, 12.4f, 15, 14.2f)); break;
            case "wrench": g.DrawLines(p, P(b, 4.5f, 19.5f, 13, 11)); g.DrawArc(p, R(b, 12, 4, 8, 8), -20, 290); break;
            // Eight ticks are drawn every π/4 radians from radius 6.5 to 9 around (12,12). For
            // example, i = 0 runs from (18.5,12) to (21,12).
            case "gear": g.DrawEllipse(p, R(b, 9, 9, 6, 6)); g.DrawEllipse(p, R(b, 5.5f, 5.5f, 13, 13)); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLines(p, P(b, 12 + 6.5f * (float)Math.Cos(a), 12 + 6.5f * (float)Math.Sin(a), 12 + 9 * (float)Math.Cos(a), 12 + 9 * (float)Math.Sin(a))); } break;
            // DrawBeziers needs 3n+1 points, so these seven points make two curves. One runs
            // through the top and one through the bottom, and both meet at (2.5,12) and (21.5,12).
            case "eye": g.DrawBeziers(p, P(b, 2.5f, 12, 7, 5, 17, 5, 21.5f, 12, 17, 19, 7, 19, 2.5f, 12)); g.DrawEllipse(p, R(b, 9.2f, 9.2f, 5.6f, 5.6f)); break;
            case "hex": Box(g, p, b, 3, 6, 18, 12); g.DrawEllipse(p, R(b, 6.3f, 9.3f, 3.4f, 5.4f)); g.DrawLines(p, P(b, 12.5f, 9.5f, 12.5f, 14.7f)); g.DrawEllipse(p, R(b, 15, 9.3f, 3.4f, 5.4f)); break;
            case "map": g.DrawPolygon(p, P(b, 3, 6.5f, 9, 4, 15, 6.5f, 21, 4, 21, 17.5f, 15, 20, 9, 17.5f, 3, 20)); g.DrawLines(p, P(b, 9, 4, 9, 17.5f)); g.DrawLines(p, P(b, 15, 6.5f, 15, 20)); break;
            // The dots are filled with the brush, so their size does not depend on pen width.
            case "dots": foreach (float x in new float[] { 5, 12, 19 }) g.FillEllipse(fill, R(b, x - 1.6f, 10.4f, 3.2f, 3.2f)); break;
            case "play": g.DrawPolygon(p, P(b, 8, 5, 19, 12, 8, 19)); break;
            case "pause": g.DrawEllipse(p, R(b, 3, 3, 18, 18)); g.DrawLines(p, P(b, 10, 8.5f, 10, 15.5f)); g.DrawLines(p, P(b, 14, 8.5f, 14, 15.5f)); break;
            case "stop": Box(g, p, b, 6, 6, 12, 12); break;
            case "refresh": g.DrawArc(p, R(b, 4, 4, 16, 16), -60, 290); g.DrawLines(p, P(b, 12.5f, 2.2f, 16.6f, 5, 13.4f, 8.6f)); break;
            case "image": Box(g, p, b, 3, 5, 18, 14); g.FillEllipse(fill, R(b, 7, 8.3f, 3, 3)); g.DrawLines(p, P(b, 3.5f, 17, 9, 12, 13, 15.5f, 16, 13, 20.5f, 17)); break;
            case "doc": g.DrawPolygon(p, P(b, 6, 3, 14, 3, 19, 8, 19, 21, 6, 21)); g.DrawLines(p, P(b, 14, 3, 14, 8, 19, 8)); g.DrawLines(p, P(b, 9, 13, 16, 13)); g.DrawLines(p, P(b, 9, 17, 16, 17)); break;
            case "file": g.DrawPolygon(p, P(b, 6, 3, 14, 3, 19, 8, 19, 21, 6, 21)); g.DrawLines(p, P(b, 14, 3, 14, 8, 19, 8)); break;
            case "video": Box(g, p, b, 3, 6, 13, 12); g.DrawPolygon(p, P(b, 16, 10.5f, 21, 7.5f, 21, 16.5f, 16, 13.5f)); break;
            case "archive": Box(g, p, b, 3, 4, 18, 4.5f, 1); g.DrawLines(p, P(b, 4.5f, 8.5f, 4.5f, 20, 19.5f, 20, 19.5f, 8.5f)); g.DrawLines(p, P(b, 10, 12.5f, 14, 12.5f)); break;
            case "filter": g.DrawPolygon(p, P(b, 3.5f, 5, 20.5f, 5, 14, 13, 14, 18.5f, 10, 20.5f, 10, 13)); break;
            case "shield": g.DrawPolygon(p, P(b, 12, 3, 20, 6, 20, 12, 17.5f, 17.5f, 12, 21, 6.5f, 17.5f, 4, 12, 4, 6)); g.DrawLines(p, P(b, 8.5f, 12, 11, 14.5f, 15.5f, 9.5f)); break;
            case "usb": Box(g, p, b, 7.5f, 9, 9, 12); g.DrawLines(p, P(b, 9.5f, 9, 9.5f, 3.5f, 14.5f, 3.5f, 14.5f, 9)); g.FillEllipse(fill, R(b, 11, 16.2f, 2, 2)); break;
            case "lock": Box(g, p, b, 5, 11, 14, 10); g.DrawArc(p, R(b, 8, 4, 8, 10), 180, 180); break;
            case "external": g.DrawLines(p, P(b, 14, 4, 20, 4, 20, 10)); g.DrawLines(p, P(b, 20, 4, 11.5f, 12.5f)); g.DrawLines(p, P(b, 17, 14, 17, 20, 4, 20, 4, 7, 10, 7)); break;
            case "chevron": g.DrawLines(p, P(b, 7, 10, 12, 15, 17, 10)); break;
            // The disc is filled in the icon colour first, and the white hole pen is then drawn
            // over it.
            case "ok": g.FillEllipse(fill, R(b, 2, 2, 20, 20)); g.DrawLines(hole, P(b, 7.5f, 12.5f, 10.7f, 15.5f, 16.5f, 9)); break;
            case "bad": g.FillEllipse(fill, R(b, 2, 2, 20, 20)); g.DrawLines(hole, P(b, 8.5f, 8.5f, 15.5f, 15.5f)); g.DrawLines(hole, P(b, 15.5f, 8.5f, 8.5f, 15.5f)); break;
            case "warn": g.DrawEllipse(p, R(b, 2.5f, 2.5f, 19, 19)); g.DrawLines(p, P(b, 12, 7.2f, 12, 13)); g.FillEllipse(fill, R(b, 10.9f, 15.4f, 2.2f, 2.2f)); break;
            case "clone": Box(g, p, b, 3, 3, 12, 12); Box(g, p, b, 9, 9, 12, 12); break;
            case "save": g.DrawLines(p, P(b, 12, 3, 12, 14)); g.DrawLines(p, P(b, 7.5f, 10, 12, 14.5f, 16.5f, 10)); g.DrawLines(p, P(b, 4, 16, 4, 20, 20, 20, 20, 16)); break;
            case "restore": g.DrawLines(p, P(b, 12, 14.5f, 12, 3.5f)); g.DrawLines(p, P(b, 7.5f, 8, 12, 3.5f, 16.5f, 8)); g.DrawLines(p, P(b, 4, 16, 4, 20, 20, 20, 20, 16)); break;
            case "convert": g.DrawLines(p, P(b, 4, 8.5f, 20, 8.5f)); g.DrawLines(p, P(b, 16, 4.5f, 20, 8.5f, 16, 12.5f)); g.DrawLines(p, P(b, 20, 15.5f, 4, 15.5f)); g.DrawLines(p, P(b, 8, 11.5f, 4, 15.5f, 8, 19.5f)); break;
            case "layout": Box(g, p, b, 3, 6, 18, 12); g.DrawLines(p, P(b, 8, 6, 8, 18)); g.DrawLines(p, P(b, 15, 6, 15, 18)); break;
            // Seven points again give two Bézier curves, ending at (12,13.8) above the filled dot.
            case "help": g.DrawEllipse(p, R(b, 3, 3, 18, 18)); g.DrawBeziers(p, P(b, 9.2f, 9.6f, 9.2f, 5.6f, 14.8f, 5.6f, 14.8f, 9.4f, 14.8f, 11.6f, 12, 11.6f, 12, 13.8f)); g.FillEllipse(fill, R(b, 10.9f, 15.9f, 2.2f, 2.2f)); break;
            case "plus": g.DrawLines(p, P(b, 12, 5, 12, 19)); g.DrawLines(p, P(b, 5, 12, 19, 12)); break;
          }
        }
      }
      // This puts back the mode saved before drawing, so the caller's Graphics keeps its setting.
      g.SmoothingMode = old;
    }
  }
}
