// Page helpers called from the components through IJSRuntime.

// Sets up Bootstrap tooltips on the elements rendered so far; does nothing without Bootstrap's script.
window.initializeTooltips = function () {
    if (!window.bootstrap || !bootstrap.Tooltip) return;
    document.querySelectorAll('[data-bs-toggle="tooltip"]').forEach(function (el) {
        bootstrap.Tooltip.getOrCreateInstance(el);
    });
};

// Copies text to the clipboard; falls back to a hidden textarea where the Clipboard API is not allowed.
window.copyToClipboard = function (text) {
    if (navigator.clipboard && window.isSecureContext) {
        return navigator.clipboard.writeText(text);
    }
    var area = document.createElement('textarea');
    area.value = text;
    area.style.position = 'fixed';
    area.style.opacity = '0';
    document.body.appendChild(area);
    area.select();
    document.execCommand('copy');
    document.body.removeChild(area);
};

// Scrolls an element (an ElementReference or an id) to its end.
window.scrollToBottom = function (element) {
    var el = typeof element === 'string' ? document.getElementById(element) : element;
    if (el) el.scrollTop = el.scrollHeight;
};
