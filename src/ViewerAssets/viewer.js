// calteFen viewer page. The contract with MainForm is in shared/VIEWER.md: the functions on
// `window` below are called with ExecuteScriptAsync, and the page answers with
// chrome.webview.postMessage({type, ...}). Page numbers are 1-based positions in the displayed
// order; "loaded pages" are the pages of the PDF as loaded (0-based index).

const PDFJS_DIR = "./pdfjs/";
const FONT_SIZE = 12; // points, for text typed into the page
const LINE_FACTOR = 1.35; // line height pdf.js uses for FreeText appearance streams
const PRINT_DPI = 150;
const MAX_CANVAS_PIXELS = 16 * 1024 * 1024;
const MIN_SCALE = 0.2;
const MAX_SCALE = 6;
const CSS_PER_POINT = 96 / 72;

const post = message => {
  try {
    window.chrome?.webview?.postMessage(message);
  } catch (error) {
    console.error(error);
  }
};
const $ = id => document.getElementById(id);
const el = (tag, className, text) => {
  const element = document.createElement(tag);
  if (className) element.className = className;
  if (text !== undefined) element.textContent = text;
  return element;
};
const emptyCanvas = () => {
  const canvas = el("canvas");
  canvas.width = canvas.height = 0;
  return canvas;
};
const clamp = (value, min, max) => Math.min(max, Math.max(min, value));
const errorText = error => (error && (error.message || String(error))) || "Unbekannter Fehler";

const viewer = $("viewer");
const pagesEl = $("pages");
const gridEl = $("grid");
const placeholder = $("placeholder");

let pdfjsLib = null;
const pdfjsReady = import(PDFJS_DIR + "pdf.min.mjs").then(lib => {
  lib.GlobalWorkerOptions.workerSrc = PDFJS_DIR + "pdf.worker.min.mjs";
  pdfjsLib = lib;
  return lib;
});
pdfjsReady.catch(error => console.error(error));

const state = {
  openSerial: 0,
  loadingTask: null,
  doc: null,
  views: [], // per loaded page: see createView
  keys: [], // per loaded page: "PreviewIdentity:SourceIndex:RotationDelta"
  order: [], // per displayed position: loaded page index
  groups: [], // per displayed position: {document, color, name}
  scale: 1,
  autoFit: true,
  tileMode: false,
  tileWidth: 170,
  currentPage: 1,
  programmaticTop: null,
  selectedPages: new Set(),
  selectedDocs: new Set(),
  anchorPage: null,
  edits: new Map(),
  editCounter: 0,
  dirtyPosted: false,
};

// ---------------------------------------------------------------------------------------------
// Page views and rendering

function createView(page, index) {
  const viewport = page.getViewport({ scale: 1 });
  const wrapper = el("div", "page");
  wrapper.dataset.index = String(index);
  wrapper.style.setProperty("--w", String(viewport.width));
  wrapper.style.setProperty("--h", String(viewport.height));
  const canvas = emptyCanvas();
  wrapper.append(canvas);
  return {
    index,
    page,
    viewport,
    width: viewport.width,
    height: viewport.height,
    rotation: viewport.rotation,
    wrapper,
    canvas,
    renderedScale: 0,
    visible: false,
    thumbCanvas: emptyCanvas(),
    thumbScale: 0,
    thumbVisible: false,
    tile: null,
  };
}

const pageObserver = new IntersectionObserver(entries => {
  for (const entry of entries) {
    const view = state.views[Number(entry.target.dataset.index)];
    if (!view || view.wrapper !== entry.target) continue;
    view.visible = entry.isIntersecting;
    if (!view.visible && view.renderedScale) {
      // Pages far from the view give their pixels back.
      const empty = emptyCanvas();
      view.canvas.replaceWith(empty);
      view.canvas = empty;
      view.renderedScale = 0;
    }
  }
  requestRender();
}, { root: viewer, rootMargin: "100% 0px" });

const thumbObserver = new IntersectionObserver(entries => {
  for (const entry of entries) {
    const view = state.views[Number(entry.target.dataset.index)];
    if (view && view.tile === entry.target) view.thumbVisible = entry.isIntersecting;
  }
  requestRender();
}, { root: viewer, rootMargin: "50% 0px" });

const thumbFit = view => {
  const s = Math.min(state.tileWidth / view.width, (state.tileWidth * 1.3) / view.height);
  return Math.round(s * 1000) / 1000;
};

function outputScale(view, scale) {
  const ratio = scale * (window.devicePixelRatio || 1);
  const pixels = view.width * view.height * ratio * ratio;
  return pixels > MAX_CANVAS_PIXELS ? ratio * Math.sqrt(MAX_CANVAS_PIXELS / pixels) : ratio;
}

async function renderToCanvas(view, ratio, options = {}) {
  const viewport = view.page.getViewport({ scale: ratio });
  const canvas = el("canvas");
  canvas.width = Math.max(1, Math.floor(viewport.width));
  canvas.height = Math.max(1, Math.floor(viewport.height));
  await view.page.render({ canvas, viewport, ...options }).promise;
  return canvas;
}

let renderRunning = false;
function requestRender() {
  if (renderRunning) return;
  renderRunning = true;
  (async () => {
    try {
      for (let job = nextRenderJob(); job; job = nextRenderJob()) await job();
    } finally {
      renderRunning = false;
    }
  })();
}

function nextRenderJob() {
  const doc = state.doc;
  if (!doc) return null;
  for (const index of state.order) {
    const view = state.views[index];
    if (!state.tileMode && view.visible && view.renderedScale !== state.scale) {
      return () => renderPage(view, doc);
    }
    if (state.tileMode && view.thumbVisible && view.thumbScale !== thumbFit(view)) {
      return () => renderThumb(view, doc);
    }
  }
  return null;
}

async function renderPage(view, doc) {
  const scale = state.scale;
  view.renderedScale = scale;
  try {
    const canvas = await renderToCanvas(view, outputScale(view, scale), {
      annotationMode: pdfjsLib.AnnotationMode.ENABLE,
    });
    if (doc !== state.doc || !view.visible || view.renderedScale !== scale) return;
    view.canvas.replaceWith(canvas);
    view.canvas = canvas;
  } catch (error) {
    if (doc === state.doc) console.error("Seite konnte nicht gezeichnet werden", error);
  }
}

