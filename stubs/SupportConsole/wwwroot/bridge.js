// Stand-in for the support console: talks to the WelvaTia Técnico native bridge and shows every reply.
const nativeBridge = (() => {
  const webview = window.chrome && window.chrome.webview;
  const log = document.getElementById('log');
  let capability = null;
  let counter = 0;

  const show = (label, value) => {
    log.textContent = `${new Date().toLocaleTimeString()} ${label} ${JSON.stringify(value, null, 2)}\n` + log.textContent;
  };

  const send = (action, payload) => {
    if (!webview) {
      show('sem bridge', 'Abra esta página no WelvaTia Técnico.');
      return;
    }
    const id = `${Date.now()}-${++counter}`;
    webview.postMessage({ source: 'ralnono-technician-web', id, action, payload, capability });
  };

  if (webview) {
    webview.addEventListener('message', (event) => {
      const message = event.data;
      if (message && message.source === 'ralnono-technician-host' && message.ok && message.result && message.result.capability) {
        capability = message.result.capability;
      }
      show('recebido', message);
    });
  }

  window.addEventListener('load', () => send('bridgeHandshake', {}));
  return { send, show };
})();
