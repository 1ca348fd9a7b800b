// Captura local do CalnoTor: instalado pelo WebViewHost.EnableLocalCaptureAsync antes de qualquer script da página.
// Marca a página como em modo local e repassa ao widget os cliques que ela anuncia com
// `window.dispatchEvent(new CustomEvent('syvolia:click', { detail: { type, eventId, payload } }))`.
// O "+" do carrinho (POST /api/erp/cart/add) é pego pela captura de rede do widget, não por aqui.
(function () {
    if (!window.chrome || !window.chrome.webview || window.__calnoTorLocalCapture) {
        return;
    }

    Object.defineProperty(window, '__calnoTorLocalCapture', { value: true });

    window.addEventListener('syvolia:click', function (e) {
        var d = e.detail || {};
        if (typeof d.type !== 'string' || !d.type || d.type.indexOf('syvolia:') === 0) {
            return;
        }

        window.chrome.webview.postMessage({ type: d.type, eventId: d.eventId, payload: d.payload || {} });
    });
})();