async function renderThumb(view, doc) {
  const fit = thumbFit(view);
  view.thumbScale = fit;
  try {
    // Thumbnails show the text typed into the page as well.
    const canvas = await renderToCanvas(view, outputScale(view, fit), {
      annotationMode: pdfjsLib.AnnotationMode.ENABLE_STORAGE,
    });
    if (doc !== state.doc) return;
    view.thumbCanvas.replaceWith(canvas);
    view.thumbCanvas = canvas;
  } catch (error) {
    if (doc === state.doc) console.error("Vorschau konnte nicht gezeichnet werden", error);
  }
}

// ---------------------------------------------------------------------------------------------
// Zoom, scrolling and the current page

function fitScale() {
  const widest = Math.max(1, ...state.order.map(index => state.views[index].width));
  const available = Math.max(100, viewer.clientWidth - 40);
  return clamp(available / widest, MIN_SCALE, 2);
}

function updateLabels() {
  $("zoom-label").textContent = state.tileMode
    ? `${state.tileWidth} px`
    : `${Math.round((state.scale / CSS_PER_POINT) * 100)} %`;
  const count = state.order.length;
  $("page-label").textContent = !state.doc ? "" : state.tileMode
    ? `${count} ${count === 1 ? "Seite" : "Seiten"}`
    : `Seite ${state.currentPage} von ${count}`;
  $("btn-overview").setAttribute("aria-pressed", String(state.tileMode));
}

// Changes the zoom, keeping the point under (clientX, clientY) where it is.
function setScale(scale, clientX, clientY) {
  scale = clamp(scale, MIN_SCALE, MAX_SCALE);
  if (!state.doc || Math.abs(scale - state.scale) < 1e-4) {
    state.scale = scale;
    updateLabels();
    return;
  }
  const box = viewer.getBoundingClientRect();
  const y = clientY === undefined ? box.height / 3 : clientY - box.top;
  const x = clientX === undefined ? box.width / 2 : clientX - box.left;
  const anchor = pageAt(viewer.scrollTop + y);
  const fraction = anchor ? (viewer.scrollTop + y - anchor.offsetTop) / anchor.offsetHeight : 0;
  const ratio = scale / state.scale;
  const left = (viewer.scrollLeft + x) * ratio - x;
  state.scale = scale;
  pagesEl.style.setProperty("--scale", String(scale));
  if (anchor) viewer.scrollTop = anchor.offsetTop + fraction * anchor.offsetHeight - y;
  viewer.scrollLeft = left;
  updateLabels();
  requestRender();
}

function zoomBy(factor, clientX, clientY) {
  if (!state.doc) return;
  if (state.tileMode) {
    state.tileWidth = Math.round(clamp(state.tileWidth * factor, 90, 420));
    gridEl.style.setProperty("--tile-w", String(state.tileWidth));
    for (const index of state.order) sizeSheet(state.views[index]);
    updateLabels();
    requestRender();
    return;
  }
  state.autoFit = false;
  setScale(state.scale * factor, clientX, clientY);
}

function pageAt(y) {
  for (const index of state.order) {
    const wrapper = state.views[index].wrapper;
    if (y < wrapper.offsetTop + wrapper.offsetHeight + 12) return wrapper;
  }
  return null;
}

function mostVisiblePage() {
  const top = viewer.scrollTop;
  const bottom = top + viewer.clientHeight;
  let best = 0;
  let bestVisible = -1;
  for (let position = 0; position < state.order.length; position++) {
    const wrapper = state.views[state.order[position]].wrapper;
    const pageTop = wrapper.offsetTop;
    const pageBottom = pageTop + wrapper.offsetHeight;
    if (pageBottom < top) continue;
    if (pageTop > bottom) break;
    const visible = Math.min(pageBottom, bottom) - Math.max(pageTop, top);
    if (visible > bestVisible + 0.5) {
      best = position + 1;
      bestVisible = visible;
    }
  }
  return best;
}

let scrollQueued = false;
viewer.addEventListener("scroll", () => {
  if (scrollQueued) return;
  scrollQueued = true;
  requestAnimationFrame(() => {
    scrollQueued = false;
    if (drag?.started) updateDrag(drag.lastX, drag.lastY);
    if (state.tileMode || !state.doc) return;
    if (state.programmaticTop !== null && Math.abs(viewer.scrollTop - state.programmaticTop) < 1) return;
    state.programmaticTop = null;
    const page = mostVisiblePage();
    if (page && page !== state.currentPage) {
      state.currentPage = page;
      updateLabels();
      post({ type: "page", page });
    }
  });
});

function goToPage(page, options = {}) {
  const count = state.order.length;
  if (!state.doc || !count) return;
  const position = clamp(Math.round(Number(page)) || 1, 1, count);
  state.currentPage = position;
  const view = state.views[state.order[position - 1]];
  if (state.tileMode) {
    const tile = view.tile;
    if (tile) {
      const top = gridEl.offsetTop + tile.offsetTop;
      if (top < viewer.scrollTop || top + tile.offsetHeight > viewer.scrollTop + viewer.clientHeight) {
        viewer.scrollTop = top - 16;
      }
    }
  } else {
    viewer.scrollTop = view.wrapper.offsetTop - 8 + (options.offset || 0);
    state.programmaticTop = viewer.scrollTop;
  }
  updateLabels();
}

viewer.addEventListener("wheel", event => {
  if (!event.ctrlKey) return;
  event.preventDefault();
  zoomBy(event.deltaY < 0 ? 1.1 : 1 / 1.1, event.clientX, event.clientY);
}, { passive: false });

new ResizeObserver(() => {
  if (state.doc && state.autoFit && !state.tileMode) setScale(fitScale());
}).observe(viewer);

// ---------------------------------------------------------------------------------------------
// Opening and closing

function showPlaceholder(text) {
  placeholder.textContent = text;
  placeholder.hidden = !text;
}

