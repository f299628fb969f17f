// bridge.js in a page with a fake media session and chrome.webview; messages go as JSON, as
// postMessage sends them.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const vm = require("node:vm");

class FakeMediaSession {
  constructor() { this.set = {}; this.handlers = {}; }
  get metadata() { return this.set.metadata ?? null; }
  set metadata(value) { this.set.metadata = value; }
  get playbackState() { return this.set.playbackState ?? "none"; }
  set playbackState(value) { this.set.playbackState = value; }
  setPositionState(state) { this.set.position = state; }
  setActionHandler(action, handler) { this.handlers[action] = handler; }
}

test("mirrors the media session to the app and runs the page's handlers", () => {
  const messages = [];
  const session = new FakeMediaSession();
  const window = { chrome: { webview: { postMessage: (m) => messages.push(JSON.parse(JSON.stringify(m))) } } };
  vm.runInNewContext(fs.readFileSync(path.join(__dirname, "../src/bridge.js"), "utf8"), { window, navigator: { mediaSession: session } });

  let seek = null;
  session.setActionHandler("seekto", (details) => { seek = JSON.stringify(details); });
  session.setActionHandler("play", () => {});
  session.setActionHandler("play", null);
  session.metadata = { title: "Song", artist: "Band", album: "Record", artwork: [{ src: "small.png" }, { src: "https://x/large.png" }] };
  session.setPositionState({ duration: 200, position: 12.5 });
  session.playbackState = "playing";

  assert.deepStrictEqual(messages.at(-1), {
    type: "media", title: "Song", artist: "Band", album: "Record", artwork: "https://x/large.png",
    state: "playing", duration: 200, position: 12.5, actions: ["seekto"],
  });
  // The page's own calls still reach the browser's media session.
  assert.strictEqual(session.set.playbackState, "playing");
  assert.strictEqual(session.set.position.position, 12.5);
  assert.strictEqual(session.handlers.play, null);

  window.__vybeNative.run("seekto", { seekTime: 5 });
  assert.strictEqual(seek, '{"action":"seekto","seekTime":5}');
  window.__vybeNative.run("nexttrack", {}); // no handler: nothing happens
});
