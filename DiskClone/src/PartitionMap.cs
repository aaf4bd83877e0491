/*
 * Draws a disk as a horizontal bar, showing either the original layout (Before) or the proposed
 * plan with its new partitions. In plan view, editable partitions get a white grip on their right
 * edge. The control never changes the plan itself. Clicks and drags are only reported through
 * SelectedChanged, ResizeRequested and Hint, and the owner is expected to update Plan and repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiskClone {
public sealed class PartitionMap : Control {
  public PartitionPlan Plan; public bool Before; public Action<int, long> ResizeRequested; public Action<int> SelectedChanged; public Action<string> Hint;
  /// <summary>
  /// dragOffset keeps the gap between the press point and the partition's end, so the edge does not
  /// jump when a drag starts.
  /// </summary>
  bool dragging; int dragOffset; public int Selected = -1;
  public PartitionMap() { DoubleBuffered = true; Height = 82; Dock = DockStyle.Fill; BackColor = Theme.Surface; SetStyle(ControlStyles.ResizeRedraw, true); }
  /// <summary>
  /// Returns 1 when no plan is loaded, so that X never divides by zero.
  /// </summary>
  long Capacity { get { return Plan != null ? (Before ? Plan.Original.Capacity : Plan.Capacity) : 1; } }
  /// <summary>
  /// Maps a byte position onto a track between 12 px margins, clamped to its ends. At width 424 the
  /// track is 400 px, so 25 GiB of 100 GiB lands at 112.
  /// </summary>
  int X(long bytes) { return 12 + (int)Math.Min(Math.Max(1, Width - 24), Math.Max(0.0, bytes * (double)Math.Max(1, Width - 24) / Math.Max(1, Capacity))); }
  long At(PartitionItem p) { return Before ? p.Offset : p.Start; }
  int End(int i) { var p = Plan.Original.Parts[i]; return X(At(p) + (Before ? p.Size : p.Desired)); }
  /// <summary>
  /// Finds the editable partition whose grip centre (7 px left of its end) is nearest, within 17
  /// px. On a tie the lower index wins. Original view has no grips.
  /// </summary>
  int GripAt(int x) { if (Before || Plan == null) return -1; int best = -1; int distance = 18; for (int i = 0; i < Plan.Original.Parts.Length; i++) { if (!Plan.Original.Parts[i].Editable) continue; int d = Math.Abs(x - (End(i) - 7)); if (d < distance) { best = i; distance = d; } } return best; }
  void Notice(string message) { if (Hint != null) Hint(message); }
  protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); if (Plan == null) { TextRenderer.DrawText(e.Graphics, "Načtěte rozložení disku", Font, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; } var g = e.Graphics; using (var b = new SolidBrush(Color.FromArgb(238, 242, 247))) g.FillRectangle(b, 12, 10, Math.Max(1, Width - 24), Height - 20);
    if (!Before) foreach (PartitionItem part in Plan.NewParts) { var r = new Rectangle(X(part.Offset), 10, Math.Max(3, X(part.Offset + part.Desired) - X(part.Offset) - 2), Height - 20); using (var b = new SolidBrush(Theme.Good)) g.FillRectangle(b, r); TextRenderer.DrawText(g, "NOVÝ " + part.FileSystem, Font, r, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); }
    // A partition turns red when its size runs past the end of the capacity.
    for (int i = 0; i < Plan.Original.Parts.Length; i++) { var p = Plan.Original.Parts[i]; long s = Before ? p.Size : p.Desired; int x = X(At(p)), end = End(i); var r = new Rectangle(x, 10, Math.Max(3, end - x - 2), Height - 20); var c = Before ? Theme.Idle : (p.Editable ? Theme.Blue : (p.Move > 0 ? Theme.Good : Theme.Muted)); if (s > Capacity - At(p)) c = Theme.Bad;
      // Labels are drawn only on blocks wider than 65 px.
      using (var b = new SolidBrush(c)) g.FillRectangle(b, r); using (var pen = new Pen(i == Selected && !Before ? Theme.BluePressed : Color.White, i == Selected && !Before ? 3 : 1)) g.DrawRectangle(pen, r); if (r.Width > 65) TextRenderer.DrawText(g, p.Number + "  " + p.Name + "\n" + ((double)s / 1024 / 1024 / 1024).ToString("0.###") + " GiB" + (Before ? " · náhled" : ""), Font, Rectangle.Inflate(r, -8, -4), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak); if (!Before && p.Editable) { var grip = new Rectangle(Math.Max(12, end - 16), Height / 2 - 17, 12, 34); using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, grip); using (var pen = new Pen(Theme.Blue, 1)) { g.DrawLine(pen, grip.X + 4, grip.Y + 9, grip.X + 4, grip.Bottom - 9); g.DrawLine(pen, grip.X + 8, grip.Y + 9, grip.X + 8, grip.Bottom - 9); } } } }
  /// <summary>
  /// Grips are hit-tested before block bodies, and bodies are searched from the last partition
  /// back. A click still selects in original view or on fixed partitions; only a press on the
  /// selected partition's own grip starts a drag.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (Plan == null) { Notice("Nejprve klikněte na Načíst rozložení."); return; } if (e.Button != MouseButtons.Left) return; Focus(); int i = GripAt(e.X); if (i < 0) for (int n = Plan.Original.Parts.Length - 1; n >= 0; n--) { if (e.X >= X(At(Plan.Original.Parts[n])) && e.X <= End(n)) { i = n; break; } } if (i < 0) { Notice("Pro vytvoření oddílu použijte tlačítko Nový oddíl…"); return; } Selected = i; if (SelectedChanged != null) SelectedChanged(i); var p = Plan.Original.Parts[i]; if (Before) { Notice("Původní rozložení je pouze náhled. Pro změnu použijte spodní modrý pruh Návrh."); return; } if (!p.Editable) { Notice(ResizeRules.Explain(Plan, i)); return; } dragging = GripAt(e.X) == i; dragOffset = e.X - End(i); Capture = dragging; if (!dragging) Notice("Vybraný oddíl: " + p.Name + ". Táhněte bílý úchyt vpravo nebo použijte Změnit velikost."); Invalidate(); }
  /// <summary>
  /// The pointer position is converted back to bytes. The minimum is rounded up and the maximum
  /// down to whole MiB, so a 1,500,000 byte minimum becomes 2 MiB. If no size fits, an explanation
  /// is shown instead.
  /// </summary>
  protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!dragging) { Cursor = GripAt(e.X) >= 0 ? Cursors.SizeWE : Cursors.Hand; return; } if (Plan == null || Selected < 0) return; var p = Plan.Original.Parts[Selected]; long cur = (long)((e.X - dragOffset - 12) * (double)Capacity / Math.Max(1, Width - 24)); long min = (p.Minimum + 1048575) / 1048576 * 1048576, max = Plan.MaxSize(p) / 1048576 * 1048576; if (max < min) { Notice(ResizeRules.Explain(Plan, Selected)); return; } long desired = Math.Max(min, Math.Min(max, (cur - At(p)) / 1048576 * 1048576)); if (ResizeRequested != null) ResizeRequested(Selected, desired); }
  protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
  /// <summary>
  /// If mouse capture is lost elsewhere, the drag ends.
  /// </summary>
  protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) dragging = false; }
}
}