async function teardown() {
  closeFind(false);
  cleanupPrint();
  endDrag(false);
  for (const view of state.views) {
    pageObserver.unobserve(view.wrapper);
    if (view.tile) thumbObserver.unobserve(view.tile);
  }
  pagesEl.replaceChildren();
  gridEl.replaceChildren();
  const task = state.loadingTask;
  Object.assign(state, {
    loadingTask: null, doc: null, views: [], keys: [], order: [], groups: [], currentPage: 1,
    selectedPages: new Set(), selectedDocs: new Set(), anchorPage: null, edits: new Map(),
    dirtyPosted: false, programmaticTop: null,
  });
  findState.texts.clear();
  updateLabels();
  if (task) await task.destroy();
}

async function openDocument(url, page) {
  const serial = ++state.openSerial;
  let task = null;
  try {
    const lib = await pdfjsReady;
    if (!state.doc) showPlaceholder("PDF wird geladen …");
    task = lib.getDocument({
      url: String(url),
      disableRange: true,
      disableStream: true,
      disableAutoFetch: true,
      isEvalSupported: false,
      standardFontDataUrl: PDFJS_DIR + "standard_fonts/",
      wasmUrl: PDFJS_DIR + "wasm/",
    });
    const doc = await task.promise;
    const pages = await Promise.all(Array.from({ length: doc.numPages }, (_, i) => doc.getPage(i + 1)));
    if (serial !== state.openSerial) {
      await task.destroy();
      return;
    }
    const previous = state.loadingTask;
    state.loadingTask = null; // keeps teardown from waiting for the old document
    await teardown();
    state.loadingTask = task;
    state.doc = doc;
    state.views = pages.map(createView);
    state.order = state.views.map(view => view.index);
    state.keys = state.views.map(() => null);
    for (const view of state.views) {
      pagesEl.append(view.wrapper);
      pageObserver.observe(view.wrapper);
    }
    if (state.autoFit) state.scale = fitScale();
    pagesEl.style.setProperty("--scale", String(state.scale));
    showPlaceholder("");
    const position = clamp(Math.round(Number(page)) || 1, 1, doc.numPages);
    state.selectedPages = new Set([position]);
    applyViewMode();
    goToPage(position);
    post({ type: "loaded", pages: doc.numPages, page: position });
    if (previous) previous.destroy().catch(() => {});
  } catch (error) {
    if (task) task.destroy().catch(() => {});
    if (serial !== state.openSerial) return;
    await teardown().catch(() => {});
    const message = error?.name === "PasswordException"
      ? "Die PDF-Datei ist kennwortgeschützt und kann nicht angezeigt werden."
      : "Die PDF-Datei konnte nicht angezeigt werden: " + errorText(error);
    showPlaceholder(message);
    post({ type: "error", message });
  }
}

async function closeDocument(token) {
  state.openSerial++;
  try {
    await teardown();
    showPlaceholder("Keine PDF geöffnet.");
    post({ type: "document-closed", token });
  } catch (error) {
    post({
      type: "document-close-error",
      token,
      message: "Die PDF konnte nicht geschlossen werden: " + errorText(error),
    });
  }
}

// ---------------------------------------------------------------------------------------------
// Presentation: page keys, PDF groups, rearranging and selection marks

function normalizeGroups(groups) {
  if (!Array.isArray(groups)) return [];
  return groups.map(group => ({
    document: Number(group?.document) || 0,
    color: /^#[0-9a-f]{6}$/i.test(group?.color || "") ? group.color : "#888888",
    name: String(group?.name ?? ""),
  }));
}

function setPresentation(keys, groups) {
  if (!state.doc) return;
  if (Array.isArray(keys) && keys.length === state.order.length) {
    keys.forEach((key, position) => { state.keys[state.order[position]] = String(key); });
  }
  state.groups = normalizeGroups(groups);
  if (state.tileMode) buildGrid();
}

function rearrangePages(order, page, groups) {
  if (!state.doc || !Array.isArray(order) || order.length === 0) return null;
  const held = new Map();
  state.keys.forEach((key, index) => {
    if (key === null) return;
    if (!held.has(key)) held.set(key, []);
    held.get(key).push(index);
  });
  const next = [];
  for (const key of order) {
    const candidates = held.get(String(key));
    if (!candidates || candidates.length === 0) return null;
    next.push(candidates.shift());
  }
  state.order = next;
  state.groups = normalizeGroups(groups);
  pagesEl.replaceChildren(...next.map(index => state.views[index].wrapper));
  for (const view of state.views) view.visible = false;
  resetFindMatches();
  const position = clamp(Math.round(Number(page)) || 1, 1, next.length);
  state.selectedPages = new Set([position]);
  state.selectedDocs = new Set();
  if (state.tileMode) buildGrid();
  goToPage(position);
  requestRender();
  return next.slice();
}

function setSelectedPages(pages) {
  state.selectedPages = new Set((Array.isArray(pages) ? pages : []).map(Number));
  updateSelectionMarks();
}

function setSelectedDocuments(documents) {
  state.selectedDocs = new Set((Array.isArray(documents) ? documents : []).map(Number));
  updateSelectionMarks();
}

function updateSelectionMarks() {
  state.order.forEach((index, position) => {
    state.views[index].tile?.classList.toggle("selected", state.selectedPages.has(position + 1));
  });
  for (const header of gridEl.querySelectorAll(".group-header")) {
    header.classList.toggle("selected", state.selectedDocs.has(Number(header.dataset.document)));
  }
}

const sortedSelection = () => [...state.selectedPages].filter(page => page >= 1 && page <= state.order.length)
  .sort((a, b) => a - b);

function selectPages(pages) {
  state.selectedPages = new Set(pages);
  updateSelectionMarks();
  post({ type: "viewer-page-selection", pages: sortedSelection() });
}

function selectDocuments(documents) {
  state.selectedDocs = new Set(documents);
  updateSelectionMarks();
  post({ type: "viewer-pdf-selection", documents: [...state.selectedDocs].sort((a, b) => a - b) });
}

// ---------------------------------------------------------------------------------------------
// Overview (tile view)

function applyViewMode() {
  gridEl.hidden = !state.tileMode;
  pagesEl.hidden = state.tileMode;
  if (state.tileMode) {
    buildGrid();
    goToPage(state.currentPage);
  } else {
    if (state.autoFit) setScale(fitScale());
    goToPage(state.currentPage);
  }
  updateLabels();
  requestRender();
}

