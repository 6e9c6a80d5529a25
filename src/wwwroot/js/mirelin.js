// The app's own script: the window.mirelin* objects the Razor components call through IJSRuntime.
// Loaded after the libraries (jQuery, Bootstrap, Select2, SweetAlert2, ApexCharts) and before
// blazor.webview.js.
(function () {
    'use strict';

    // ── Toasts ──────────────────────────────────────────────────────────────────────────────
    // Stacked, non-blocking, in a container on document.body (outside #app), so they outlive a
    // client-side navigation. Message and title are text, never HTML.
    const toastIcons = { success: 'ti-circle-check', error: 'ti-alert-circle', warning: 'ti-alert-triangle', info: 'ti-info-circle' };
    const toastDefaultTimeoutMs = 4000;
    const toastMaxShown = 5;
    const flashStorageKey = 'mirelin.flash';

    function toastContainer() {
        let container = document.getElementById('mirelin-toast-container');
        if (!container) {
            container = document.createElement('div');
            container.id = 'mirelin-toast-container';
            container.className = 'toast-container';
            document.body.appendChild(container);
        }
        return container;
    }

    function showToast(type, message, title, key, timeoutMs) {
        if (!toastIcons[type]) type = 'info';
        const container = toastContainer();
        while (container.children.length >= toastMaxShown) container.firstElementChild.remove();

        const toast = document.createElement('div');
        toast.className = 'toast mirelin-toast mirelin-toast-' + type;
        toast.setAttribute('role', type === 'error' ? 'alert' : 'status');
        if (key) toast.dataset.key = key;

        const row = document.createElement('div');
        row.className = 'd-flex align-items-start';
        const icon = document.createElement('i');
        icon.className = 'ti ' + toastIcons[type] + ' mirelin-toast-icon';
        const body = document.createElement('div');
        body.className = 'toast-body';
        if (title) {
            const strong = document.createElement('strong');
            strong.className = 'd-block';
            strong.textContent = title;
            body.appendChild(strong);
        }
        body.appendChild(document.createTextNode(message == null ? '' : String(message)));
        const close = document.createElement('button');
        close.type = 'button';
        close.className = 'btn-close';
        close.setAttribute('aria-label', 'Close');
        close.setAttribute('data-bs-dismiss', 'toast');
        row.append(icon, body, close);
        toast.appendChild(row);
        container.appendChild(toast);

        const delay = Number(timeoutMs) > 0 ? Number(timeoutMs) : toastDefaultTimeoutMs;
        toast.addEventListener('hidden.bs.toast', () => toast.remove());
        bootstrap.Toast.getOrCreateInstance(toast, { delay: delay }).show();
    }

    function readFlashes() {
        try {
            return JSON.parse(sessionStorage.getItem(flashStorageKey) || '[]');
        } catch {
            return [];
        }
    }

    window.mirelinToast = {
        success: (message, title, key, timeoutMs) => showToast('success', message, title, key, timeoutMs),
        error: (message, title, key, timeoutMs) => showToast('error', message, title, key, timeoutMs),
        warning: (message, title, key, timeoutMs) => showToast('warning', message, title, key, timeoutMs),
        info: (message, title, key, timeoutMs) => showToast('info', message, title, key, timeoutMs),

        // Stores a toast for the page navigated to next; consumeFlash(key) on that page shows it.
        flash(type, message, title, key) {
            const flashes = readFlashes();
            flashes.push({ type: type, message: message, title: title, key: key });
            sessionStorage.setItem(flashStorageKey, JSON.stringify(flashes));
        },

        consumeFlash(key) {
            const flashes = readFlashes();
            const keep = flashes.filter(f => f.key !== key);
            sessionStorage.setItem(flashStorageKey, JSON.stringify(keep));
            flashes.filter(f => f.key === key).forEach(f => showToast(f.type, f.message, f.title, f.key));
        }
    };

    // ── Delete confirmations (SweetAlert2): resolve to true or false ──────────────────────────
    function confirmDelete(text) {
        return Swal.fire({
            title: 'Are you sure?',
            text: text,
            icon: 'warning',
            showCancelButton: true,
            confirmButtonText: 'Yes, delete it',
            cancelButtonText: 'Cancel',
            confirmButtonColor: '#FA896B',
            cancelButtonColor: '#5a6a85',
            focusCancel: true
        }).then(result => result.isConfirmed === true);
    }

    window.mirelinSale = {
        confirmDelete: () => confirmDelete("This record will be deleted. You won't be able to revert this.")
    };

    window.mirelinProduct = {
        confirmDelete: name => confirmDelete('"' + (name == null ? '' : String(name)) + '" will be deleted. You won\'t be able to revert this.')
    };

    // ── Header product search ──────────────────────────────────────────────────────────────
    // Ctrl/Cmd+K opens it; in the open panel ↑/↓ move over the result cards, Enter opens the
    // active one, Esc closes the panel. Cards are queried afresh on every key, as Blazor re-renders
    // the list while the user types.
    function searchCards() {
        return Array.from(document.querySelectorAll('.maui-search-result-card'));
    }

    function clearActiveCard() {
        searchCards().forEach(card => card.classList.remove('is-active'));
    }

    window.mirelinProductSearch = {
        activate() {
            const input = document.getElementById('mirelinProductSearchInput');
            if (!input) return;
            input.focus();
            input.select();
            if (!input.dataset.mirelinSearch) {
                input.dataset.mirelinSearch = 'true';
                input.addEventListener('input', clearActiveCard);
            }
        }
    };

    document.addEventListener('keydown', e => {
        if ((e.ctrlKey || e.metaKey) && !e.altKey && !e.shiftKey && e.key.toLowerCase() === 'k') {
            const button = document.getElementById('mirelinHeaderSearchButton');
            if (!button) return;
            e.preventDefault();
            if (document.getElementById('mirelinProductSearchInput')) {
                window.mirelinProductSearch.activate();
            } else {
                button.click();
            }
            return;
        }

        const input = document.getElementById('mirelinProductSearchInput');
        if (!input) return;

        if (e.key === 'Escape') {
            const close = document.getElementById('mirelinProductSearchClose');
            if (close) {
                e.preventDefault();
                close.click();
            }
            return;
        }

        if (e.target !== input) return;

        const cards = searchCards();
        const index = cards.findIndex(card => card.classList.contains('is-active'));
        if (e.key === 'ArrowDown' || e.key === 'ArrowUp') {
            e.preventDefault();
            if (cards.length === 0) return;
            const next = e.key === 'ArrowDown'
                ? Math.min(index + 1, cards.length - 1)
                : Math.max(index - 1, 0);
            cards.forEach((card, i) => card.classList.toggle('is-active', i === next));
            cards[next].scrollIntoView({ block: 'nearest' });
        } else if (e.key === 'Enter' && index >= 0) {
            e.preventDefault();
            cards[index].click();
        }
    });

    // ── Dashboard chart (ApexCharts) ───────────────────────────────────────────────────────
    const dashboardCharts = {};

    function escapeHtml(value) {
        const span = document.createElement('span');
        span.textContent = value == null ? '' : String(value);
        return span.innerHTML;
    }

    function money(symbol, value) {
        return (symbol || '') + Number(value || 0).toLocaleString(undefined, { minimumFractionDigits: 2, maximumFractionDigits: 2 });
    }

    window.mirelinDashboardChart = {
        render(elementId, dayLabels, fullDates, sales, purchases, currencySymbol) {
            if (dashboardCharts[elementId]) {
                dashboardCharts[elementId].destroy();
                delete dashboardCharts[elementId];
            }

            const element = document.getElementById(elementId);
            if (!element) return;

            const colors = ['#FA896B', '#5D87FF'];
            const chart = new ApexCharts(element, {
                chart: { type: 'area', height: '100%', fontFamily: 'inherit', toolbar: { show: false }, zoom: { enabled: false } },
                series: [{ name: 'Sales', data: sales || [] }, { name: 'Purchases', data: purchases || [] }],
                colors: colors,
                dataLabels: { enabled: false },
                stroke: { curve: 'smooth', width: 2 },
                fill: { type: 'gradient', gradient: { opacityFrom: 0.3, opacityTo: 0.02 } },
                legend: { show: false },
                grid: { borderColor: '#edf0f4', strokeDashArray: 4 },
                xaxis: { categories: dayLabels || [], tickAmount: 10, labels: { rotate: 0, style: { colors: '#8a99b0' } } },
                yaxis: { labels: { formatter: value => money(currencySymbol, value), style: { colors: '#8a99b0' } } },
                tooltip: {
                    custom: ({ dataPointIndex }) => {
                        const row = (name, color, values) =>
                            '<span><i style="background:' + color + '"></i>' + name + '<b>' +
                            escapeHtml(money(currencySymbol, (values || [])[dataPointIndex])) + '</b></span>';
                        return '<div class="mirelin-dashboard-tooltip"><strong>' +
                            escapeHtml((fullDates || [])[dataPointIndex] || (dayLabels || [])[dataPointIndex]) + '</strong>' +
                            row('Sales', colors[0], sales) + row('Purchases', colors[1], purchases) + '</div>';
                    }
                }
            });
            dashboardCharts[elementId] = chart;
            chart.render();
        }
    };
})();
