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
        confirmDelete: name => confirmDelete('"' + (name == null ? '' : String(name)) + '" will be deleted. You won\'t be able to revert this.'),

        // The product form's category, brand and unit pickers (their raw selects are hidden).
        initSelect2: () => window.mirelinSelect2.init('select.product-select2'),
        destroySelect2: () => window.mirelinSelect2.destroy('select.product-select2')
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

    // ── Select2 pickers ────────────────────────────────────────────────────────────────────
    // Pages register .NET sources by element id, often before the <select> exists (or while a
    // keyed row is about to replace it), so the sources live in registries by id and are read when
    // a Select2 is built or a selection happens. A selection goes to the element's registered
    // selection source, or else becomes a native bubbling change for Blazor's @onchange: Select2
    // fires only a jQuery change, which Blazor never sees.
    const searchSources = {};
    const selectionSources = {};
    const resultTexts = {};
    const searchDelayMs = 250;
    let select2RoutingInstalled = false;

    function selectAll(selector) {
        try {
            return selector ? Array.from(document.querySelectorAll(selector)) : [];
        } catch {
            return [];
        }
    }

    function select2Of(select) {
        return select ? $(select).data('select2') : undefined;
    }

    function logInteropError(error) {
        console.error(error);
    }

    // A product result: the name and a stock badge, from a search source's {stock, unit,
    // outOfStock} or a rendered option's data-stock/data-unit/data-out-of-stock.
    function productResult(item) {
        const data = item.element ? item.element.dataset : {};
        const stock = item.stock != null ? item.stock : data.stock;
        if (item.loading || stock == null || stock === '') return item.text;

        const unit = item.unit != null ? item.unit : data.unit;
        const outOfStock = item.outOfStock != null ? item.outOfStock === true : data.outOfStock === 'true';
        const result = document.createElement('span');
        result.className = 'sale-product-result';
        const name = document.createElement('span');
        name.className = 'sale-product-result-name';
        name.textContent = item.text;
        const badge = document.createElement('span');
        badge.className = 'sale-product-stock-badge ' + (outOfStock ? 'sale-product-stock-oos' : 'sale-product-stock-ok');
        badge.textContent = stock + (unit ? ' ' + unit : '');
        result.append(name, badge);
        return result;
    }

    // Results come from .NET: Task<List<Select2ResultDto>> M(string term).
    function searchSourceAjax(select, source) {
        return {
            delay: searchDelayMs,
            transport(params, success, failure) {
                let aborted = false;
                source.ref.invokeMethodAsync(source.method, (params.data && params.data.term) || '')
                    .then(items => { if (!aborted) success(items || []); })
                    .catch(error => {
                        logInteropError(error);
                        if (!aborted) failure();
                    });
                return { abort: () => { aborted = true; } };
            },
            processResults(items) {
                const texts = resultTexts[select.id] = resultTexts[select.id] || {};
                return {
                    results: items.map(item => {
                        texts[item.id] = item.text;
                        return {
                            id: String(item.id),
                            text: item.text,
                            disabled: item.outOfStock === true,
                            stock: item.stock,
                            unit: item.unit,
                            outOfStock: item.outOfStock
                        };
                    })
                };
            }
        };
    }

    // The search bridge (data-search-input-id): the typed search text goes into the named hidden
    // input, as bubbling input and change events.
    function writeSearchBridge(select, text) {
        const input = document.getElementById(select.dataset.searchInputId || '');
        if (!input || input.value === text) return;
        input.value = text;
        input.dispatchEvent(new Event('input', { bubbles: true }));
        input.dispatchEvent(new Event('change', { bubbles: true }));
    }

    function scheduleSearchBridge(select, text) {
        clearTimeout(select.mirelinBridgeTimer);
        select.mirelinBridgeTimer = setTimeout(() => writeSearchBridge(select, text), searchDelayMs);
    }

    function buildSelect2(select) {
        const source = searchSources[select.id];
        const options = { width: '100%', templateResult: productResult };
        if (source) options.ajax = searchSourceAjax(select, source);
        $(select).select2(options);

        const instance = select2Of(select);
        instance.mirelinSearchSource = source;
        if (select.dataset.searchInputId) {
            instance.$dropdown.add(instance.$container).on('input', '.select2-search__field',
                e => scheduleSearchBridge(select, e.target.value));
        }
    }

    // Options that Select2 or this script added for a picked result (Blazor never rendered them)
    // go once they are not the shown value, or once Blazor renders its own option for the value.
    function dropResultOptions(select, keepValue) {
        const options = Array.from(select.options);
        options.filter(option => option.dataset.mirelinResult).forEach(option => {
            const rendered = options.some(o => o.value === option.value && !o.dataset.mirelinResult);
            if (option.value !== keepValue || rendered) option.remove();
        });
    }

    // Shows a value without firing a Blazor change; a value with no option gets one, named from
    // the last search results.
    function showValue(select, value) {
        value = value == null ? '' : String(value);
        dropResultOptions(select, value);
        if (value !== '' && value !== '0' && !Array.from(select.options).some(o => o.value === value)) {
            const texts = resultTexts[select.id] || {};
            const option = new Option(texts[value] || value, value);
            option.dataset.mirelinResult = 'true';
            select.appendChild(option);
        }
        if (select.value !== value) select.value = value;
        $(select).trigger('change.select2');
    }

    // After a render: the shown selection and the disabled state follow the <select>; an open
    // dropdown stays open, and a local one re-runs its search over the re-rendered options.
    function refreshSelect2(select) {
        const instance = select2Of(select);
        select.classList.add('select2-hidden-accessible');
        // Blazor may have patched options in place: Select2's cached data for them would be stale.
        const utils = $.fn.select2.amd.require('select2/utils');
        Array.from(select.options).forEach(option => utils.RemoveData(option));
        if (!select.multiple) {
            const value = select.value;
            dropResultOptions(select, value);
            select.value = value;
        }
        $(select).trigger('change.select2');
        if (instance.isDisabled() !== select.disabled) instance._syncAttributes();
        if (instance.isOpen() && !instance.mirelinSearchSource) {
            const field = instance.$dropdown.add(instance.$container).find('.select2-search__field')[0];
            instance.trigger('query', { term: field ? field.value : '' });
        }
    }

    function ensureSelect2(select) {
        ensureSelect2Routing();
        const instance = select2Of(select);
        if (instance && instance.mirelinSearchSource === searchSources[select.id]) {
            refreshSelect2(select);
            return;
        }
        if (instance) $(select).select2('destroy');
        buildSelect2(select);
    }

    function syncSelect(id, value, disabled) {
        const select = document.getElementById(id);
        if (!select) return;
        if (select.disabled !== (disabled === true)) select.disabled = disabled === true;
        ensureSelect2(select);
        showValue(select, value);
    }

    // Delegated from document, so the fresh <select> a keyed picker row gets after every add is
    // covered without binding again.
    function ensureSelect2Routing() {
        if (select2RoutingInstalled) return;
        select2RoutingInstalled = true;

        // Select2's own change is a jQuery trigger (isTrigger); native changes are left alone.
        $(document).on('change', 'select', e => {
            const select = e.target;
            if (!e.isTrigger || !select2Of(select)) return;

            const source = selectionSources[select.id];
            if (source) {
                const value = $(select).val();
                source.ref.invokeMethodAsync(source.method, Array.isArray(value) ? value.join(',') : (value || ''))
                    .catch(logInteropError);
            } else {
                select.dispatchEvent(new Event('change', { bubbles: true }));
            }
        });

        // The option Select2 adds for a picked search result is marked, so it can go later.
        $(document).on('select2:selecting', 'select', e => {
            e.target.mirelinOptionsBefore = Array.from(e.target.options);
        });
        $(document).on('select2:select', 'select', e => {
            const before = e.target.mirelinOptionsBefore;
            e.target.mirelinOptionsBefore = null;
            if (!before) return;
            Array.from(e.target.options)
                .filter(option => !before.includes(option))
                .forEach(option => { option.dataset.mirelinResult = 'true'; });
        });

        // data-require-one: the last item of a multi-select stays.
        $(document).on('select2:unselecting select2:clearing', 'select[data-require-one="true"]', e => {
            if (($(e.target).val() || []).length <= 1) e.preventDefault();
        });

        // On open the search box takes the focus. A page can go (client-side navigation) with its
        // dropdown open: the dropdown, which sits on body, is closed with it.
        $(document).on('select2:open', 'select', e => {
            const select = e.target;
            const field = select2Of(select).$dropdown.find('.select2-search__field')[0];
            if (field) field.focus();

            clearInterval(select.mirelinOpenWatch);
            select.mirelinOpenWatch = setInterval(() => {
                const instance = select2Of(select);
                if (!select.isConnected && instance) instance.close();
                if (!select.isConnected || !instance || !instance.isOpen()) clearInterval(select.mirelinOpenWatch);
            }, 500);
        });
    }

    window.mirelinSelect2 = {
        registerSearchSource(elementId, dotNetRef, methodName) {
            searchSources[elementId] = { ref: dotNetRef, method: methodName };
            const select = document.getElementById(elementId);
            if (select2Of(select)) ensureSelect2(select);
        },

        registerSelectionSource(elementId, dotNetRef, methodName) {
            selectionSources[elementId] = { ref: dotNetRef, method: methodName };
            ensureSelect2Routing();
        },

        // Routing is already document-wide (a keyed row's new <select> needs no binding of its own).
        bindSelectionSources(selectorList) {
            ensureSelect2Routing();
        },

        init(selector) {
            selectAll(selector).forEach(ensureSelect2);
        },

        destroy(selector) {
            selectAll(selector).forEach(select => {
                if (select2Of(select)) $(select).select2('destroy');
            });
        },

        open(selector) {
            const select = selectAll(selector)[0];
            if (select && !select.disabled && select2Of(select)) $(select).select2('open');
        }
    };

    window.mirelinPosSelect2 = {
        sync(customerId, storeId, cartHasItems) {
            syncSelect('customerDropdown', customerId, cartHasItems);
            syncSelect('storeDropdown', storeId, cartHasItems);
        }
    };

    window.mirelinSaleUpsertSelect2 = {
        sync(customerId, storeId, selectedProductId, isEditMode, storeLocked, productDisabled, refreshProducts) {
            syncSelect('saleCustomerSelect', customerId, isEditMode);
            syncSelect('saleStoreSelect', storeId, storeLocked);

            // After an add (or a store change) the product picker starts over.
            const product = document.getElementById('saleProductSelect');
            if (refreshProducts && select2Of(product)) {
                $(product).select2('close');
                dropResultOptions(product, '');
            }
            syncSelect('saleProductSelect', refreshProducts ? 0 : selectedProductId, productDisabled);
        }
    };

    // ── Barcode scanner (keyboard wedge) ──────────────────────────────────────────────────
    // A scanner types fast (a few ms a key) and ends with Enter; 3+ such keys go to .NET as one
    // code. Typing into a field is left alone, except in the open picker's search box when the
    // page asks for it (then the box is cleared and the picker closed).
    const scanMaxGapMs = 50;
    const scanMinLength = 3;
    let scanner = null;
    let scannerInstalled = false;

    function scannerPicker() {
        return scanner.watchPicker ? selectAll(scanner.pickerSelector)[0] : undefined;
    }

    // A scan counts outside any field, or in the open picker's search box.
    function scanAccepted(target) {
        if (!target.isContentEditable && !/^(INPUT|TEXTAREA|SELECT)$/.test(target.tagName)) return true;
        const instance = select2Of(scannerPicker());
        return !!instance && instance.isOpen() && instance.$dropdown[0].contains(target);
    }

    function onScannerKeydown(e) {
        if (!scanner) return;
        const now = Date.now();
        const fast = now - scanner.lastAt <= scanMaxGapMs;

        if (e.key === 'Enter') {
            const code = scanner.buffer;
            scanner.buffer = '';
            if (code.length < scanMinLength || !fast) return;
            if (!scanAccepted(e.target)) return;

            e.preventDefault();
            e.stopPropagation();
            if (e.target.classList.contains('select2-search__field')) {
                const picker = scannerPicker();
                e.target.value = '';
                scheduleSearchBridge(picker, '');
                $(picker).select2('close');
            }
            scanner.ref.invokeMethodAsync(scanner.method, code).catch(logInteropError);
            return;
        }

        if (e.key.length !== 1 || e.ctrlKey || e.altKey || e.metaKey) return;
        scanner.buffer = fast ? scanner.buffer + e.key : e.key;
        scanner.lastAt = now;
    }

    window.mirelinBarcodeScanner = {
        init(dotNetRef, methodName, pickerSelector, watchPicker) {
            scanner = { ref: dotNetRef, method: methodName, pickerSelector: pickerSelector, watchPicker: watchPicker === true, buffer: '', lastAt: 0 };
            if (!scannerInstalled) {
                scannerInstalled = true;
                document.addEventListener('keydown', onScannerKeydown, true);
            }
        },

        destroy() {
            scanner = null;
        }
    };

    // ── POS shortcuts and fullscreen ──────────────────────────────────────────────────────
    // Function keys on the POS page: each clicks its button (or focuses the search box).
    const posShortcuts = {
        F1: '#autocompleteTextbox',
        F2: '#barcodeModeBtn',
        F3: '#holdInvoiceListBtn',
        F4: '#recentSalesButton',
        F6: '#posShortcutDiscount',
        F7: '#posShortcutTax',
        F8: '#holdInvoiceBtn',
        F9: '#posShortcutPayment',
        F10: '#payNowBtn'
    };
    let posShortcutsInstalled = false;

    window.mirelinPos = {
        registerShortcuts() {
            if (posShortcutsInstalled) return;
            posShortcutsInstalled = true;
            document.addEventListener('keydown', e => {
                const selector = posShortcuts[e.key];
                if (!selector || e.ctrlKey || e.altKey || e.metaKey || e.shiftKey) return;
                const target = document.querySelector('.pos-page ' + selector);
                if (!target) return;
                e.preventDefault();
                if (target.tagName === 'INPUT') {
                    target.focus();
                    target.select();
                } else {
                    target.click();
                }
            });
        },

        toggleFullscreen() {
            const request = document.fullscreenElement
                ? document.exitFullscreen()
                : document.documentElement.requestFullscreen();
            return request.catch(() => { });
        }
    };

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