function toggleViewMode() {
  if (!state.doc) return;
  const selection = sortedSelection();
  if (state.tileMode && selection.length) state.currentPage = selection[0];
  state.tileMode = !state.tileMode;
  closeFind(false);
  applyViewMode();
  post({ type: "view-mode", tileMode: state.tileMode });
}

function sizeSheet(view) {
  if (!view.sheet) return;
  const fit = Math.min(state.tileWidth / view.width, (state.tileWidth * 1.3) / view.height);
  view.sheet.style.width = `${Math.round(view.width * fit)}px`;
  view.sheet.style.height = `${Math.round(view.height * fit)}px`;
}

function buildGrid() {
  for (const view of state.views) {
    if (view.tile) thumbObserver.unobserve(view.tile);
    view.tile = null;
    view.sheet = null;
    view.thumbVisible = false;
  }
  gridEl.replaceChildren();
  gridEl.style.setProperty("--tile-w", String(state.tileWidth));
  let previousDocument = null;
  state.order.forEach((index, position) => {
    const view = state.views[index];
    const group = state.groups[position];
    if (group && group.document !== previousDocument) {
      previousDocument = group.document;
      const header = el("div", "group-header", `PDF ${group.document} – ${group.name}`);
      header.dataset.document = String(group.document);
      header.style.setProperty("--group-color", group.color);
      header.title = group.name;
      gridEl.append(header);
    }
    const tile = el("div", "tile");
    tile.dataset.index = String(index);
    tile.dataset.position = String(position);
    const thumb = el("div", "thumb");
    const sheet = el("div", "sheet");
    if (group) sheet.style.setProperty("--group-color", group.color);
    sheet.append(view.thumbCanvas);
    thumb.append(sheet);
    tile.append(thumb, el("div", "label", String(position + 1)));
    view.tile = tile;
    view.sheet = sheet;
    sizeSheet(view);
    gridEl.append(tile);
    thumbObserver.observe(tile);
  });
  const newPdf = el("div", "tile new-pdf", "+ Neue PDF");
  newPdf.id = "new-pdf-target";
  newPdf.title = "Seiten hierher ziehen, um daraus eine neue PDF zu machen";
  gridEl.append(newPdf);
  updateSelectionMarks();
  requestRender();
}

const tileViews = () => state.order.map(index => state.views[index]).filter(view => view.tile);

function showMarker(position, after) {
  let marker = $("insert-marker");
  const views = tileViews();
  const tile = views[position]?.tile;
  if (!tile) {
    marker?.remove();
    return;
  }
  if (!marker) {
    marker = el("div");
    marker.id = "insert-marker";
  }
  gridEl.append(marker);
  const x = after ? tile.offsetLeft + tile.offsetWidth + 6 : tile.offsetLeft - 10;
  marker.style.left = `${x}px`;
  marker.style.top = `${tile.offsetTop}px`;
  marker.style.height = `${tile.offsetHeight}px`;
}

function hideMarker() {
  $("insert-marker")?.remove();
  $("new-pdf-target")?.classList.remove("drop-target");
}

// Marker for a slot in the displayed order (0..count): before the page at that slot, or after
// the last page.
function showSlotMarker(slot) {
  const count = state.order.length;
  if (slot >= count) showMarker(count - 1, true);
  else showMarker(Math.max(0, slot), false);
}

function previewSidebarDrop(pages, insertion, targetDocument) {
  if (!state.tileMode || !state.doc) return;
  const dragged = new Set((Array.isArray(pages) ? pages : []).map(Number));
  state.order.forEach((index, position) => {
    state.views[index].tile?.classList.toggle("dragging", dragged.has(position + 1));
  });
  const documents = state.groups.map(group => group.document);
  const slot = clamp(Math.round(Number(insertion)) || 0, 0, state.order.length);
  if (documents.length && Number(targetDocument) > Math.max(...documents)) {
    hideMarker();
    const target = $("new-pdf-target");
    target?.classList.add("drop-target");
    target?.scrollIntoView({ block: "nearest" });
    return;
  }
  $("new-pdf-target")?.classList.remove("drop-target");
  // At the border between two PDF groups the marker goes to the side of the target group.
  if (slot > 0 && slot < state.order.length && documents[slot - 1] === Number(targetDocument) &&
      documents[slot] !== Number(targetDocument)) {
    showMarker(slot - 1, true);
  } else {
    showSlotMarker(slot);
  }
  $("insert-marker")?.scrollIntoView({ block: "nearest" });
}

function clearSidebarDropPreview() {
  hideMarker();
  for (const view of state.views) view.tile?.classList.remove("dragging");
}

// Pointer input in the overview: click/Ctrl+click/Shift+click selection, rubber band on the
// background, and dragging selected pages (mouse events, since input may be synthetic).
let press = null;
let drag = null;

function pointInGrid(clientX, clientY) {
  const box = gridEl.getBoundingClientRect();
  return { x: clientX - box.left, y: clientY - box.top };
}

gridEl.addEventListener("mousedown", event => {
  if (event.button !== 0 || event.ctrlKey || !state.doc) return;
  const tile = event.target.closest(".tile");
  if (tile?.id === "new-pdf-target") return;
  event.preventDefault();
  viewer.focus({ preventScroll: true });
  if (tile) {
    const page = Number(tile.dataset.position) + 1;
    const wasSelected = state.selectedPages.has(page);
    if (event.shiftKey && state.anchorPage) {
      const from = Math.min(state.anchorPage, page);
      const to = Math.max(state.anchorPage, page);
      selectPages(Array.from({ length: to - from + 1 }, (_, i) => from + i));
    } else {
      if (!wasSelected) selectPages([page]);
      state.anchorPage = page;
    }
    press = { kind: "tile", page, wasSelected, shift: event.shiftKey, x: event.clientX, y: event.clientY };
  } else if (!event.target.closest(".group-header")) {
    press = { kind: "band", x: event.clientX, y: event.clientY, start: pointInGrid(event.clientX, event.clientY) };
  }
});

