/*
 * Builds the drag cursor for sidebar pages. Render draws a rounded pill in the group colour with
 * the label and, for more than one item, a round count badge, sized from the DPI and the source
 * row width. PageDragVisual turns that bitmap into a native cursor by way of a temporary icon,
 * places the hotspot and wraps the handle in a Cursor; Dispose releases both. RoundedRectangle
 * supplies the pill outline.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CalteFen;

/// <summary>Shared simplified visual primitives for sidebar rows, controls, and drag previews.</summary>
internal static class SidebarVisuals {
  /// <summary>
  /// Four quarter arcs clockwise from the top-left corner; the diameter is capped by the shorter
  /// side, so radius 8 on a 30 by 10 box gives 10, and a non-positive radius yields a plain
  /// rectangle.
  /// </summary>
  internal static GraphicsPath RoundedRectangle(RectangleF bounds, float radius) {
    var path = new GraphicsPath();
    float diameter = Math.Min(Math.Max(0, radius * 2), Math.Min(bounds.Width, bounds.Height));
    if (diameter <= 0) {
      path.AddRectangle(bounds);
      return path;
    }
    var arc = new RectangleF(bounds.X, bounds.Y, diameter, diameter);
    path.AddArc(arc, 180, 90);
    arc.X = bounds.Right - diameter;
    path.AddArc(arc, 270, 90);
    arc.Y = bounds.Bottom - diameter;
    path.AddArc(arc, 0, 90);
    arc.X = bounds.Left;
    path.AddArc(arc, 90, 90);
    path.CloseFigure();
    return path;
  }
}

/// <summary>Native drag cursor showing a labelled pill with an optional item-count badge.</summary>
internal sealed class PageDragVisual : IDisposable {
  private readonly nint _handle;
  private bool _disposed;

  internal Cursor Cursor { get; }
  internal Size PreviewSize { get; }
  internal int ItemCount { get; }

  internal PageDragVisual(string label, Color groupColor, int dpi, int sourceWidth = 0, int itemCount = 1) {
    ItemCount = Math.Max(1, itemCount);
    using Bitmap drawing = Render(label, groupColor, dpi, sourceWidth, ItemCount);
    PreviewSize = drawing.Size;
    // The temporary icon supplies, through GetIconInfo, the mask and colour bitmaps that
    // CreateIconIndirect needs.
    nint icon = drawing.GetHicon();
    IconInfo info = default;
    try {
      if (!GetIconInfo(icon, out info)) throw new Win32Exception();
      // IsIcon false makes CreateIconIndirect build a cursor, which uses the hotspot fields.
      info.IsIcon = false;
      float scale = dpi / 96f;
      // One item puts the hotspot at the top-left; several put it 28 px scaled across and half the
      // height down, just right of the badge, which spans 4 to 24 at 96 DPI, giving (28, 14).
      info.XHotspot = (uint)(ItemCount > 1
          ? Math.Clamp((int)Math.Round(28 * scale), 0, drawing.Width - 1) : 0);
      info.YHotspot = (uint)(ItemCount > 1 ? Math.Clamp(drawing.Height / 2, 0, drawing.Height - 1) : 0);
      _handle = CreateIconIndirect(ref info);
      if (_handle == nint.Zero) throw new Win32Exception();
      Cursor = new Cursor(_handle);
    }
    finally {
      // The temporary icon and both bitmaps from GetIconInfo are freed whether or not the cursor
      // was made; the cursor handle is kept until Dispose.
      DestroyIcon(icon);
      if (info.Mask != nint.Zero) DeleteObject(info.Mask);
      if (info.Color != nint.Zero) DeleteObject(info.Color);
    }
  }

  internal static Bitmap Render(string label, Color groupColor, int dpi, int sourceWidth = 0, int itemCount = 1) {
    float scale = dpi / 96f;
    // A 10 pt font measured and drawn on bitmaps whose resolution is set to dpi, so the text
    // scales with it.
    using var font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Point);
    using var measureBitmap = new Bitmap(1, 1);
    measureBitmap.SetResolution(dpi, dpi);
    using Graphics measure = Graphics.FromImage(measureBitmap);
    int labelWidth = (int)Math.Ceiling(measure.MeasureString(label, font).Width);
    itemCount = Math.Max(1, itemCount);
    int badgeWidth = itemCount > 1 ? (int)Math.Ceiling(20 * scale) : 0;
    int badgeGap = itemCount > 1 ? (int)Math.Ceiling(6 * scale) : 0;
    int padding = (int)Math.Ceiling(9 * scale);
    // Room left of the label for the badge and its gap: 26 px at 96 DPI with a badge, 0 without.
    int stackReserve = badgeWidth + badgeGap;
    int preferred = labelWidth + padding * 2;
    int compact = (int)Math.Ceiling(96 * scale);
    int maximum = (int)Math.Ceiling(200 * scale);
    // With a source width, the preferred width is kept between the smaller of 96 px (scaled) and
    // the source width, and the source width itself. At 96 DPI, a 150 px label with 9 px padding
    // prefers 168, and a source of 80 gives 80. Without a source width, the pill is at most 200
    // px (scaled).
    int width = sourceWidth > 0
        ? Math.Clamp(preferred, Math.Min(compact, sourceWidth), sourceWidth)
        : Math.Min(maximum, preferred);
    int height = Math.Max(1, (int)Math.Round(SidebarPageList.PageRowHeight * scale));
    // Premultiplied 32-bit ARGB cleared to transparent, so the corners outside the pill stay
    // see-through in the cursor.
    var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    bitmap.SetResolution(dpi, dpi);
    using Graphics graphics = Graphics.FromImage(bitmap);
    graphics.Clear(Color.Transparent);
    graphics.SmoothingMode = SmoothingMode.AntiAlias;
    // The pill path is inset half a pixel so its outline stays inside the bitmap; the corner
    // radius is 8 px scaled, at least 5.
    graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
    using GraphicsPath shape = SidebarVisuals.RoundedRectangle(
        new RectangleF(0.5f, 0.5f, width - 1, height - 1), Math.Max(5, 8 * scale));
    using var fill = new SolidBrush(groupColor);
    graphics.FillPath(fill, shape);
    using Pen outline = new(Color.FromArgb(155, ControlPaint.Dark(groupColor, 0.32f)), Math.Max(1, scale));
    // Outline is the group colour darkened and partly transparent, at least 1 px wide.
    graphics.DrawPath(outline, shape);
    using var text = new SolidBrush(Color.FromArgb(35, 41, 52));
    using var format = new StringFormat {
      Alignment = StringAlignment.Near,
      LineAlignment = StringAlignment.Center,
      FormatFlags = StringFormatFlags.NoWrap
    };
    // Label starts after the padding and badge room, centred vertically on one line, in a box at
    // least 1 px wide.
    graphics.DrawString(label, font, text,
        new RectangleF(padding + stackReserve, 0, Math.Max(1, width - padding * 2 - stackReserve), height),
        format);

    if (itemCount > 1) {
      // Diameter is 20 px scaled, shrunk if needed to leave a margin within the pill height; the
      // badge sits at the same left inset and is centred vertically.
      int diameter = Math.Min(badgeWidth, height - Math.Max(2, (int)Math.Round(4 * scale)));
      var badge = new RectangleF(Math.Max(2, (int)Math.Round(4 * scale)),
          (height - diameter) / 2f, diameter, diameter);
      using var badgeFill = new SolidBrush(Color.FromArgb(225, 45, 53, 66));
      graphics.FillEllipse(badgeFill, badge);
      // Count font is sized in pixels, 8.5 scaled and never under 7.
      using var countFont = new Font("Segoe UI", Math.Max(7, 8.5f * scale), FontStyle.Bold, GraphicsUnit.Pixel);
      using var countText = new SolidBrush(Color.White);
      using var countFormat = new StringFormat {
        Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
        FormatFlags = StringFormatFlags.NoWrap
      };
      graphics.DrawString(itemCount.ToString(), countFont, countText, badge, countFormat);
    }
    return bitmap;
  }

  /// <summary>
  /// Repeat calls do nothing; the Cursor wrapper is disposed before the native cursor handle is
  /// destroyed.
  /// </summary>
  public void Dispose() {
    if (_disposed) return;
    _disposed = true;
    Cursor.Dispose();
    DestroyCursor(_handle);
  }

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool GetIconInfo(nint icon, out IconInfo info);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern nint CreateIconIndirect(ref IconInfo info);

  [DllImport("user32.dll")]
  private static extern bool DestroyIcon(nint icon);

  [DllImport("user32.dll")]
  private static extern bool DestroyCursor(nint cursor);

  [DllImport("gdi32.dll")]
  private static extern bool DeleteObject(nint value);

  /// <summary>
  /// Field order and types follow the native ICONINFO structure that GetIconInfo fills and
  /// CreateIconIndirect reads.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct IconInfo {
    [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
    public uint XHotspot;
    public uint YHotspot;
    public nint Mask;
    public nint Color;
  }
}
