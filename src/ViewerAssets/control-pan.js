// Panning with the Ctrl key: hold Ctrl and drag with the left mouse button to move the view.
// A Ctrl press without movement stays a normal Ctrl+click (e.g. toggling a page in the overview);
// once the mouse has moved, the click that follows the release is swallowed.
(() => {
  "use strict";

  const THRESHOLD = 4;
  let pan = null;
  let swallowClick = false;

  const container = () => document.getElementById("viewer");
  const isControl = target => target instanceof Element &&
    !!target.closest("input, textarea, select, button, [contenteditable='true']");

  function end() {
    pan = null;
    document.documentElement.classList.remove("ctrl-panning");
  }

  window.addEventListener("mousedown", event => {
    const viewer = container();
    if (event.button !== 0 || !event.ctrlKey || !viewer || !viewer.contains(event.target) ||
        isControl(event.target)) {
      return;
    }
    pan = {
      x: event.clientX,
      y: event.clientY,
      left: viewer.scrollLeft,
      top: viewer.scrollTop,
      moved: false,
    };
  }, true);

  window.addEventListener("mousemove", event => {
    if (!pan) {
      return;
    }
    if ((event.buttons & 1) === 0) {
      end();
      return;
    }
    const dx = event.clientX - pan.x;
    const dy = event.clientY - pan.y;
    if (!pan.moved && Math.abs(dx) + Math.abs(dy) < THRESHOLD) {
      return;
    }
    pan.moved = true;
    document.documentElement.classList.add("ctrl-panning");
    const viewer = container();
    viewer.scrollLeft = pan.left - dx;
    viewer.scrollTop = pan.top - dy;
    event.preventDefault();
    event.stopPropagation();
  }, true);

  window.addEventListener("mouseup", event => {
    if (pan?.moved) {
      swallowClick = true;
      // The click of this release is dispatched before any timer runs.
      setTimeout(() => { swallowClick = false; }, 0);
      event.stopPropagation();
    }
    end();
  }, true);

  window.addEventListener("click", event => {
    if (swallowClick) {
      swallowClick = false;
      event.preventDefault();
      event.stopPropagation();
    }
  }, true);

  // Grab cursor while Ctrl is held over the view.
  const setHeld = held => document.documentElement.classList.toggle("ctrl-held", held);
  window.addEventListener("keydown", event => setHeld(event.ctrlKey), true);
  window.addEventListener("keyup", event => setHeld(event.ctrlKey), true);
  window.addEventListener("blur", () => {
    setHeld(false);
    end();
  });
})();