window.addEventListener("mousemove", event => {
  if (!press) return;
  if ((event.buttons & 1) === 0) {
    finishPress(event, false);
    return;
  }
  if (!press.started && Math.hypot(event.clientX - press.x, event.clientY - press.y) < 5) return;
  if (!press.started) {
    press.started = true;
    if (press.kind === "tile") startDrag();
  }
  if (press.kind === "tile") updateDrag(event.clientX, event.clientY);
  else updateBand(event.clientX, event.clientY);
});

window.addEventListener("mouseup", event => {
  if (press && event.button === 0) finishPress(event, true);
});

function finishPress(event, released) {
  const current = press;
  press = null;
  if (!current) return;
  if (current.kind === "tile") {
    if (current.started) endDrag(released);
    else if (released && current.wasSelected && !current.shift && state.selectedPages.size > 1) {
      selectPages([current.page]);
    }
  } else if (current.started) {
    $("select-band")?.remove();
    post({ type: "viewer-page-selection", pages: sortedSelection() });
  }
}

function updateBand(clientX, clientY) {
  let band = $("select-band");
  if (!band) {
    band = el("div");
    band.id = "select-band";
    gridEl.append(band);
  }
  const { x, y } = pointInGrid(clientX, clientY);
  const left = Math.min(x, press.start.x);
  const top = Math.min(y, press.start.y);
  const right = Math.max(x, press.start.x);
  const bottom = Math.max(y, press.start.y);
  Object.assign(band.style, {
    left: `${left}px`, top: `${top}px`, width: `${right - left}px`, height: `${bottom - top}px`,
  });
  const selected = [];
  tileViews().forEach((view, position) => {
    const tile = view.tile;
    if (tile.offsetLeft < right && tile.offsetLeft + tile.offsetWidth > left &&
        tile.offsetTop < bottom && tile.offsetTop + tile.offsetHeight > top) {
      selected.push(position + 1);
    }
  });
  state.selectedPages = new Set(selected);
  updateSelectionMarks();
}

function startDrag() {
  const pages = sortedSelection();
  drag = { pages, started: true, lastX: press.x, lastY: press.y, target: null };
  for (const page of pages) state.views[state.order[page - 1]].tile?.classList.add("dragging");
  const badge = $("drag-badge");
  badge.textContent = pages.length === 1 ? `Seite ${pages[0]}` : `${pages.length} Seiten`;
  badge.hidden = false;
  post({ type: "viewer-page-drag-state", active: true });
  autoScroll();
}

function autoScroll() {
  if (!drag) return;
  const box = viewer.getBoundingClientRect();
  const edge = 40;
  if (drag.lastY < box.top + edge) viewer.scrollTop -= Math.ceil((box.top + edge - drag.lastY) / 3);
  else if (drag.lastY > box.bottom - edge) viewer.scrollTop += Math.ceil((drag.lastY - box.bottom + edge) / 3);
  requestAnimationFrame(autoScroll);
}

function updateDrag(clientX, clientY) {
  if (!drag) return;
  drag.lastX = clientX;
  drag.lastY = clientY;
  const badge = $("drag-badge");
  badge.style.left = `${clientX + 14}px`;
  badge.style.top = `${clientY + 10}px`;
  const { x, y } = pointInGrid(clientX, clientY);
  const newPdf = $("new-pdf-target");
  const inside = element => x >= element.offsetLeft && x <= element.offsetLeft + element.offsetWidth &&
    y >= element.offsetTop && y <= element.offsetTop + element.offsetHeight;
  if (newPdf && inside(newPdf)) {
    hideMarker();
    newPdf.classList.add("drop-target");
    drag.target = { newDocument: true };
    return;
  }
  newPdf?.classList.remove("drop-target");
  const views = tileViews();
  let best = -1;
  let bestDistance = Infinity;
  views.forEach((view, position) => {
    const tile = view.tile;
    const dx = Math.max(tile.offsetLeft - x, 0, x - tile.offsetLeft - tile.offsetWidth);
    const dy = Math.max(tile.offsetTop - y, 0, y - tile.offsetTop - tile.offsetHeight);
    const distance = dy * 1000 + dx; // the row under the pointer first, then the nearest tile in it
    if (distance < bestDistance) {
      bestDistance = distance;
      best = position;
    }
  });
  if (best < 0) {
    drag.target = null;
    hideMarker();
    return;
  }
  const tile = views[best].tile;
  const after = x > tile.offsetLeft + tile.offsetWidth / 2;
  const insertion = after ? best + 1 : best;
  const dragged = new Set(drag.pages);
  // The page next to which the drop lands; when that is a dragged page, the nearest other one.
  let targetPage = 0;
  const candidates = [best + 1];
  for (let step = 1; step < views.length; step++) candidates.push(insertion + step, insertion + 1 - step);
  for (const page of candidates) {
    if (page >= 1 && page <= views.length && !dragged.has(page)) {
      targetPage = page;
      break;
    }
  }
  drag.target = targetPage ? { insertion, targetPage } : null;
  showMarker(best, after);
}

function endDrag(drop) {
  const current = drag;
  drag = null;
  if (!current) return;
  $("drag-badge").hidden = true;
  hideMarker();
  for (const view of state.views) view.tile?.classList.remove("dragging");
  post({ type: "viewer-page-drag-state", active: false });
  if (!drop || !current.target) return;
  if (current.target.newDocument) {
    post({ type: "viewer-pages-new-document", pages: current.pages });
  } else {
    post({
      type: "viewer-page-drop",
      pages: current.pages,
      insertion: current.target.insertion,
      targetPage: current.target.targetPage,
    });
  }
}

gridEl.addEventListener("click", event => {
  const header = event.target.closest(".group-header");
  if (header) {
    const documentNumber = Number(header.dataset.document);
    if (event.ctrlKey) {
      const documents = new Set(state.selectedDocs);
      if (documents.has(documentNumber)) documents.delete(documentNumber);
      else documents.add(documentNumber);
      selectDocuments([...documents]);
    } else {
      selectDocuments([documentNumber]);
    }
    return;
  }
  const tile = event.target.closest(".tile");
  if (tile && tile.id !== "new-pdf-target" && event.ctrlKey) {
    const page = Number(tile.dataset.position) + 1;
    const pages = new Set(state.selectedPages);
    if (pages.has(page)) pages.delete(page);
    else pages.add(page);
    state.anchorPage = page;
    selectPages([...pages]);
  }
});

