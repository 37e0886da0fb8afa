/*
 * Shows the sidebar's pages as a user-painted list box that, during a drag, opens an animated gap
 * at the insertion point by changing native item heights. BeginAnimatedDragLayout records each
 * item's base height, SetInsertionTarget or InsertionIndex moves the gap, a timer eases the new
 * gap open and the old one shut, and EndAnimatedDragLayout puts the base heights back. Hit tests
 * such as InsertionAt, PageIndexAt and PageItemIndexAt work on content bounds: the part of each
 * grown row where its content is drawn, shifted by the gaps and the pointer anchor. WndProc routes
 * Ctrl clicks, header clicks and armed drag moves past the native selection logic.
 */
using System.Runtime.InteropServices;

namespace CalteFen;

/// <summary>
/// Page list with animated insertion-gap dragging and Ctrl multi-selection.
/// </summary>
internal sealed class SidebarPageList : ListBox {
  private const int WmMouseMove = 0x0200;
  private const int WmLeftButtonDown = 0x0201;
  private const int WmLeftButtonUp = 0x0202;
  private const int WmSetRedraw = 0x000B;
  private const int LbSetItemHeight = 0x01A0;
  private const int ItemHeightLimit = 255;
  private const int MouseKeyLeftButton = 0x0001;
  private const int MouseKeyControl = 0x0008;
  /// <summary>
  /// Heights captured by BeginAnimatedDragLayout, one per item; empty outside a drag, and when its
  /// length differs from Items.Count the animated layout and the restore are skipped.
  /// </summary>
  private int[] _baseItemHeights = [];
  internal const int PageRowHeight = 28;
  internal const int GroupHeaderHeight = 42;
  internal const int InsertionGapHeight = 51;
  private readonly System.Windows.Forms.Timer _gapAnimationTimer;
  /// <summary>
  /// The current target slot and the slot still closing, each with its own eased gap height; -1
  /// means no slot, and Items.Count means after the last item.
  /// </summary>
  private int _insertionIndex = -1;
  private int _previousInsertionIndex = -1;
  /// <summary>
  /// Client Y the landing slot is pulled toward, or -1 for no pull.
  /// </summary>
  private int _insertionAnchorY = -1;
  private float _insertionGapHeight;
  private float _previousInsertionGapHeight;
  /// <summary>
  /// Set by BeginPageDragGesture, cleared by EndPageDragGesture or a left button up; while set,
  /// WndProc hands left-button mouse moves straight to OnMouseMove.
  /// </summary>
  private bool _pageDragGestureArmed;

  internal SidebarPageList() {
    // With UserPaint the native list draws no rows; OnPaint raises OnDrawItem itself.
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    DoubleBuffered = true;
    // About 60 ticks per second; AnimateInsertionGap stops the timer once both gaps settle.
    _gapAnimationTimer = new System.Windows.Forms.Timer { Interval = 16 };
    _gapAnimationTimer.Tick += (_, _) => AnimateInsertionGap();
  }

  internal bool SmoothPaintingEnabled => DoubleBuffered;

  // Mono's Windows Forms has no Control.DeviceDpi; the control's graphics report the same resolution.
  private new int DeviceDpi {
    get {
      using Graphics graphics = CreateGraphics();
      return (int)Math.Round(graphics.DpiX);
    }
  }

  protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.Clear(BackColor);
    // Starts two rows above TopIndex because content raised by VisualShiftExtent can reach into
    // view from rows scrolled just above the top.
    for (int i = Math.Max(0, TopIndex - 2); i < Items.Count; i++) {
      Rectangle bounds = GetItemRectangle(i);
      // The clip test widens each row by the gap shift and anchor correction so content moved
      // outside its native rectangle is still repainted.
      Rectangle expanded = Rectangle.Inflate(
          bounds, 0, VisualShiftExtent + Math.Abs(InsertionAnchorCorrection) + 2);
      if (expanded.Top >= ClientSize.Height) break;
      if (!expanded.IntersectsWith(e.ClipRectangle)) continue;
      DrawItemState state = GetSelected(i) ? DrawItemState.Selected : DrawItemState.None;
      OnDrawItem(new DrawItemEventArgs(e.Graphics, Font, bounds, i, state, ForeColor, BackColor));
    }
  }

  protected override void OnSelectedIndexChanged(EventArgs e) {
    base.OnSelectedIndexChanged(e);
    Invalidate();
  }

  /// <summary>
  /// True only while WndProc raises OnMouseDown for a Ctrl click on a page or a header click with
  /// Ctrl held; the finally resets it, so handlers can read it only during that call.
  /// </summary>
  internal bool ControlPageSelectionInProgress { get; private set; }
  internal bool PageDragGestureArmed => _pageDragGestureArmed;

  internal void BeginPageDragGesture() => _pageDragGestureArmed = true;

  internal void EndPageDragGesture() => _pageDragGestureArmed = false;

  internal int InsertionIndex {
    get => _insertionIndex;
    set => SetInsertionTarget(value, -1);
  }

  internal void SetInsertionTarget(int value, int anchorY) {
    if (_insertionIndex == value) return;
    // Returning to the slot that is still closing swaps the two, so that gap reopens from whatever
    // height it has shrunk to instead of from zero, and the slot just left starts closing.
    if (value == _previousInsertionIndex) {
      (_previousInsertionIndex, _insertionIndex) = (_insertionIndex, value);
      (_previousInsertionGapHeight, _insertionGapHeight) = (_insertionGapHeight, _previousInsertionGapHeight);
    }
    else {
      // Otherwise the old target becomes the closing slot, any slot that was closing loses its gap
      // at once, and the new slot starts at 0.
      _previousInsertionIndex = _insertionIndex;
      _previousInsertionGapHeight = _insertionGapHeight;
      _insertionIndex = value;
      _insertionGapHeight = 0;
    }

    // The anchor is kept only when both the target and anchorY are non-negative, clamped into the
    // client height.
    _insertionAnchorY = value >= 0 && anchorY >= 0 ? Math.Clamp(anchorY, 0, Math.Max(0, ClientSize.Height)) : -1;
    _gapAnimationTimer.Start();
    // One step runs at once so the layout reacts within this call.
    AnimateInsertionGap();
  }

  internal int CurrentInsertionGapHeight => (int)Math.Round(_insertionGapHeight);

  /// <summary>
  /// Must run before targets are set during a drag, since without captured base heights
  /// ApplyAnimatedLayout does nothing; baseHeightProvider is called once per item index.
  /// </summary>
  internal void BeginAnimatedDragLayout(Func<int, int> baseHeightProvider) {
    _gapAnimationTimer.Stop();
    _previousInsertionIndex = -1;
    _insertionIndex = -1;
    _insertionGapHeight = 0;
    _previousInsertionGapHeight = 0;
    _insertionAnchorY = -1;
    _baseItemHeights = [.. Enumerable.Range(0, Items.Count).Select(baseHeightProvider)];
    ApplyAnimatedLayout();
  }

  internal void EndAnimatedDragLayout() {
    _gapAnimationTimer.Stop();
    // Heights are restored only when the handle exists and the item count still matches the
    // capture; the gap state is cleared either way.
    if (IsHandleCreated && _baseItemHeights.Length == Items.Count) {
      BeginUpdate();
      try {
        for (int i = 0; i < _baseItemHeights.Length; i++) {
            if (GetItemHeight(i) != _baseItemHeights[i]) SetNativeItemHeight(i, _baseItemHeights[i]);
        }
      }
      finally {
        EndUpdate();
      }
    }

    _baseItemHeights = [];
    _previousInsertionIndex = -1;
    _insertionIndex = -1;
    _insertionGapHeight = 0;
    _previousInsertionGapHeight = 0;
    _insertionAnchorY = -1;
    Invalidate();
  }

  /// <summary>
  /// Gaps above the item plus, for the last item only, gaps for insertion after the end.
  /// </summary>
  internal int AdditionalGapHeight(int itemIndex) => GapBefore(itemIndex) + GapAfter(itemIndex);

  internal Rectangle ContentBounds(int itemIndex, Rectangle itemBounds) {
    Rectangle bounds = BaseContentBounds(itemIndex, itemBounds);
    bounds.Offset(0, InsertionAnchorCorrection);
    return bounds;
  }

  /// <summary>
  /// Content sits below the gap before it and above the gap after it, and every item is raised by
  /// VisualShiftExtent. With a 51 px gap fully open before item 3 and nothing closing, the shift is
  /// 26, so item 3's content starts 25 px below its row top and every other item's 26 px above.
  /// </summary>
  private Rectangle BaseContentBounds(int itemIndex, Rectangle itemBounds) {
    int before = GapBefore(itemIndex);
    int after = GapAfter(itemIndex);
    return new Rectangle(
        itemBounds.Left,
        itemBounds.Top + before - VisualShiftExtent,
        itemBounds.Width,
        Math.Max(1, itemBounds.Height - before - after));
  }

  private int VisualShiftExtent =>
      (int)Math.Round((_insertionGapHeight + _previousInsertionGapHeight) / 2d);

  /// <summary>
  /// Moves the content so the centre of the landing slot follows the pointer's anchor. The move
  /// grows with how far the gap has opened and is capped at one page row (±28 px). With the anchor
  /// 40 px below the centre and the gap half open, the content moves 20 px.
  /// </summary>
  private int InsertionAnchorCorrection {
    get {
      if (_insertionIndex < 0 || _insertionAnchorY < 0
          || _insertionGapHeight < 1 || Items.Count == 0) return 0;
      Rectangle landing = BaseInsertionLandingBounds(_insertionIndex, _insertionGapHeight);
      int landingCenter = landing.Top + landing.Height / 2;
      // Same DPI-scaled full gap height that AnimateInsertionGap aims for, so the pull reaches
      // full strength once the gap is fully open.
      int targetGap = Math.Max(
          InsertionGapHeight,
          (int)Math.Round(InsertionGapHeight * DeviceDpi / 96d));
      float visualExpansion = Math.Clamp(_insertionGapHeight / targetGap, 0, 1);
      return (int)Math.Round(Math.Clamp(
          (_insertionAnchorY - landingCenter) * visualExpansion, -PageRowHeight, PageRowHeight));
    }
  }

  internal int InsertionAt(Point point) {
    if (Items.Count == 0) return 0;
    // While the current gap is at least 4 px open, a pointer anywhere in its landing slot keeps
    // the same target, so the target holds while rows move under the pointer.
    if (_insertionIndex >= 0 && _insertionGapHeight >= 4) {
      Rectangle landing = InsertionLandingBounds(_insertionIndex, _insertionGapHeight);
      if (landing.Contains(new Point(ClientSize.Width / 2, point.Y))) return _insertionIndex;
    }
    // Fallback when no page-row edge lies within 30 px: above the client area inserts at TopIndex,
    // anywhere else at the end.
    int pointerEdge = point.Y < 0 ? TopIndex : Items.Count;
    int pointerDistance = int.MaxValue;
    for (int index = Math.Max(0, TopIndex - 2); index < Items.Count; index++) {
      if (Items[index] is NewPdfDropTarget) continue;
      Rectangle bounds = ContentBounds(index, GetItemRectangle(index));
      if (bounds.Top > ClientSize.Height + 30) break;
      // The page row is the bottom 28 px of the content; a taller item's upper part, such as a
      // group header, lies above boundary, and a pointer there inserts before the item.
      int boundary = Math.Max(bounds.Top, bounds.Bottom - PageRowHeight);
      if (point.Y >= bounds.Top && point.Y < boundary) return index;
      // Otherwise the nearest edge within 30 px wins, top meaning before the item and bottom
      // after. Page row 100 to 128 with the pointer at 120 gives distances 20 and 8, so index + 1;
      // ties keep the earlier candidate.
      foreach (var candidate in new[] { (Insertion: index, Edge: boundary), (Insertion: index + 1, Edge: boundary + PageRowHeight) }) {
        int distance = Math.Abs(point.Y - candidate.Edge);
        if (distance > 30 || distance >= pointerDistance) continue;
        pointerDistance = distance;
        pointerEdge = candidate.Insertion;
      }
    }
    return pointerEdge;
  }

  /// <summary>
  /// Finds the row by native IndexFromPoint but accepts only the bottom 28 px of its shifted
  /// content; headers, gaps and new-PDF rows give -1.
  /// </summary>
  internal int PageIndexAt(Point point) {
    int index = IndexFromPoint(point);
    if (index < 0 || index >= Items.Count || Items[index] is NewPdfDropTarget) return -1;
    Rectangle bounds = ContentBounds(index, GetItemRectangle(index));
    Rectangle grabArea = new(bounds.Left, Math.Max(bounds.Top, bounds.Bottom - PageRowHeight),
        bounds.Width, PageRowHeight);
    return grabArea.Contains(point) ? index : -1;
  }

  /// <summary>
  /// Searches rows by their drawn content bounds, so a point in a gap or shifted header maps to the
  /// row actually drawn there.
  /// </summary>
  internal int PageItemIndexAt(Point point) {
    int index = VisualItemIndexAt(point);
    return index < 0 || index >= Items.Count || Items[index] is NewPdfDropTarget
        || !ContentBounds(index, GetItemRectangle(index)).Contains(point) ? -1 : index;
  }

  internal bool NewPdfTargetAt(Point point) {
    int index = VisualItemIndexAt(point);
    if (index < 0 || index >= Items.Count || Items[index] is not NewPdfDropTarget) return false;
    Rectangle itemBounds = GetItemRectangle(index);
    return Rectangle.Intersect(ContentBounds(index, itemBounds), itemBounds).Contains(point);
  }

  private int VisualItemIndexAt(Point point) {
    for (int index = Math.Max(0, TopIndex - 2); index < Items.Count; index++) {
      Rectangle bounds = ContentBounds(index, GetItemRectangle(index));
      if (bounds.Top > ClientSize.Height) break;
      if (bounds.Contains(point)) return index;
    }
    return -1;
  }

  /// <summary>
  /// Index the item ends at once removed from source: source 2 with insertion 5 gives 4, with 1
  /// gives 1, and insertion 2 or 3 both leave it at 2.
  /// </summary>
  internal static int Destination(int source, int insertion) =>
      insertion <= source ? insertion : insertion - 1;

  protected override void WndProc(ref Message message) {
    if (message.Msg == WmMouseMove && _pageDragGestureArmed
        && (message.WParam.ToInt64() & MouseKeyLeftButton) != 0) {
      long position = message.LParam.ToInt64();
      // Coordinates are the signed low and high words of LParam, so positions left of or above the
      // control stay negative.
      var point = new Point(unchecked((short)(position & 0xFFFF)),
          unchecked((short)((position >> 16) & 0xFFFF)));
      OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, point.X, point.Y, 0));
      message.Result = nint.Zero;
      return;
    }
    // The message still falls through to native handling below.
    if (message.Msg == WmLeftButtonUp) _pageDragGestureArmed = false;
    if (message.Msg == WmLeftButtonDown && Enabled) {
      long position = message.LParam.ToInt64();
      var point = new Point(
          unchecked((short)(position & 0xFFFF)),
          unchecked((short)((position >> 16) & 0xFFFF)));
      // Checked before the Ctrl case: a press inside a row's content but outside its page grab
      // area, such as a header.
      if (PageIndexAt(point) < 0 && PageItemIndexAt(point) >= 0) {
        // Clicks on group headers bypass the native selection handling.
        Focus();
        ControlPageSelectionInProgress = (message.WParam.ToInt64() & MouseKeyControl) != 0;
        try {
          // Only handlers see the press; the native list never does, so its selection stays as it
          // was.
          OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
        } finally {
          ControlPageSelectionInProgress = false;
        }
        message.Result = nint.Zero;
        return;
      }
    }
    if (message.Msg == WmLeftButtonDown && Enabled
        && (message.WParam.ToInt64() & MouseKeyControl) != 0) {
      long position = message.LParam.ToInt64();
      var point = new Point(
          unchecked((short)(position & 0xFFFF)),
          unchecked((short)((position >> 16) & 0xFFFF)));
      int index = PageIndexAt(point);
      if (index >= 0) {
        Focus();
        // Ctrl on a page toggles that page alone, and skipping the native handler keeps the other
        // selections.
        SetSelected(index, !GetSelected(index));
        ControlPageSelectionInProgress = true;
        try {
          OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
        } finally {
          ControlPageSelectionInProgress = false;
        }
        message.Result = nint.Zero;
        return;
      }
    }
    // Pressing a page of an existing multi-selection keeps that selection intact.
    if (message.Msg == WmLeftButtonDown && Enabled
        && (message.WParam.ToInt64() & MouseKeyControl) == 0) {
      long position = message.LParam.ToInt64();
      var point = new Point(
          unchecked((short)(position & 0xFFFF)),
          unchecked((short)((position >> 16) & 0xFFFF)));
      int index = PageIndexAt(point);
      if (index >= 0 && GetSelected(index) && SelectedIndices.Count > 1) {
        Focus();
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
        message.Result = nint.Zero;
        return;
      }
    }
    // Everything else, including plain clicks on unselected or singly selected pages, gets native
    // handling.
    base.WndProc(ref message);
  }

  private Rectangle InsertionLandingBounds(int insertionIndex, float height) {
    Rectangle bounds = BaseInsertionLandingBounds(insertionIndex, height);
    bounds.Offset(0, InsertionAnchorCorrection);
    return bounds;
  }

  private Rectangle BaseInsertionLandingBounds(int insertionIndex, float height) {
    int visibleHeight = Math.Max(1, (int)Math.Round(height));
    // At or past the end the slot lies under the last item's content; otherwise it is the strip
    // just above the target item's content. Callers check that Items is not empty first.
    if (insertionIndex >= Items.Count) {
      Rectangle last = BaseContentBounds(Items.Count - 1, GetItemRectangle(Items.Count - 1));
      return new Rectangle(0, last.Bottom, ClientSize.Width, visibleHeight);
    }
    Rectangle itemBounds = BaseContentBounds(insertionIndex, GetItemRectangle(insertionIndex));
    return new Rectangle(0, itemBounds.Top - visibleHeight, ClientSize.Width, visibleHeight);
  }

  private int GapBefore(int itemIndex) {
    int gap = 0;
    if (_insertionIndex == itemIndex) gap += (int)Math.Round(_insertionGapHeight);
    if (_previousInsertionIndex == itemIndex) gap += (int)Math.Round(_previousInsertionGapHeight);
    return gap;
  }

  private int GapAfter(int itemIndex) {
    // Only the last item carries gaps for slots at or beyond Items.Count.
    if (itemIndex != Items.Count - 1) return 0;
    int gap = 0;
    if (_insertionIndex >= Items.Count) gap += (int)Math.Round(_insertionGapHeight);
    if (_previousInsertionIndex >= Items.Count) gap += (int)Math.Round(_previousInsertionGapHeight);
    return gap;
  }

  private void AnimateInsertionGap() {
    // 51 px scaled by DPI but never below 51, so 64 at 120 DPI; with no target the gap closes to
    // 0.
    int targetHeight = _insertionIndex >= 0
        ? Math.Max(InsertionGapHeight,
            (int)Math.Round(InsertionGapHeight * DeviceDpi / 96d))
        : 0;
    _insertionGapHeight = EaseTowards(_insertionGapHeight, targetHeight);
    _previousInsertionGapHeight = EaseTowards(_previousInsertionGapHeight, 0);
    // A closed gap's slot is forgotten, which lets the timer stop.
    if (_previousInsertionGapHeight <= 0) _previousInsertionIndex = -1;
    ApplyAnimatedLayout();
    if (Math.Abs(_insertionGapHeight - targetHeight) < 0.01f && _previousInsertionIndex < 0)
      _gapAnimationTimer.Stop();
  }

  /// <summary>
  /// Moves 15% of the remaining distance per tick and snaps within 0.35 px; opening from 0 to 51
  /// takes about 31 ticks.
  /// </summary>
  private static float EaseTowards(float current, float target) {
    float eased = current + (target - current) * 0.15f;
    return Math.Abs(target - eased) < 0.35f ? target : eased;
  }

  private void ApplyAnimatedLayout() {
    if (!IsHandleCreated || _baseItemHeights.Length != Items.Count) return;
    // Redraw is off while heights change so the list is not repainted per item; the finally turns
    // it back on even if a call throws.
    SendMessage(Handle, WmSetRedraw, nint.Zero, nint.Zero);
    try {
      for (int i = 0; i < _baseItemHeights.Length; i++) {
        // Native heights are kept within 1 to 255 px, so a tall row plus a gap cannot exceed the
        // limit.
        int height = Math.Clamp(_baseItemHeights[i] + AdditionalGapHeight(i), 1, ItemHeightLimit);
        if (GetItemHeight(i) != height) SetNativeItemHeight(i, height);
      }
    }
    finally {
      SendMessage(Handle, WmSetRedraw, 1, nint.Zero);
    }
    Invalidate();
  }

  private void SetNativeItemHeight(int index, int height) =>
      SendMessage(Handle, LbSetItemHeight, index, Math.Clamp(height, 1, ItemHeightLimit));

  protected override void Dispose(bool disposing) {
    if (disposing) _gapAnimationTimer.Dispose();
    base.Dispose(disposing);
  }

  [DllImport("user32.dll")]
  private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
}
