// Added to every document: mirrors the page's media session to the app, whose system media
// controls and Discord status follow it, and lets those controls call the page's handlers.
(() => {
  const session = navigator.mediaSession;
  const webview = window.chrome && window.chrome.webview;
  if (!session || !webview) return;

  const handlers = {};
  let position = {};

  function post() {
    const m = session.metadata;
    const artwork = m && m.artwork && m.artwork.length ? m.artwork[m.artwork.length - 1].src : null;
    webview.postMessage({
      type: "media",
      title: m ? m.title : null,
      artist: m ? m.artist : null,
      album: m ? m.album : null,
      artwork: artwork,
      state: session.playbackState,
      duration: position.duration ?? null,
      position: position.position ?? null,
      actions: Object.keys(handlers),
    });
  }

  // The page's own settings still reach the browser's media session.
  for (const name of ["metadata", "playbackState"]) {
    let owner = session;
    while (owner && !Object.getOwnPropertyDescriptor(owner, name)) owner = Object.getPrototypeOf(owner);
    const inner = Object.getOwnPropertyDescriptor(owner, name);
    Object.defineProperty(session, name, {
      configurable: true,
      enumerable: true,
      get() { return inner.get.call(session); },
      set(value) { inner.set.call(session, value); post(); },
    });
  }

  const setPositionState = session.setPositionState;
  session.setPositionState = function (state) {
    setPositionState.apply(session, arguments);
    position = state || {};
    post();
  };

  const setActionHandler = session.setActionHandler;
  session.setActionHandler = function (action, handler) {
    setActionHandler.apply(session, arguments);
    if (handler) handlers[action] = handler; else delete handlers[action];
    post();
  };

  // The app's media controls call this (MainForm.RunAction).
  window.__vybeNative = {
    run(action, details) {
      const handler = handlers[action];
      if (handler) handler(Object.assign({ action }, details));
    },
  };
})();
