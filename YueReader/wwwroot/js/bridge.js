// 月独: the page's side of the host bridge. The host adds this file to every document and puts its
// platform in place of '__PLATFORM__'. send posts a message; call adds a rid and resolves with the
// host's window.__yueReply(rid, result).
(function () {
  var pending = {}, seq = 0;
  window.__yueReply = function (rid, result) {
    var resolve = pending[rid];
    if (!resolve) return;
    delete pending[rid];
    resolve(result || {});
  };
  window.NativeBridge = {
    platform: '__PLATFORM__',
    send: function (type, data) {
      var msg = Object.assign({ type: type }, data || {});
      if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(msg));
    },
    call: function (type, data) {
      var rid = 'r' + (++seq) + '-' + Date.now();
      return new Promise(function (resolve) {
        pending[rid] = resolve;
        window.NativeBridge.send(type, Object.assign({ rid: rid }, data || {}));
      });
    }
  };
})();