gridEl.addEventListener("dblclick", event => {
  const tile = event.target.closest(".tile");
  if (!tile || tile.id === "new-pdf-target" || event.ctrlKey) return;
  state.currentPage = Number(tile.dataset.position) + 1;
  state.selectedPages = new Set([state.currentPage]);
  toggleViewMode();
});

viewer.addEventListener("contextmenu", event => {
  if (!state.doc || event.target.closest("textarea, input")) return;
  const header = state.tileMode && event.target.closest(".group-header");
  if (header) {
    event.preventDefault();
    const documentNumber = Number(header.dataset.document);
    const documents = state.selectedDocs.has(documentNumber)
      ? [...state.selectedDocs].sort((a, b) => a - b)
      : [documentNumber];
    state.selectedDocs = new Set(documents);
    updateSelectionMarks();
    post({ type: "viewer-pdf-context", document: documentNumber, documents, x: event.clientX, y: event.clientY });
    return;
  }
  let page = 0;
  if (state.tileMode) {
    const tile = event.target.closest(".tile");
    if (tile && tile.id !== "new-pdf-target") page = Number(tile.dataset.position) + 1;
  } else {
    const wrapper = event.target.closest(".page");
    if (wrapper) page = state.order.indexOf(Number(wrapper.dataset.index)) + 1;
  }
  if (!page) return;
  event.preventDefault();
  const pages = state.selectedPages.has(page) ? sortedSelection() : [page];
  state.selectedPages = new Set(pages);
  updateSelectionMarks();
  post({ type: "viewer-page-context", page, pages, x: event.clientX, y: event.clientY });
});

// ---------------------------------------------------------------------------------------------
// Writing into the page (FreeText annotations in pdf.js's annotation storage)

const measureContext = document.createElement("canvas").getContext("2d");

function measureText(text) {
  measureContext.font = `${FONT_SIZE}px Helvetica, Arial, "Liberation Sans", sans-serif`;
  const lines = text.split("\n");
  const width = Math.max(...lines.map(line => measureContext.measureText(line).width));
  return { width, height: lines.length * LINE_FACTOR * FONT_SIZE };
}

function createEdit(view, x, y) {
  const id = `pdfjs_internal_editor_${state.editCounter++}`;
  const textarea = el("textarea", "text-edit");
  textarea.spellcheck = false;
  textarea.setAttribute("aria-label", "Text auf der Seite");
  textarea.style.left = `calc(var(--scale) * ${x}px)`;
  textarea.style.top = `calc(var(--scale) * ${y}px)`;
  textarea.style.fontSize = `calc(var(--scale) * ${FONT_SIZE}px)`;
  const edit = { id, view, x, y, value: "", textarea };
  state.edits.set(id, edit);
  textarea.addEventListener("input", () => updateEdit(edit));
  textarea.addEventListener("keydown", event => {
    if (event.key === "Escape") textarea.blur();
  });
  textarea.addEventListener("blur", () => {
    if (!edit.value.trim()) removeEdit(edit);
  });
  view.wrapper.append(textarea);
  updateEdit(edit);
  textarea.focus({ preventScroll: true });
  return edit;
}

function updateEdit(edit) {
  const { textarea, view } = edit;
  const changed = edit.value !== textarea.value;
  edit.value = textarea.value;
  const size = measureText(edit.value);
  const width = Math.max(40, size.width + FONT_SIZE);
  const height = Math.max(size.height, LINE_FACTOR * FONT_SIZE);
  textarea.style.width = `calc(var(--scale) * ${width}px)`;
  textarea.style.height = `calc(var(--scale) * ${height}px)`;
  const storage = state.doc.annotationStorage;
  if (!edit.value.trim()) {
    if (storage.has(edit.id)) storage.remove(edit.id);
  } else {
    // The box in page coordinates (points, y downwards) becomes a PDF rectangle. The annotation
    // rectangle is as wide as the text plus a small margin so that the appearance stream keeps
    // the font size.
    const textWidth = size.width + 4;
    const [x1, y1] = view.viewport.convertToPdfPoint(edit.x, edit.y);
    const [x2, y2] = view.viewport.convertToPdfPoint(edit.x + textWidth, edit.y + height);
    storage.setValue(edit.id, {
      annotationType: pdfjsLib.AnnotationEditorType.FREETEXT,
      color: [0, 0, 0],
      fontSize: FONT_SIZE,
      value: edit.value,
      pageIndex: view.index,
      rect: [Math.min(x1, x2), Math.min(y1, y2), Math.max(x1, x2), Math.max(y1, y2)],
      rotation: view.rotation,
      structTreeParentId: null,
      popupRef: "",
    });
  }
  if (changed) {
    view.thumbScale = 0;
    if (!state.dirtyPosted) {
      state.dirtyPosted = true;
      post({ type: "dirty" });
    }
  }
}

function removeEdit(edit) {
  state.edits.delete(edit.id);
  if (state.doc?.annotationStorage.has(edit.id)) state.doc.annotationStorage.remove(edit.id);
  edit.textarea.remove();
}

const hasTypedText = () => [...state.edits.values()].some(edit => edit.value.trim());

pagesEl.addEventListener("dblclick", event => {
  if (state.tileMode || !state.doc || event.ctrlKey) return;
  if (event.target.closest(".text-edit")) return;
  const wrapper = event.target.closest(".page");
  if (!wrapper) return;
  event.preventDefault();
  window.getSelection()?.removeAllRanges();
  const view = state.views[Number(wrapper.dataset.index)];
  const box = wrapper.getBoundingClientRect();
  const x = (event.clientX - box.left) / state.scale;
  const y = (event.clientY - box.top) / state.scale - (LINE_FACTOR * FONT_SIZE) / 2;
  createEdit(view, clamp(x, 0, view.width - 20), clamp(y, 0, view.height - LINE_FACTOR * FONT_SIZE));
});

