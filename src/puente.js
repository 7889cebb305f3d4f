// El puente nativo, a mano de la página.
window.puente = window.chrome.webview.hostObjects.puente;