async function download(token) {
  try {
    const doc = state.doc;
    if (!doc) throw new Error("Es ist keine PDF geladen.");
    document.activeElement?.blur?.();
    const data = hasTypedText() ? await doc.saveDocument() : await doc.getData();
    const url = URL.createObjectURL(new Blob([data], { type: "application/pdf" }));
    const link = el("a");
    link.href = url;
    link.download = `${token}.pdf`;
    link.hidden = true;
    document.body.append(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(url), 60000);
    return true;
  } catch (error) {
    post({
      type: "download-error",
      token,
      message: "Die PDF-Daten konnten nicht erstellt werden: " + errorText(error),
    });
    return false;
  }
}

// ---------------------------------------------------------------------------------------------
// Find

const findState = { query: "", matches: [], index: -1, texts: new Map(), serial: 0 };
const findInput = $("find-input");
const findStatus = $("find-status");

function openFind() {
  if (state.tileMode) toggleViewMode();
  $("findbar").hidden = false;
  findInput.focus();
  findInput.select();
}

function closeFind(restoreFocus = true) {
  $("findbar").hidden = true;
  clearHits();
  findState.query = "";
  findState.matches = [];
  findState.index = -1;
  findStatus.textContent = "";
  if (restoreFocus) viewer.focus({ preventScroll: true });
}

function resetFindMatches() {
  clearHits();
  findState.query = "";
  findState.matches = [];
  findState.index = -1;
}

function clearHits() {
  for (const hit of pagesEl.querySelectorAll(".find-hit")) hit.remove();
}

async function pageText(view) {
  let text = findState.texts.get(view.index);
  if (!text) {
    text = (async () => {
      const content = await view.page.getTextContent();
      let joined = "";
      const items = [];
      for (const item of content.items) {
        if (typeof item.str !== "string") continue;
        items.push({ start: joined.length, end: joined.length + item.str.length, item });
        joined += item.str;
        if (item.hasEOL) joined += "\n";
      }
      return { text: joined.toLocaleLowerCase("de"), items };
    })();
    findState.texts.set(view.index, text);
  }
  return text;
}

async function runFind(backwards) {
  const doc = state.doc;
  const query = findInput.value.trim().toLocaleLowerCase("de");
  if (!doc || !query) {
    resetFindMatches();
    findStatus.textContent = "";
    return;
  }
  if (query !== findState.query) {
    const serial = ++findState.serial;
    findStatus.textContent = "Suche …";
    const matches = [];
    for (let position = 0; position < state.order.length; position++) {
      const { text } = await pageText(state.views[state.order[position]]);
      if (serial !== findState.serial || doc !== state.doc) return;
      for (let at = text.indexOf(query); at >= 0; at = text.indexOf(query, at + query.length)) {
        matches.push({ position, start: at, end: at + query.length });
      }
    }
    findState.query = query;
    findState.matches = matches;
    // The first hit from the current page on (or before it, searching backwards).
    const current = state.currentPage - 1;
    findState.index = backwards
      ? matches.findLastIndex(match => match.position <= current)
      : matches.findIndex(match => match.position >= current);
    if (findState.index < 0) findState.index = backwards ? matches.length - 1 : 0;
  } else if (findState.matches.length) {
    const count = findState.matches.length;
    findState.index = (findState.index + (backwards ? -1 : 1) + count) % count;
  }
  await showMatch();
}

async function showMatch() {
  clearHits();
  const { matches, index } = findState;
  if (!matches.length) {
    findStatus.textContent = "Keine Treffer";
    return;
  }
  findStatus.textContent = `${index + 1} von ${matches.length}`;
  const match = matches[index];
  const view = state.views[state.order[match.position]];
  const { items } = await pageText(view);
  let firstTop = Infinity;
  for (const { start, end, item } of items) {
    if (end <= match.start || start >= match.end || end === start) continue;
    // Where the hit starts and ends inside the item, estimated with a sans-serif font.
    const str = item.str;
    const full = measureText(str).width || 1;
    const from = measureText(str.slice(0, Math.max(match.start, start) - start)).width / full;
    const to = measureText(str.slice(0, Math.min(match.end, end) - start)).width / full;
    const box = itemBox(view, item, from, to);
    const hit = el("div", "find-hit");
    hit.style.left = `calc(var(--scale) * ${box.left}px)`;
    hit.style.top = `calc(var(--scale) * ${box.top}px)`;
    hit.style.width = `calc(var(--scale) * ${box.width}px)`;
    hit.style.height = `calc(var(--scale) * ${box.height}px)`;
    view.wrapper.append(hit);
    firstTop = Math.min(firstTop, box.top);
  }
  // Show the hit about a third down the view.
  const offset = Number.isFinite(firstTop) ? Math.max(0, firstTop * state.scale - viewer.clientHeight / 3) : 0;
  const before = state.currentPage;
  goToPage(match.position + 1, { offset });
  if (state.currentPage !== before) post({ type: "page", page: state.currentPage });
}

// The part [from, to] (fractions of the text) of a text item as a box in page coordinates.
function itemBox(view, item, from, to) {
  const [a, b, c, d, e, f] = item.transform;
  const length = Math.hypot(a, b) || 1;
  const ux = a / length;
  const uy = b / length;
  const fontHeight = Math.hypot(c, d) || item.height || 10;
  const vx = c / (Math.hypot(c, d) || 1);
  const vy = d / (Math.hypot(c, d) || 1);
  const width = item.width || 0;
  const x0 = e + ux * width * from - vx * fontHeight * 0.25;
  const y0 = f + uy * width * from - vy * fontHeight * 0.25;
  const run = width * (to - from);
  const corners = [
    [x0, y0],
    [x0 + ux * run, y0 + uy * run],
    [x0 + vx * fontHeight * 1.2, y0 + vy * fontHeight * 1.2],
    [x0 + ux * run + vx * fontHeight * 1.2, y0 + uy * run + vy * fontHeight * 1.2],
  ].map(([x, y]) => view.viewport.convertToViewportPoint(x, y));
  const xs = corners.map(point => point[0]);
  const ys = corners.map(point => point[1]);
  const left = Math.min(...xs);
  const top = Math.min(...ys);
  return { left, top, width: Math.max(...xs) - left, height: Math.max(...ys) - top };
}

findInput.addEventListener("keydown", event => {
  if (event.key === "Enter") {
    event.preventDefault();
    runFind(event.shiftKey);
  } else if (event.key === "Escape") {
    event.preventDefault();
    closeFind();
  }
});
findInput.addEventListener("input", () => {
  if (!findInput.value.trim()) resetFindMatches();
  findStatus.textContent = "";
});
$("find-next").addEventListener("click", () => runFind(false));
$("find-prev").addEventListener("click", () => runFind(true));
$("find-close").addEventListener("click", () => closeFind());

// ---------------------------------------------------------------------------------------------
// Print

let printUrls = [];

function cleanupPrint() {
  $("print-container").replaceChildren();
  $("print-style")?.remove();
  for (const url of printUrls) URL.revokeObjectURL(url);
  printUrls = [];
}

async function preparePrint(token) {
  try {
    cleanupPrint();
    const doc = state.doc;
    if (!doc) throw new Error("Es ist keine PDF geladen.");
    const container = $("print-container");
    const total = state.order.length;
    let first = null;
    let equalPageSizes = true;
    let renderedPages = 0;
    for (let position = 0; position < total; position++) {
      const view = state.views[state.order[position]];
      if (!first) first = { width: view.width, height: view.height };
      else if (Math.abs(view.width - first.width) > 0.5 || Math.abs(view.height - first.height) > 0.5) {
        equalPageSizes = false;
      }
      const ratio = Math.min(PRINT_DPI / 72, Math.sqrt(MAX_CANVAS_PIXELS / (view.width * view.height)));
      const canvas = await renderToCanvas(view, ratio, {
        intent: "print",
        annotationMode: pdfjsLib.AnnotationMode.ENABLE_STORAGE,
      });
      const blob = await new Promise(resolve => canvas.toBlob(resolve, "image/png"));
      canvas.width = canvas.height = 0;
      if (!blob || doc !== state.doc) throw new Error("Die Seite konnte nicht vorbereitet werden.");
      const url = URL.createObjectURL(blob);
      printUrls.push(url);
      const image = el("img");
      image.alt = "";
      image.src = url;
      await image.decode();
      const sheet = el("div", "print-sheet");
      sheet.append(image);
      container.append(sheet);
      renderedPages++;
      post({ type: "print-progress", token, current: position + 1, total });
    }
    const style = el("style");
    style.id = "print-style";
    style.textContent = `@page { size: ${first.width}pt ${first.height}pt; margin: 0; }\n` +
      `@media print { .print-sheet { width: ${first.width}pt; height: ${first.height}pt; } }`;
    document.head.append(style);
    post({
      type: "print-ready",
      token,
      pages: total,
      renderedPages,
      pageWidthPoints: first.width,
      pageHeightPoints: first.height,
      equalPageSizes,
    });
  } catch (error) {
    cleanupPrint();
    post({
      type: "print-error",
      token,
      message: "Die Druckansicht konnte nicht erstellt werden: " + errorText(error),
    });
  }
}

window.addEventListener("afterprint", () => post({ type: "print-closed" }));

// ---------------------------------------------------------------------------------------------
// Keyboard, toolbar and the functions MainForm calls

const isTyping = target => target instanceof Element &&
  !!target.closest("input, textarea, select, [contenteditable='true']");

document.addEventListener("keydown", event => {
  const ctrl = event.ctrlKey || event.metaKey;
  const key = event.key.toLowerCase();
  const shortcut = name => {
    event.preventDefault();
    post({ type: "shortcut", key: name });
  };
  if (ctrl && !event.altKey) {
    if (key === "f") {
      event.preventDefault();
      openFind();
    } else if (key === "o" && !event.shiftKey) shortcut("o");
    else if (key === "s") shortcut(event.shiftKey ? "saveAs" : "s");
    else if (key === "p" && !event.shiftKey) shortcut("p");
    else if (key === "+" || key === "=") {
      event.preventDefault();
      zoomBy(1.1);
    } else if (key === "-") {
      event.preventDefault();
      zoomBy(1 / 1.1);
    } else if (key === "a" && state.tileMode && !isTyping(event.target)) {
      event.preventDefault();
      selectPages(state.order.map((_, position) => position + 1));
    }
    return;
  }
  if (event.key === "Delete" && !isTyping(event.target)) shortcut("delete");
  else if (event.key === "Escape" && drag) {
    press = null;
    endDrag(false);
  } else if (event.key === "Escape" && !$("findbar").hidden) closeFind();
});

window.addEventListener("mousedown", event => {
  if (event.button === 0) post({ type: "viewer-primary-pointer-down" });
}, true);

$("btn-overview").addEventListener("click", toggleViewMode);
$("btn-zoom-in").addEventListener("click", () => zoomBy(1.1));
$("btn-zoom-out").addEventListener("click", () => zoomBy(1 / 1.1));
$("btn-fit").addEventListener("click", () => {
  if (state.tileMode) {
    state.tileWidth = 170;
    zoomBy(1);
    return;
  }
  state.autoFit = true;
  setScale(fitScale());
});
$("btn-find").addEventListener("click", openFind);

Object.assign(window, {
  caltefenOpen: (url, page) => { openDocument(url, page); },
  caltefenCloseDocument: token => closeDocument(token),
  caltefenDownload: token => download(token),
  caltefenPreparePrint: token => { preparePrint(token); },
  caltefenCleanupPrint: cleanupPrint,
  caltefenOpenFind: openFind,
  caltefenSetPresentation: setPresentation,
  caltefenRearrangePages: rearrangePages,
  caltefenGoToPage: page => goToPage(page),
  caltefenSetSelectedPages: setSelectedPages,
  caltefenSetSelectedDocuments: setSelectedDocuments,
  caltefenPreviewSidebarDrop: previewSidebarDrop,
  caltefenClearSidebarDropPreview: clearSidebarDropPreview,
  caltefenHandleExternalWheel: (delta, ctrl) => {
    if (ctrl) zoomBy(Number(delta) < 0 ? 1.1 : 1 / 1.1);
    else viewer.scrollTop += Number(delta) || 0;
  },
});

updateLabels();
post({ type: "viewer-ready" });
