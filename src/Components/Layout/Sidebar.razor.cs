/*
 * Renders the app's left navigation panel as a hand-built Blazor render tree: global layout
 * styles, a brand row with logo and company name, a text filter box and a permission-filtered list
 * of section headers and links. Branding is read from a local settings cache at initialization and
 * again whenever that service raises BrandingChanged. The handler is attached in
 * OnInitializedAsync and removed in Dispose. Each gated link needs either the Admin role or a
 * named permission from the auth session. After the first render an inline script runs through JS
 * interop, finds the rendered list by id and class names, and filters it in the browser without
 * calling back into .NET; the close button and every link raise the parent's OnClose callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Layout
{
    /// <summary>
    /// All output is emitted in BuildRenderTree, and the constant strings below are inserted
    /// verbatim as markup without encoding. IDisposable is implemented to remove the
    /// BrandingChanged handler from the injected settings service.
    /// </summary>
    public class Sidebar : ComponentBase, IDisposable
    {
        // ── Sidebar search JS ───────────────────────────────────────────────
        // Injected once per re-mount. Uses MutationObserver-free approach:
        // captures a snapshot of all menu labels on first init, then filters
        // by toggling CSS display classes + highlight via innerHTML.
        private const string SidebarSearchScript = @"(function () {
            'use strict';

            window.__mauiSidebarSearchAbort?.abort();
            const events = new AbortController();
            window.__mauiSidebarSearchAbort = events;

            /* ── Element references ── */
            const inputEl   = document.getElementById('sidebarSearchInput');
            const clearEl   = document.getElementById('sidebarSearchClear');
            const noResEl   = document.getElementById('ssw-no-results');
            const navEl     = document.getElementById('sidebarnav');

            if (!inputEl || !clearEl || !noResEl || !navEl) return;

            /* ──────────────────────────────────────────────────────────
               Snapshot: collect every filterable row with its original
               label text and a reference to its section header.
            ────────────────────────────────────────────────────────── */
            const rows = [];   // { li, labels: string[], header: li|null, subItems: [{li, labels}] }
            let   currentHeader = null;

            navEl.querySelectorAll(':scope > li').forEach(li => {

                if (li.classList.contains('nav-small-cap')) {
                    currentHeader = li;
                    return;
                }

                if (!li.classList.contains('sidebar-item')) return;

                /* Top-level label(s) from .hide-menu spans */
                const topLabels = [...li.querySelectorAll(':scope > a .hide-menu')]
                                    .map(el => el.textContent.trim().toLowerCase());

                /* Sub-items inside collapse */
                const subItems = [...li.querySelectorAll('.first-level .sidebar-item')]
                    .map(sub => ({
                        li,           // parent — we operate on parent visibility
                        labels: [...sub.querySelectorAll('.hide-menu')]
                                      .map(el => el.textContent.trim().toLowerCase())
                    }));

                rows.push({
                    li,
                    header: currentHeader,
                    labels: topLabels,
                    subItems
                });
            });

            /* ── Store original hide-menu HTML for highlight restore ── */
            rows.forEach(r => {
                r.li.querySelectorAll('.hide-menu').forEach(el => {
                    if (!el.dataset.origHtml) el.dataset.origHtml = el.innerHTML;
                });
            });

            /* ── Escape regex special chars ── */
            const escapeRe = s => s.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');

            /* ── Strip existing highlights ── */
            function clearHighlights() {
                navEl.querySelectorAll('.hide-menu[data-orig-html]').forEach(el => {
                    el.innerHTML = el.dataset.origHtml;
                });
            }

            /* ── Apply highlight to a specific element ── */
            function applyHighlight(el, re) {
                el.innerHTML = (el.dataset.origHtml || el.textContent)
                    .replace(re, m => `<mark class=""ssw-highlight"">${m}</mark>`);
            }

            /* ── Core filter logic ── */
            function filterMenu(raw) {
                const term = raw.trim().toLowerCase();
                clearHighlights();
                navEl.classList.toggle('ssw-searching', term.length > 0);

                let visibleCount = 0;

                rows.forEach(row => {
                    if (!term) {
                        /* Reset — show everything */
                        row.li.classList.remove('ssw-hidden');
                        return;
                    }

                    /* Does top-level label or any sub-label match? */
                    const topMatch = row.labels.some(l => l.includes(term));
                    const subMatch = row.subItems.some(s => s.labels.some(l => l.includes(term)));
                    const matched  = topMatch || subMatch;

                    row.li.classList.toggle('ssw-hidden', !matched);

                    if (matched) {
                        visibleCount++;

                        /* Highlight matching hide-menu spans */
                        const re = new RegExp(`(${escapeRe(term)})`, 'gi');
                        row.li.querySelectorAll('.hide-menu').forEach(el => applyHighlight(el, re));

                        /* Auto-expand sub-menu if sub-item matched */
                        if (!topMatch && subMatch) {
                            const collapse = row.li.querySelector('.collapse.first-level');
                            if (collapse && !collapse.classList.contains('show')) {
                                collapse.classList.add('show');
                                row.li.querySelector('.sidebar-link.has-arrow')
                                    ?.setAttribute('aria-expanded', 'true');
                                row.li._sswExpanded = true;  // remember we expanded it
                            }
                        }
                    } else {
                        /* Collapse any previously auto-expanded sub-menus */
                        if (row.li._sswExpanded) {
                            const collapse = row.li.querySelector('.collapse.first-level');
                            if (collapse) {
                                collapse.classList.remove('show');
                                row.li.querySelector('.sidebar-link.has-arrow')
                                    ?.setAttribute('aria-expanded', 'false');
                            }
                            row.li._sswExpanded = false;
                        }
                    }
                });

                /* ── Toggle section headers ── */
                if (term) {
                    const usedHeaders = new Set();
                    rows.forEach(row => {
                        if (!row.li.classList.contains('ssw-hidden') && row.header) {
                            usedHeaders.add(row.header);
                        }
                    });
                    navEl.querySelectorAll(':scope > li.nav-small-cap').forEach(h => {
                        h.classList.toggle('ssw-hidden', !usedHeaders.has(h));
                    });
                } else {
                    navEl.querySelectorAll(':scope > li.nav-small-cap').forEach(h => {
                        h.classList.remove('ssw-hidden');
                    });
                }

                /* ── No-results message ── */
                if (term) {
                    noResEl.classList.toggle('d-none', visibleCount > 0);
                } else {
                    noResEl.classList.add('d-none');
                }
            }

            /* ── Input events ── */
            inputEl.addEventListener('input', function () {
                const val = this.value;
                clearEl.classList.toggle('d-none', val.length === 0);
                filterMenu(val);
            }, { signal: events.signal });

            /* ── Clear button ── */
            clearEl.addEventListener('click', () => {
                inputEl.value = '';
                clearEl.classList.add('d-none');
                filterMenu('');
                inputEl.focus();
            }, { signal: events.signal });

            /* ── Keyboard: Escape clears search ── */
            inputEl.addEventListener('keydown', e => {
                if (e.key === 'Escape' && inputEl.value) {
                    inputEl.value = '';
                    clearEl.classList.add('d-none');
                    filterMenu('');
                    e.stopPropagation();
                }
            }, { signal: events.signal });

            /* ── Global shortcut: ""/"" focuses sidebar search ── */
            document.addEventListener('keydown', e => {
                const tag = document.activeElement?.tagName?.toLowerCase();
                if (!inputEl.isConnected) return;
                if (e.key === '/' && tag !== 'input' && tag !== 'textarea' && !e.ctrlKey && !e.metaKey) {
                    e.preventDefault();
                    inputEl.focus();
                    inputEl.select();
                }
            }, { signal: events.signal });

            console.log('Sidebar Menu Search initialized — press / to focus');
        })();";

        /// <summary>
        /// Global stylesheet injected as markup, so its rules apply to the whole page, including
        /// header and page content outside the sidebar. Sidebar widths (280px full, 82px mini) and
        /// header height (70px, 64px at 576px and below) are custom properties. Every sidebar state
        /// keys off a maui-sidebar-toggled class on #main-wrapper, which this component never sets:
        /// from 1200px up it shrinks the fixed sidebar to the icon strip and shifts header and body
        /// by the same width; below 1200px it slides the off-canvas sidebar in and shows the
        /// backdrop. Stacking runs header 1100, backdrop 1200, sidebar 1205, dialogs 20000.
        /// </summary>
        private const string LayoutStyles = """
<style>
    html, body {
        font-family: 'Helvetica Neue', Helvetica, Arial, sans-serif;
    }

    a, .btn-link {
        color: #006bb7;
    }

    .btn-primary {
        color: #fff;
        background-color: #fa896b;
        border-color: #fa896b;
    }

    .btn:focus, .btn:active:focus, .btn-link.nav-link:focus, .form-control:focus, .form-check-input:focus {
        box-shadow: 0 0 0 0.1rem white, 0 0 0 0.25rem #258cfb;
    }

    .content {
        padding-top: 1.1rem;
    }

    h1:focus {
        outline: none;
    }

    .valid.modified:not([type=checkbox]) {
        outline: 1px solid #26b050;
    }

    .invalid {
        outline: 1px solid #e50000;
    }

    .validation-message {
        color: #e50000;
    }

    #blazor-error-ui {
        color-scheme: light only;
        background: lightyellow;
        bottom: 0;
        box-shadow: 0 -1px 2px rgba(0, 0, 0, 0.2);
        box-sizing: border-box;
        display: none;
        left: 0;
        padding: 0.6rem 1.25rem 0.7rem 1.25rem;
        position: fixed;
        width: 100%;
        z-index: 1000;
    }

        #blazor-error-ui .dismiss {
            cursor: pointer;
            position: absolute;
            right: 0.75rem;
            top: 0.5rem;
        }

    .blazor-error-boundary {
        background: url(data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iNTYiIGhlaWdodD0iNDkiIHhtbG5zPSJodHRwOi8vd3d3LnczLm9yZy8yMDAwL3N2ZyIgeG1sbnM6eGxpbms9Imh0dHA6Ly93d3cudzMub3JnLzE5OTkveGxpbmsiIG92ZXJmbG93PSJoaWRkZW4iPjxkZWZzPjxjbGlwUGF0aCBpZD0iY2xpcDAiPjxyZWN0IHg9IjIzNSIgeT0iNTEiIHdpZHRoPSI1NiIgaGVpZ2h0PSI0OSIvPjwvY2xpcFBhdGg+PC9kZWZzPjxnIGNsaXAtcGF0aD0idXJsKCNjbGlwMCkiIHRyYW5zZm9ybT0idHJhbnNsYXRlKC0yMzUgLTUxKSI+PHBhdGggZD0iTTI2My41MDYgNTFDMjY0LjcxNyA1MSAyNjUuODEzIDUxLjQ4MzcgMjY2LjYwNiA1Mi4yNjU4TDI2Ny4wNTIgNTIuNzk4NyAyNjcuNTM5IDUzLjYyODMgMjkwLjE4NSA5Mi4xODMxIDI5MC41NDUgOTIuNzk1IDI5MC42NTYgOTIuOTk2QzI5MC44NzcgOTMuNTEzIDI5MSA5NC4wODE1IDI5MSA5NC42NzgyIDI5MSA5Ny4wNjUxIDI4OS4wMzggOTkgMjg2LjYxNyA5OUwyNDAuMzgzIDk5QzIzNy45NjMgOTkgMjM2IDk3LjA2NTEgMjM2IDk0LjY3ODIgMjM2IDk0LjM3OTkgMjM2LjAzMSA5NC4wODg2IDIzNi4wODkgOTMuODA3MkwyMzYuMzM4IDkzLjAxNjIgMjM2Ljg1OCA5Mi4xMzE0IDI1OS40NzMgNTMuNjI5NCAyNTkuOTYxIDUyLjc5ODUgMjYwLjQwNyA1Mi4yNjU4QzI2MS4yIDUxLjQ4MzcgMjYyLjI5NiA1MSAyNjMuNTA2IDUxWk0yNjMuNTg2IDY2LjAxODNDMjYwLjczNyA2Ni4wMTgzIDI1OS4zMTMgNjcuMTI0NSAyNTkuMzEzIDY5LjMzNyAyNTkuMzEzIDY5LjYxMDIgMjU5LjMzMiA2OS44NjA4IDI1OS4zNzEgNzAuMDg4N0wyNjEuNzk1IDg0LjAxNjEgMjY1LjM4IDg0LjAxNjEgMjY3LjgyMSA2OS43NDc1QzI2Ny44NiA2OS43MzA5IDI2Ny44NzkgNjkuNTg3NyAyNjcuODc5IDY5LjMxNzkgMjY3Ljg3OSA2Ny4xMTgyIDI2Ni40NDggNjYuMDE4MyAyNjMuNTg2IDY2LjAxODNaTTI2My41NzYgODYuMDU0N0MyNjEuMDQ5IDg2LjA1NDcgMjU5Ljc4NiA4Ny4zMDA1IDI1OS43ODYgODkuNzkyMSAyNTkuNzg2IDkyLjI4MzcgMjYxLjA0OSA5My41Mjk1IDI2My41NzYgOTMuNTI5NSAyNjYuMTE2IDkzLjUyOTUgMjY3LjM4NyA5Mi4yODM3IDI2Ny4zODcgODkuNzkyMSAyNjcuMzg3IDg3LjMwMDUgMjY2LjExNiA4Ni4wNTQ3IDI2My41NzYgODYuMDU0N1oiIGZpbGw9IiNGRkU1MDAiIGZpbGwtcnVsZT0iZXZlbm9kZCIvPjwvZz48L3N2Zz4=) no-repeat 1rem/1.8rem, #b32121;
        padding: 1rem 1rem 1rem 3.7rem;
        color: white;
    }

        .blazor-error-boundary::after {
            content: "An error has occurred."
        }

    .darker-border-checkbox.form-check-input {
        border-color: #929292;
    }

    .form-floating > .form-control-plaintext::placeholder, .form-floating > .form-control::placeholder {
        color: var(--bs-secondary-color);
        text-align: end;
    }

    .form-floating > .form-control-plaintext:focus::placeholder, .form-floating > .form-control:focus::placeholder {
        text-align: start;
    }

    .status-bar-safe-area {
        display: none;
    }

    @supports (-webkit-touch-callout: none) {
        .status-bar-safe-area {
            display: flex;
            position: sticky;
            top: 0;
            height: env(safe-area-inset-top);
            background-color: #f7f7f7;
            width: 100%;
            z-index: 1;
        }

        .flex-column, .navbar-brand {
            padding-left: env(safe-area-inset-left);
        }
    }

    .company-name {
        font-family: 'Segoe UI', 'Helvetica Neue', sans-serif;
        font-weight: 600;
        font-size: 1.2rem;
        color: #204f6a;
        letter-spacing: .5px;
        text-align: center;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
        max-width: 190px;
    }

        /* Adjust font size and wrap text for longer names */
        .company-name.multi-line {
            font-size: 1rem;
            white-space: normal;
        }

    @media (max-width: 991.98px) {
        .company-name {
            font-size: 1rem;
        }
    }

    .body-wrapper {
        min-height: 100vh;
    }

    /* ==========================================================
       MIRELIN MAUI HYBRID - FINAL RESPONSIVE LAYOUT
       Desktop  : Full mini sidebar
       Tablet   : Off-canvas full sidebar
       Mobile   : Off-canvas full sidebar
       ========================================================== */

    :root {
        --maui-sidebar-full: 280px;
        --maui-sidebar-mini: 82px;
        --maui-header-height: 70px;
    }


    /* ===============================
       GENERAL
       =============================== */

    html,
    body {
        width: 100%;
        min-height: 100%;
        overflow-x: hidden;
    }

    #main-wrapper {
        width: 100%;
        min-height: 100vh;
    }

    .body-wrapper {
        min-width: 0;
        min-height: 100vh;
    }

    .app-header {
        position: fixed !important;
        top: 0 !important;
        right: 0 !important;
        z-index: 1100 !important;
        background: #fff !important;
    }

    .maui-top-navbar {
        width: 100%;
        height: var(--maui-header-height);
        min-height: var(--maui-header-height);
        display: flex !important;
        flex-direction: row !important;
        flex-wrap: nowrap !important;
        align-items: center !important;
        padding-left: 16px;
        padding-right: 16px;
    }

    .maui-user-avatar {
        width: 35px;
        height: 35px;
        flex: 0 0 35px;
        background: #FA896B;
        color: #fff;
        font-weight: 600;
    }


    /* Hamburger */

    #headerCollapse {
        width: 44px !important;
        height: 44px !important;
        padding: 0 !important;
        display: flex !important;
        align-items: center !important;
        justify-content: center !important;
    }

        #headerCollapse i {
            margin: 0 !important;
            font-size: 24px !important;
            line-height: 1 !important;
        }


    /* Page content */

    .maui-page-content {
        width: 100% !important;
        max-width: 100% !important;
        min-width: 0 !important;
        box-sizing: border-box !important;
        padding: calc(var(--maui-header-height) + 24px) 24px 24px !important;
    }

        .maui-page-content > * {
            max-width: 100%;
        }

        .maui-page-content .card {
            width: 100%;
            max-width: 100%;
        }

    .maui-sidebar-backdrop {
        display: none;
    }


    /* ==========================================================
       DESKTOP
       1200px+
       ========================================================== */

    @media (min-width: 1200px) {
        /* ---------- FULL SIDEBAR ---------- */

        #main-wrapper .left-sidebar {
            position: fixed !important;
            top: 0 !important;
            bottom: 0 !important;
            left: 0 !important;
            width: var(--maui-sidebar-full) !important;
            min-width: var(--maui-sidebar-full) !important;
            transform: translateX(0) !important;
            overflow: hidden !important;
            z-index: 1205 !important;
            background: #fff !important;
            transition: width .22s ease, min-width .22s ease !important;
        }

        #main-wrapper .body-wrapper {
            margin-left: var(--maui-sidebar-full) !important;
            width: auto !important;
            transition: margin-left .22s ease !important;
        }

        #main-wrapper .app-header {
            left: var(--maui-sidebar-full) !important;
            width: calc(100% - var(--maui-sidebar-full)) !important;
            margin-left: 0 !important;
            transition: left .22s ease, width .22s ease !important;
        }

        .maui-sidebar-close {
            display: none !important;
        }
        /* ==================================
           DESKTOP MINI SIDEBAR
           ================================== */

        #main-wrapper.maui-sidebar-toggled .left-sidebar {
            width: var(--maui-sidebar-mini) !important;
            min-width: var(--maui-sidebar-mini) !important;
            max-width: var(--maui-sidebar-mini) !important;
            transform: none !important;
            overflow: hidden !important;
        }

        #main-wrapper.maui-sidebar-toggled .body-wrapper {
            margin-left: var(--maui-sidebar-mini) !important;
        }

        #main-wrapper.maui-sidebar-toggled .app-header {
            left: var(--maui-sidebar-mini) !important;
            width: calc(100% - var(--maui-sidebar-mini)) !important;
        }
        /* Reset theme spacing inside mini sidebar */

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar > div,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .sidebar-nav,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .scroll-sidebar,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .simplebar-wrapper,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .simplebar-mask,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .simplebar-offset,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .simplebar-content-wrapper,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .simplebar-content,
        #main-wrapper.maui-sidebar-toggled
        .left-sidebar #sidebarnav {
            width: var(--maui-sidebar-mini) !important;
            min-width: var(--maui-sidebar-mini) !important;
            max-width: var(--maui-sidebar-mini) !important;
            margin-left: 0 !important;
            margin-right: 0 !important;
            padding-left: 0 !important;
            padding-right: 0 !important;
            box-sizing: border-box !important;
        }
        /* Hide company name */

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .company-name {
            display: none !important;
        }
        /* Logo exactly centered */

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .brand-logo {
            width: var(--maui-sidebar-mini) !important;
            min-width: var(--maui-sidebar-mini) !important;
            max-width: var(--maui-sidebar-mini) !important;
            margin: 0 !important;
            padding-left: 0 !important;
            padding-right: 0 !important;
            display: flex !important;
            align-items: center !important;
            justify-content: center !important;
        }

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .logo-img {
            width: var(--maui-sidebar-mini) !important;
            margin: 0 !important;
            padding: 0 !important;
            display: flex !important;
            align-items: center !important;
            justify-content: center !important;
        }

            #main-wrapper.maui-sidebar-toggled
            .left-sidebar .logo-img img {
                display: block !important;
                margin: 0 auto !important;
            }
        /* Side menu list */

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar #sidebarnav {
            list-style: none !important;
            margin-top: 6px !important;
            margin-bottom: 0 !important;
            padding: 0 !important;
            overflow: hidden !important;
        }
        /* Every mini row exactly centered */

        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .sidebar-item {
            width: var(--maui-sidebar-mini) !important;
            min-width: var(--maui-sidebar-mini) !important;
            max-width: var(--maui-sidebar-mini) !important;
            margin: 0 !important;
            padding: 0 !important;
            display: flex !important;
            align-items: center !important;
            justify-content: center !important;
            overflow: hidden !important;
        }
            /* Mini icon button */

            #main-wrapper.maui-sidebar-toggled
            #sidebarnav .sidebar-item .sidebar-link {
                position: static !important;
                left: auto !important;
                right: auto !important;
                transform: none !important;
                width: 48px !important;
                min-width: 48px !important;
                max-width: 48px !important;
                height: 48px !important;
                margin: 4px auto !important;
                padding: 0 !important;
                display: flex !important;
                align-items: center !important;
                justify-content: center !important;
                gap: 0 !important;
                border-radius: 8px !important;
                box-sizing: border-box !important;
                overflow: hidden !important;
            }
        /* Icon wrapper */

        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .sidebar-link > span:first-child {
            width: 48px !important;
            min-width: 48px !important;
            max-width: 48px !important;
            height: 48px !important;
            flex: 0 0 48px !important;
            margin: 0 !important;
            padding: 0 !important;
            display: flex !important;
            align-items: center !important;
            justify-content: center !important;
        }
        /* Icon itself */

        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .sidebar-link i {
            display: block !important;
            margin: 0 !important;
            padding: 0 !important;
            font-size: 21px !important;
            line-height: 1 !important;
        }
        /* Hide labels completely */

        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .sidebar-link .hide-menu {
            display: none !important;
            width: 0 !important;
            min-width: 0 !important;
            max-width: 0 !important;
            height: 0 !important;
            margin: 0 !important;
            padding: 0 !important;
            opacity: 0 !important;
            visibility: hidden !important;
            overflow: hidden !important;
        }
        /* Section headers (SALES / INVENTORY / etc.) collapse to just the dots icon */

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar li.nav-small-cap {
            width: var(--maui-sidebar-mini) !important;
            min-width: var(--maui-sidebar-mini) !important;
            max-width: var(--maui-sidebar-mini) !important;
            display: flex !important;
            align-items: center !important;
            justify-content: center !important;
            margin: 6px 0 !important;
            padding: 0 !important;
            overflow: hidden !important;
        }

            #main-wrapper.maui-sidebar-toggled
            .left-sidebar li.nav-small-cap .hide-menu {
                display: none !important;
                width: 0 !important;
                min-width: 0 !important;
                max-width: 0 !important;
                height: 0 !important;
                margin: 0 !important;
                padding: 0 !important;
                opacity: 0 !important;
                visibility: hidden !important;
                overflow: hidden !important;
            }

            #main-wrapper.maui-sidebar-toggled
            .left-sidebar li.nav-small-cap .nav-small-cap-icon {
                display: block !important;
                margin: 0 auto !important;
                font-size: 18px !important;
                line-height: 1 !important;
            }
        /* Active state must remain centered */

        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .sidebar-link.active {
            position: static !important;
            left: auto !important;
            right: auto !important;
            width: 48px !important;
            min-width: 48px !important;
            max-width: 48px !important;
            margin-left: auto !important;
            margin-right: auto !important;
            transform: none !important;
        }
        /* No overlay on desktop */

        .maui-sidebar-backdrop {
            display: none !important;
        }
    }


    /* ==========================================================
       TABLET + MOBILE
       0 - 1199px
       ========================================================== */

    @media (max-width: 1199.98px) {

        #main-wrapper .left-sidebar {
            position: fixed !important;
            top: 0 !important;
            bottom: 0 !important;
            left: 0 !important;
            width: 270px !important;
            max-width: 85vw !important;
            transform: translateX(-105%) !important;
            transition: transform .25s ease !important;
            z-index: 1205 !important;
            background: #fff !important;
        }
        /* Open sidebar */

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar {
            transform: translateX(0) !important;
        }
            /* Tablet/mobile always uses full menu */

            #main-wrapper.maui-sidebar-toggled
            .left-sidebar .company-name {
                display: block !important;
            }

        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .hide-menu {
            display: inline-block !important;
            width: auto !important;
            min-width: initial !important;
            max-width: none !important;
            height: auto !important;
            margin-left: initial !important;
            opacity: 1 !important;
            visibility: visible !important;
            overflow: visible !important;
        }
        /* X visible */

        .maui-sidebar-close {
            display: flex !important;
            align-items: center !important;
            justify-content: center !important;
        }
        /* Content takes full width */

        #main-wrapper .body-wrapper,
        #main-wrapper.maui-sidebar-toggled .body-wrapper {
            margin-left: 0 !important;
            width: 100% !important;
            max-width: 100% !important;
        }
        /* Header full width */

        #main-wrapper .app-header,
        #main-wrapper.maui-sidebar-toggled .app-header {
            left: 0 !important;
            width: 100% !important;
            max-width: 100% !important;
            margin-left: 0 !important;
        }
        /* Overlay */

        #main-wrapper.maui-sidebar-toggled
        .maui-sidebar-backdrop {
            display: block !important;
        }

        .maui-sidebar-backdrop {
            position: fixed;
            inset: 0;
            z-index: 1200;
            background: rgba(0, 0, 0, .35);
        }
        /* Page */

        .maui-page-content {
            padding: calc(var(--maui-header-height) + 16px) 16px 16px !important;
        }
    }


    /* ==========================================================
       MOBILE
       ========================================================== */

    @media (max-width: 576px) {

        :root {
            --maui-header-height: 64px;
        }

        .maui-top-navbar {
            height: var(--maui-header-height);
            min-height: var(--maui-header-height);
            padding-left: 10px !important;
            padding-right: 10px !important;
        }

        #headerCollapse {
            width: 42px !important;
            height: 42px !important;
        }

            #headerCollapse i {
                font-size: 23px !important;
            }

        .maui-page-content {
            padding: calc(var(--maui-header-height) + 12px) 12px 12px !important;
        }

        .maui-user-avatar {
            width: 34px;
            height: 34px;
            flex-basis: 34px;
        }

        .card {
            width: 100% !important;
            max-width: 100% !important;
        }
    }


    /* ==========================================================
       RESPONSIVE CONTENT HELPERS
       ========================================================== */

    .maui-page-content img {
        max-width: 100%;
        height: auto;
    }

    .maui-page-content .table-responsive {
        width: 100%;
        overflow-x: auto;
    }

    .maui-page-content input,
    .maui-page-content select,
    .maui-page-content textarea {
        max-width: 100%;
    }
    /* ==========================================================
       FIX ONLY: 1201px - 1299px DESKTOP SIDEBAR
       ========================================================== */

    @media (min-width: 1200px) and (max-width: 1299.98px) {
        /* Normal desktop sidebar must stay fully expanded */
        #main-wrapper:not(.maui-sidebar-toggled) .left-sidebar {
            width: var(--maui-sidebar-full) !important;
            min-width: var(--maui-sidebar-full) !important;
            max-width: var(--maui-sidebar-full) !important;
            overflow: hidden !important;
        }

        #main-wrapper:not(.maui-sidebar-toggled) .body-wrapper {
            margin-left: var(--maui-sidebar-full) !important;
        }

        #main-wrapper:not(.maui-sidebar-toggled) .app-header {
            left: var(--maui-sidebar-full) !important;
            width: calc(100% - var(--maui-sidebar-full)) !important;
        }
        /* Company name always visible */
        #main-wrapper:not(.maui-sidebar-toggled)
        .left-sidebar .company-name {
            display: block !important;
            opacity: 1 !important;
            visibility: visible !important;
            width: auto !important;
            max-width: 190px !important;
        }
        /* IMPORTANT:
           Theme hides menu text in this screen range.
           Force it visible without requiring hover. */
        #main-wrapper:not(.maui-sidebar-toggled)
        #sidebarnav .sidebar-link .hide-menu {
            display: inline-block !important;
            width: auto !important;
            min-width: 0 !important;
            max-width: none !important;
            height: auto !important;
            margin-left: 0 !important;
            opacity: 1 !important;
            visibility: visible !important;
            overflow: visible !important;
            white-space: nowrap !important;
        }
        /* Restore normal full-width links */
        #main-wrapper:not(.maui-sidebar-toggled)
        #sidebarnav .sidebar-item {
            width: 100% !important;
            max-width: 100% !important;
            display: block !important;
        }

        #main-wrapper:not(.maui-sidebar-toggled)
        #sidebarnav .sidebar-link {
            width: auto !important;
            min-width: 0 !important;
            max-width: none !important;
            height: auto !important;
            margin-left: 15px !important;
            margin-right: 15px !important;
            padding: 10px 15px !important;
            display: flex !important;
            align-items: center !important;
            justify-content: flex-start !important;
            overflow: visible !important;
        }
            /* Icon normal spacing */
            #main-wrapper:not(.maui-sidebar-toggled)
            #sidebarnav .sidebar-link > span:first-child {
                width: auto !important;
                min-width: auto !important;
                max-width: none !important;
                height: auto !important;
                flex: 0 0 auto !important;
                margin-right: 12px !important;
            }
        /* Stop theme hover-expand behaviour */
        #main-wrapper:not(.maui-sidebar-toggled)
        .left-sidebar:hover {
            width: var(--maui-sidebar-full) !important;
            min-width: var(--maui-sidebar-full) !important;
            max-width: var(--maui-sidebar-full) !important;
        }
        /* Keep our mini-sidebar behaviour when hamburger is clicked */
        #main-wrapper.maui-sidebar-toggled
        #sidebarnav .sidebar-link .hide-menu {
            display: none !important;
            width: 0 !important;
            max-width: 0 !important;
            opacity: 0 !important;
            visibility: hidden !important;
            overflow: hidden !important;
        }

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar .company-name {
            display: none !important;
        }

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar li.nav-small-cap .hide-menu {
            display: none !important;
            width: 0 !important;
            max-width: 0 !important;
            opacity: 0 !important;
            visibility: hidden !important;
            overflow: hidden !important;
        }

        #main-wrapper.maui-sidebar-toggled
        .left-sidebar li.nav-small-cap .nav-small-cap-icon {
            display: block !important;
            margin: 0 auto !important;
        }
    }
    /* =========================================================
       SWEETALERT2 - GLOBAL MODAL BACKDROP FIX
       Covers Header + Sidebar + Page
       ========================================================= */

    .swal2-container {
        position: fixed !important;
        inset: 0 !important;
        /*
         * Must stay above:
         * Header  = ~1100
         * Sidebar = ~1205
         */
        z-index: 20000 !important;
    }


        /* Dark + blur COMPLETE app behind SweetAlert */
        .swal2-container.swal2-backdrop-show {
            background: rgba(0, 0, 0, 0.42) !important;
            -webkit-backdrop-filter: blur(3px);
            backdrop-filter: blur(3px);
        }


    /* Keep popup itself sharp */
    .swal2-popup {
        position: relative !important;
        z-index: 20001 !important;
    }
    /* =========================================================
       PRODUCT LIST - DATATABLE STYLE PAGINATION
       ========================================================= */

    .products-list-pagination .dataTables_info {
        padding-top: .85em;
        font-size: .875rem;
    }

    .products-list-pagination .pagination {
        margin: 0;
    }

    .products-list-pagination .page-link {
        cursor: pointer;
    }

    .products-list-pagination
    .page-item.disabled
    .page-link {
        cursor: default;
    }


    /* Same mobile behaviour as Web Product DataTable */
    @media (max-width: 576px) {

        .products-list-pagination
        .dataTables_info {
            width: 100% !important;
            text-align: center !important;
            font-size: .75rem;
            margin: .35rem 0;
            padding-top: 0;
        }

        .products-list-pagination
        nav {
            width: 100%;
        }

        .products-list-pagination
        .pagination {
            justify-content: center !important;
            flex-wrap: wrap;
            gap: .25rem;
            margin: 0;
        }

        .products-list-pagination
        .page-link {
            padding: .25rem .6rem;
            font-size: .85rem;
            line-height: 1.2;
        }
    }
    /* =========================================================
       PRODUCT LIST - DATATABLE TOP CONTROLS
       ========================================================= */

    .product-table-controls {
        font-size: .875rem;
    }

    .product-page-size {
        width: 64px !important;
        min-width: 64px !important;
        display: inline-block !important;
    }

    .product-search-input {
        width: 165px !important;
    }


    /* Mobile - same clean stacked behaviour */
    @media (max-width: 576px) {

        .product-table-controls > div {
            width: 100%;
        }

        .product-table-controls
        .justify-content-md-end {
            justify-content: flex-start !important;
        }

        .product-search-input {
            width: 100% !important;
            max-width: none !important;
        }
    }
    /* ============================================================
       Single-select Select2, app-wide. Multi-select
       (.select2-selection--multiple) is not styled here.
       ============================================================ */

    /* ------------------------------------------------------------
       SINGLE SELECT2 - CLOSED / MAIN CONTROL
       Applies globally to Customer, Supplier, Store, Warehouse,
       Product, Bank Account, Category, Brand, Unit, Status, etc.
       ------------------------------------------------------------ */

    #app .select2-container--default .select2-selection--single {
        width: 100% !important;
        height: 38px !important;
        min-height: 38px !important;
        border: 1px solid #ced4da !important;
        border-radius: .375rem !important;
        background: #fff !important;
        box-shadow: none !important;
        outline: none !important;
        display: flex !important;
        align-items: center !important;
        padding: 0 !important;
    }


        /* Selected text / placeholder */
        #app .select2-container--default
        .select2-selection--single
        .select2-selection__rendered {
            width: 100% !important;
            height: 36px !important;
            line-height: 36px !important;
            padding: 0 34px 0 12px !important;
            margin: 0 !important;
            color: #5a6a85 !important;
            font-size: 14px !important;
            font-weight: 400 !important;
            text-decoration: none !important;
            white-space: nowrap !important;
            overflow: hidden !important;
            text-overflow: ellipsis !important;
        }


        #app .select2-container--default
        .select2-selection--single
        .select2-selection__placeholder {
            color: #7c8fac !important;
            opacity: 1 !important;
        }


        /* Arrow */
        #app .select2-container--default
        .select2-selection--single
        .select2-selection__arrow {
            width: 28px !important;
            height: 36px !important;
            top: 1px !important;
            right: 4px !important;
        }


    /* ------------------------------------------------------------
       SINGLE SELECT2 - OPEN / FOCUS
       Keep the same neutral Web border. No blue ring.
       ------------------------------------------------------------ */

    #app .select2-container--default.select2-container--focus
    .select2-selection--single,
    #app .select2-container--default.select2-container--open
    .select2-selection--single {
        border-color: #ced4da !important;
        box-shadow: none !important;
        outline: none !important;
    }


    /* Disabled single Select2 */
    #app .select2-container--default.select2-container--disabled
    .select2-selection--single {
        background-color: #e9ecef !important;
        cursor: not-allowed !important;
    }


    /* ------------------------------------------------------------
       DROPDOWN
       :has(...) means these rules apply ONLY while a SINGLE Select2
       is open. Multi-select dropdown UI remains untouched.
       ------------------------------------------------------------ */

    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-dropdown {
        border: 1px solid #aaa !important;
        border-radius: 0 0 .25rem .25rem !important;
        background: #fff !important;
        box-shadow: none !important;
        overflow: hidden !important;
    }


    /* When dropdown opens upward */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-dropdown--above {
        border-radius: .25rem .25rem 0 0 !important;
    }


    /* Search area */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-search--dropdown {
        padding: 4px !important;
        background: #fff !important;
    }


        /* Search input exactly like Web/default Select2 */
        body:has( #app .select2-container--open .select2-selection--single )
        .select2-container--open
        .select2-search--dropdown
        .select2-search__field {
            width: 100% !important;
            height: 32px !important;
            padding: 4px 6px !important;
            border: 1px solid #aaa !important;
            border-radius: 0 !important;
            background: #fff !important;
            color: #212529 !important;
            font-size: 14px !important;
            font-weight: 400 !important;
            box-shadow: none !important;
            outline: none !important;
            text-transform: none !important;
        }


    /* Results */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-results__option {
        min-height: 32px !important;
        padding: 6px 7px !important;
        color: #5a6a85 !important;
        font-size: 14px !important;
        line-height: 20px !important;
        background: #fff !important;
    }


    /* Highlighted option - same blue Select2/Web look */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-results__option--highlighted[aria-selected] {
        color: #fff !important;
        background-color: #5897fb !important;
    }


    /* Selected + highlighted option */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-results__option[aria-selected="true"].select2-results__option--highlighted {
        color: #fff !important;
        background-color: #5897fb !important;
    }


    /* Selected option when not highlighted */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-results__option[aria-selected="true"]:not(.select2-results__option--highlighted) {
        color: #5a6a85 !important;
        background-color: #ddd !important;
    }


    /* Loading / searching result */
    body:has( #app .select2-container--open .select2-selection--single )
    .select2-container--open
    .select2-results__option.loading-results {
        color: #b8b8b8 !important;
        background: #fff !important;
    }


    /* Remove underline or link-like styles */
    #app .select2-container--default
    .select2-selection--single * {
        text-decoration: none !important;
    }


    /* Explicit safety:
       Never alter the main MULTI-SELECT selection box here. */
    #app .select2-container--default .select2-selection--multiple {
        /* intentionally untouched */
    }
</style>
""";

        /// <summary>
        /// Styles for the filter box and for the classes the search script toggles: ssw-hidden
        /// takes a row or header out of layout with display none, and ssw-highlight styles the mark
        /// elements the script inserts around matched text. The clear button and no-results line
        /// are hidden with the Bootstrap d-none class, which is not defined here. A row that loses
        /// ssw-hidden becomes displayed again and replays the short fade-in animation. From 1200px
        /// up the whole search box is hidden in mini mode, where labels are not shown anyway.
        /// </summary>
        private const string SearchStyles = """
<style>
    /* ── Sidebar Search Wrapper ── */
    .sidebar-search-wrap {
        padding: 6px 18px 8px 18px;
        background: var(--sidebar-bg, #fff);
    }

    .ssw-inner {
        position: relative;
        display: flex;
        align-items: center;
    }

    .ssw-icon {
        position: absolute;
        left: 10px;
        font-size: .78rem;
        color: #b0b8c4;
        pointer-events: none;
        z-index: 1;
        transition: color .2s;
    }

    .ssw-input {
        width: 100%;
        padding: 6px 28px 6px 28px;
        border: 1.5px solid #e9ecef;
        border-radius: 8px;
        font-size: .76rem;
        font-family: 'Segoe UI', system-ui, -apple-system, sans-serif;
        font-weight: 400;
        font-style: normal;
        color: #344767;
        background: #f4f6f8;
        outline: none;
        transition: border-color .2s, background .2s, box-shadow .2s;
        line-height: 1.4;
        letter-spacing: 0;
    }

        .ssw-input::placeholder {
            color: #b8c2cc;
            font-style: normal;
            font-size: .74rem;
            font-weight: 400;
        }

        .ssw-input:focus {
            border-color: #FA896B;
            background: #fff;
            box-shadow: 0 0 0 3px rgba(250, 137, 107, .13);
        }

    .ssw-inner:focus-within .ssw-icon {
        color: #FA896B;
    }

    .ssw-clear {
        position: absolute;
        right: 7px;
        width: 18px;
        height: 18px;
        border-radius: 50%;
        border: none;
        background: #d1d9e0;
        color: #6c757d;
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: .58rem;
        cursor: pointer;
        padding: 0;
        transition: background .15s, color .15s, transform .1s;
        line-height: 1;
    }

        .ssw-clear:hover {
            background: #FA896B;
            color: #fff;
            transform: scale(1.12);
        }

    /* ── No results ── */
    .ssw-empty {
        display: flex;
        align-items: center;
        gap: 5px;
        padding: 5px 4px 0;
        font-size: .7rem;
        color: #adb5bd;
        font-style: normal;
        font-family: 'Segoe UI', system-ui, sans-serif;
    }

        .ssw-empty i {
            font-size: .85rem;
            color: #FA896B;
        }

    /* ── Hide filtered items ── */
    .sidebar-item.ssw-hidden,
    .nav-small-cap.ssw-hidden {
        display: none !important;
    }

    /* ── Highlight matched text ── */
    .ssw-highlight {
        background: rgba(250, 137, 107, .2);
        color: #c25c38;
        border-radius: 2px;
        padding: 0 2px;
        font-weight: 700;
    }

    /* ── Fade-in when items appear ── */
    .sidebar-item:not(.ssw-hidden) {
        animation: ssw-item-in .13s ease both;
    }

    @keyframes ssw-item-in {
        from {
            opacity: 0;
            transform: translateX(-4px);
        }

        to {
            opacity: 1;
            transform: translateX(0);
        }
    }

    @media (min-width: 1200px) {
        #main-wrapper.maui-sidebar-toggled .sidebar-search-wrap {
            display: none !important;
        }
    }
</style>
""";

        /// <summary>
        /// Adds 90px of bottom padding to the menu list so the last rendered item can scroll clear
        /// of the bottom edge. In desktop mini mode the more specific rule in LayoutStyles sets the
        /// list padding to zero, also with !important, so this padding applies only when that rule
        /// does not.
        /// </summary>
        private const string NavPaddingStyles = """
<style>
    /* Give the last sidebar item (Synchronization) breathing room so it's
           not flush against the bottom edge when scrolled all the way down. */
    #sidebarnav {
        padding-bottom: 90px !important;
    }
</style>
""";

        /// <summary>
        /// Static markup for the filter box, added as one raw markup block with no Blazor binding
        /// or event handler; only the script reads and writes the input. The ids
        /// sidebarSearchInput, sidebarSearchClear and ssw-no-results must match the getElementById
        /// calls in SidebarSearchScript, or the script returns without wiring anything. The clear
        /// button and the no-results line both start with d-none and stay hidden until the script
        /// removes that class.
        /// </summary>
        private const string SearchBoxMarkup = """
<div class="sidebar-search-wrap px-3 pb-4 pt-1"><div class="ssw-inner"><i class="ti ti-search ssw-icon"></i>
                <input type="text" id="sidebarSearchInput" class="ssw-input" placeholder="Filter menu…" autocomplete="off" spellcheck="false">
                <button type="button" id="sidebarSearchClear" class="ssw-clear d-none" title="Clear"><i class="ti ti-x"></i></button></div>
            <div id="ssw-no-results" class="ssw-empty d-none"><i class="ti ti-mood-sad"></i>
                <span>No menu items found</span></div></div>
""";

        /// <summary>
        /// Inline SVG used as the Category icon in place of an icon-font glyph. It is wrapped in a
        /// span like IconMarkup's output, because the mini-sidebar rule sizes .sidebar-link &gt;
        /// span:first-child as a centered 48px box, and an unwrapped svg would not be matched by
        /// that rule.
        /// </summary>
        private const string CategoryIconMarkup = """
<span><svg xmlns="http://www.w3.org/2000/svg" width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"><polygon points="12 2 22 8.5 22 15.5 12 22 2 15.5 2 8.5 12 2"></polygon>
    <line x1="12" y1="22" x2="12" y2="15.5"></line>
    <polyline points="22 8.5 12 15.5 2 8.5"></polyline>
    <polyline points="2 15.5 12 8.5 22 15.5"></polyline>
    <line x1="12" y1="2" x2="12" y2="8.5"></line></svg></span>
""";

        /// <summary>
        /// Inline SVG for the Units item; like the other SVG constants it is passed to AddMenuItem
        /// as-is and inserted unescaped ahead of the label span.
        /// </summary>
        private const string UnitsIconMarkup = """
<span><svg xmlns="http://www.w3.org/2000/svg" width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"><rect x="4" y="2" width="16" height="20" rx="2" ry="2"></rect>
    <circle cx="12" cy="14" r="4"></circle>
    <line x1="12" y1="6" x2="12.01" y2="6"></line></svg></span>
""";

        /// <summary>
        /// Inline SVG for the Print Barcode item. Its first path has no stroke and no fill and only
        /// spans the 24 by 24 box, so it draws nothing visible; the remaining paths draw the icon.
        /// </summary>
        private const string BarcodeIconMarkup = """
<span><svg xmlns="http://www.w3.org/2000/svg" width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"><path stroke="none" d="M0 0h24v24H0z" fill="none"></path>
    <path d="M4 7v-1a2 2 0 0 1 2 -2h2"></path>
    <path d="M4 17v1a2 2 0 0 0 2 2h2"></path>
    <path d="M16 4h2a2 2 0 0 1 2 2v1"></path>
    <path d="M16 20h2a2 2 0 0 0 2 -2v-1"></path>
    <path d="M5 11h1v2h-1z"></path>
    <path d="M10 11l0 2"></path>
    <path d="M14 11h1v2h-1z"></path>
    <path d="M19 11l0 2"></path></svg></span>
""";

        /// <summary>
        /// Inline SVG for the Purchases Return item, in the same span wrapper so mini mode centers
        /// it like the font icons.
        /// </summary>
        private const string PurchaseReturnIconMarkup = """
<span><svg xmlns="http://www.w3.org/2000/svg" width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"><path stroke="none" d="M0 0h24v24H0z" fill="none"></path>
    <path d="M9 14l-4 -4l4 -4"></path>
    <path d="M5 10h11a4 4 0 1 1 0 8h-1"></path></svg></span>
""";

        /// <summary>
        /// Inline SVG for Customers. The sidebar rules size the wrapping span and i elements, not
        /// svg, so this icon keeps its own 18px width and height in both full and mini mode; its
        /// class attribute is not matched by any rule in these stylesheets.
        /// </summary>
        private const string CustomersIconMarkup = """
<span><svg xmlns="http://www.w3.org/2000/svg" width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round" class="feather feather-user"><path d="M20 21v-2a4 4 0 0 0-4-4H8 a4 4 0 0 0-4 4v2"></path>
    <circle cx="12" cy="7" r="4"></circle></svg></span>
""";

        /// <summary>
        /// Inline SVG for Suppliers, built the same way as the Customers icon and used only by the
        /// Suppliers AddMenuItem call.
        /// </summary>
        private const string SuppliersIconMarkup = """
<span><svg xmlns="http://www.w3.org/2000/svg" width="18" height="18" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round" class="feather feather-users"><path d="M17 21v-2a4 4 0 0 0-4-4H5 a4 4 0 0 0-4 4v2"></path>
    <circle cx="9" cy="7" r="4"></circle>
    <path d="M23 21v-2a4 4 0 0 0-3-3.87"></path>
    <path d="M16 3.13a4 4 0 0 1 0 7.75"></path></svg></span>
""";

        /// <summary>
        /// Raw company name copied from the settings cache; it may be empty or whitespace, in which
        /// case CompanyName supplies the fallback. Only LoadBrandingFromCache writes it.
        /// </summary>
        private string _companyName = string.Empty;
        /// <summary>
        /// Raw logo path from the same cache; it is never rendered directly but passed through
        /// LogoUrl to the settings service to get the image src.
        /// </summary>
        private string _logoPath = string.Empty;

        /// <summary>
        /// The script looks up elements by id, and those elements exist only after a render, so it
        /// runs here and not during initialization.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Later renders do not run the script again, so the filter works on the rows and
            // labels that were in the DOM when this first render finished.
            if (firstRender)
            {
                // Invoking the global eval function with the script text runs it in page scope.
                // Example: typing " Ret" trims and lowercases to "ret"; "sales return" and
                // "purchases return" contain it, so those two rows stay, their matched letters are
                // wrapped in mark elements, and the SALES and PURCHASES headers stay because a
                // visible row points at each. Every other row and header gets ssw-hidden, and the
                // no-results line stays hidden because two rows matched. Clearing by button or
                // Escape restores the saved label HTML and removes every ssw-hidden.
                await JS.InvokeVoidAsync("eval", SidebarSearchScript);
            }
        }

        /// <summary>
        /// Subscribing before the first read means a branding change raised between the two steps
        /// still triggers a reload, and the first render already shows the cached values.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // This subscription keeps the component reachable from the service until Dispose
            // removes it, so the two calls must stay paired.
            DefaultSettingLocalService.BrandingChanged += HandleBrandingChanged;
            LoadBrandingFromCache();
            // There is no real asynchronous work here; awaiting a completed task only satisfies
            // the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Dispatching through InvokeAsync puts the reload and StateHasChanged on the renderer's
        /// synchronization context, which StateHasChanged requires, whichever thread raised the
        /// event.
        /// </summary>
        private void HandleBrandingChanged()
        {
            InvokeAsync(async () =>
            {
                // The reload comes before StateHasChanged because the render it triggers reads the
                // fields through CompanyName and LogoUrl; in the other order the render could use
                // the previous values.
                LoadBrandingFromCache();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Copies the two cached values into fields without checking them; empty or whitespace
        /// names are handled later by CompanyName, and path resolution is left to LogoUrl.
        /// </summary>
        private void LoadBrandingFromCache()
        {
            // IMPORTANT:
            // We only read the Sidebar branding cache here.
            // Sidebar must not call DefaultSettingService and must not hit the API.
            _companyName = DefaultSettingLocalService.CachedCompanyName;
            _logoPath = DefaultSettingLocalService.CachedLogoPath;
        }

        /// <summary>
        /// Display name used for both the visible label and the logo's alt text. A null, empty or
        /// whitespace-only cached name, for example "   ", falls back to the fixed default; any
        /// other value, including one with leading spaces, is returned unchanged.
        /// </summary>
        private string CompanyName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_companyName))
                {
                    return _companyName;
                }

                return "Mirelin";
            }
        }

        /// <summary>
        /// Names longer than 14 characters get the multi-line class, which shrinks the font and
        /// lets the name wrap. For example, "Mirelin" (7 characters) stays on one line, while a
        /// 20-character name wraps.
        /// </summary>
        private bool IsLongCompanyName => CompanyName.Length > 14;

        /// <summary>
        /// Evaluated on every read, so each render asks the settings service to turn the current
        /// cached path into an image URL; what an empty path yields depends on that service.
        /// </summary>
        private string LogoUrl => DefaultSettingLocalService.ResolveLogoUrl(_logoPath);

        /// <summary>
        /// Detaching the handler stops the service from re-rendering a disposed component. The
        /// script's listeners are not touched here; the document-level key handler checks
        /// isConnected, so once the search box leaves the page it ignores keystrokes until the next
        /// script run aborts it.
        /// </summary>
        public void Dispose()
        {
            DefaultSettingLocalService.BrandingChanged -= HandleBrandingChanged;
        }

        /// <summary>
        /// The Admin role passes every check, so an Admin sees every gated item whatever
        /// permissions the session lists; any other user must hold the named permission.
        /// </summary>
        private bool HasPermission(string permission)
        {
            return AuthSession.IsInRole("Admin") || AuthSession.HasPermission(permission);
        }

        /// <summary>
        /// True when the user is Admin or holds at least one listed permission. With no arguments a
        /// non-Admin gets false, since Any over an empty array is false. Example: a non-Admin
        /// holding only CanEditStore passes the Stores check below because one of the three store
        /// permissions matches.
        /// </summary>
        private bool HasAnyPermission(params string[] permissions)
        {
            if (AuthSession.IsInRole("Admin"))
            {
                return true;
            }

            // Any stops at the first permission that passes, so later strings in the list are not
            // checked.
            return permissions.Any(HasPermission);
        }
        /// <summary>
        /// Set by the parent and raised by the close button and by every menu link; what closing
        /// means is left to the parent.
        /// </summary>
        [Parameter]
        public EventCallback OnClose { get; set; }

        /// <summary>
        /// Returning Task lets EventCallback.Factory.Create bind this one method for both the close
        /// button and each NavLink click.
        /// </summary>
        private Task CloseAsync()
            => OnClose.InvokeAsync();

        /// <summary>
        /// Used only to run the search script after the first render.
        /// </summary>
        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        /// <summary>
        /// Supplies the cached company name and logo path, logo URL resolution and the
        /// BrandingChanged event this component subscribes to.
        /// </summary>
        [Inject]
        private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
        /// <summary>
        /// Provides the role and permission checks that decide which headers and items render; the
        /// checks run on every render, so a change in the session shows up the next time this
        /// component re-renders.
        /// </summary>
        [Inject]
        private AuthSession AuthSession { get; set; } = default!;

        /// <summary>
        /// Builds the whole tree by hand. Sequence numbers are fixed literals so Blazor's diff can
        /// match frames across renders even when permission checks skip items; they must stay
        /// increasing in code order and must not overlap. Output order is the three style blocks,
        /// then aside.left-sidebar holding one div with the brand row, the search box markup and
        /// the nav list.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Because the style text is constant, the diff sees the same markup frame on each
            // re-render and leaves these style elements in place.
            builder.AddMarkupContent(0, LayoutStyles);
            builder.AddMarkupContent(1, SearchStyles);
            builder.AddMarkupContent(2, NavPaddingStyles);

            // The left-sidebar class is the hook for every width, position and transform rule in
            // LayoutStyles.
            builder.OpenElement(3, "aside");
            builder.AddAttribute(4, "class", "left-sidebar");
            builder.OpenElement(5, "div");

            // Brand row holding a dashboard link with logo and name, plus the close button, spread
            // across the row by the flex classes.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "brand-logo d-flex align-items-center justify-content-between");
            // NavLink is used for the brand link as well; its logo-img class is what the
            // mini-sidebar rules center inside the 82px strip.
            builder.OpenComponent<NavLink>(8);
            builder.AddComponentParameter(9, "href", "/dashboard");
            builder.AddComponentParameter(10, "class", "d-flex align-items-center text-nowrap logo-img");
            // Child content builds into its own frame list, so the sequence numbers 12 to 23 used
            // inside do not clash with the outer builder's numbers.
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(brand =>
            {
                brand.OpenElement(12, "img");
                // Both src and alt are recomputed on each render, so a BrandingChanged reload
                // updates the image and its alt text together.
                brand.AddAttribute(13, "src", LogoUrl);
                brand.AddAttribute(14, "class", "dark-logo");
                brand.AddAttribute(15, "width", "40");
                brand.AddAttribute(16, "height", "40");
                brand.AddAttribute(17, "alt", CompanyName);
                brand.CloseElement();
                brand.OpenElement(19, "div");
                // When the name is 14 characters or fewer the attribute ends in a trailing space,
                // which class matching ignores.
                brand.AddAttribute(20, "class", "company-name ms-2 " + (IsLongCompanyName ? "multi-line" : ""));
                brand.OpenElement(21, "span");
                brand.AddAttribute(22, "class", "d-block text-uppercase text-center");
                brand.AddContent(23, CompanyName);
                brand.CloseElement();
                brand.CloseElement();
            }));
            builder.CloseComponent();

            // Close button; maui-sidebar-close is forced hidden from 1200px up and shown as a flex
            // box below, so it appears only in the off-canvas layout.
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "close-btn maui-sidebar-close sidebartoggler cursor-pointer border-0 bg-transparent");
            builder.AddAttribute(28, "id", "sidebarCollapse");
            // Creating the callback with this as receiver means the click raises OnClose through
            // CloseAsync and then re-renders this component after the callback completes.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddMarkupContent(30, "<i class=\"ti ti-x fs-8 text-muted\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            // The search box sits between the brand row and the nav, outside #sidebarnav, so the
            // filter never hides the box itself.
            builder.AddMarkupContent(32, SearchBoxMarkup);

            // The nav and the ul inside it wrap every header and item; the ul id sidebarnav is
            // what both the script and the sidebar CSS select on.
            builder.OpenElement(33, "nav");
            builder.AddAttribute(34, "class", "sidebar-nav scroll-sidebar");
            // The data-simplebar attribute is rendered with no value; in mini mode LayoutStyles
            // resizes the simplebar wrapper classes inside the sidebar along with this nav.
            builder.AddAttribute(35, "data-simplebar");
            builder.OpenElement(36, "ul");
            builder.AddAttribute(37, "id", "sidebarnav");

            // Each header and item has its own check, so a user sees only what the session allows.
            // Call order is list order, and because the script assigns each row to the nearest
            // header above it, items must follow their section header.
            if (HasPermission("CanViewDashboard"))
            {
                // This item takes sequence numbers 38 through 48, eleven in all, which is why the
                // next call starts at 49; every later gap of 11 follows the same rule.
                AddMenuItem(builder, 38, "/dashboard", NavLinkMatch.Prefix, IconMarkup("ti-aperture"), "Dashboard");
            }
            // The header check lists the permissions of the items below it separately from the
            // item checks; a new item in this section needs its permission added here too, or the
            // header will not render for a user who holds only that permission.
            if (HasAnyPermission("CanViewPOS", "CanCreateSales", "CanViewSaleReturn", "CanViewQuotation", "CanViewDeliveryNote"))
            {
                AddSectionHeader(builder, 49, "SALES");
            }
            if (HasPermission("CanCreateSales"))
            {
                AddMenuItem(builder, 50, "/sale/new", NavLinkMatch.Prefix, IconMarkup("ti-shopping-cart"), "Sales");
            }
            if (HasPermission("CanViewPOS"))
            {
                // POS uses NavLinkMatch.All, so only the exact /pos address marks it active; the
                // other items use Prefix, so a deeper path such as /products/12 still marks
                // Products active.
                AddMenuItem(builder, 61, "/pos", NavLinkMatch.All, IconMarkup("ti-device-desktop"), "POS");
            }
            if (HasPermission("CanViewSaleReturn"))
            {
                AddMenuItem(builder, 72, "/sale-returns", NavLinkMatch.Prefix, IconMarkup("ti-arrow-back-up"), "Sales Return");
            }
            if (HasPermission("CanViewQuotation"))
            {
                AddMenuItem(builder, 83, "/quotation/new", NavLinkMatch.Prefix, IconMarkup("ti-file-description"), "Quotations");
            }
            if (HasPermission("CanViewDeliveryNote"))
            {
                AddMenuItem(builder, 94, "/delivery-note/new", NavLinkMatch.Prefix, IconMarkup("ti-notes"), "Delivery Notes");
            }

            // This list also includes the stock transfer, store and warehouse permissions, whose
            // items render under MANAGE STOCK and Settings, so holding any of them is enough to
            // render this header.
            if (HasAnyPermission(
                    "CanViewProducts",
                    "CanViewStockTransfer",
                    "CanViewCategories",
                    "CanViewBrands",
                    "CanViewUnits",
                    "CanViewBarcode",
                    "CanCreateStore",
                    "CanEditStore",
                    "CanDeleteStore",
                    "CanCreateWarehouse",
                    "CanEditWarehouse",
                    "CanDeleteWarehouse"))
            {
                // A section header uses a single sequence number, so the first item after it
                // starts one higher.
                AddSectionHeader(builder, 105, "INVENTORY");
            }
            if (HasPermission("CanViewProducts"))
            {
                AddMenuItem(builder, 106, "/products", NavLinkMatch.Prefix, IconMarkup("ti-box"), "Products");
            }
            if (HasPermission("CanViewCategories"))
            {
                AddMenuItem(builder, 117, "/category/new", NavLinkMatch.Prefix, CategoryIconMarkup, "Category");
            }
            if (HasPermission("CanViewBrands"))
            {
                AddMenuItem(builder, 128, "/brand/new", NavLinkMatch.Prefix, IconMarkup("ti-tag"), "Brands");
            }
            if (HasPermission("CanViewUnits"))
            {
                AddMenuItem(builder, 139, "/unit/new", NavLinkMatch.Prefix, UnitsIconMarkup, "Units");
            }
            if (HasPermission("CanViewBarcode"))
            {
                AddMenuItem(builder, 150, "/print-barcode", NavLinkMatch.Prefix, BarcodeIconMarkup, "Print Barcode");
            }

            // A non-Admin holding neither purchase permission gets no PURCHASES header and neither
            // item.
            if (HasAnyPermission("CanCreatePurchaseOrders", "CanViewPurchaseReturn"))
            {
                AddSectionHeader(builder, 161, "PURCHASES");
            }
            if (HasPermission("CanCreatePurchaseOrders"))
            {
                AddMenuItem(builder, 162, "/purchase/new", NavLinkMatch.Prefix, IconMarkup("ti-shopping-bag"), "Purchases");
            }
            if (HasPermission("CanViewPurchaseReturn"))
            {
                AddMenuItem(builder, 173, "/purchase-returns", NavLinkMatch.Prefix, PurchaseReturnIconMarkup, "Purchases Return");
            }

            // With a single argument HasAnyPermission gives the same result as HasPermission.
            if (HasAnyPermission("CanViewStockTransfer"))
            {
                AddSectionHeader(builder, 184, "MANAGE STOCK");
            }
            if (HasPermission("CanViewStockTransfer"))
            {
                AddMenuItem(builder, 185, "/stock-transfers", NavLinkMatch.Prefix, IconMarkup("ti-arrows-exchange"), "Stock Transfer");
            }

            // The header and the Expenses item share one check; the category item below needs both
            // CanViewExpenses and CanViewExpCategory, so CanViewExpCategory alone shows nothing in
            // this section.
            if (HasPermission("CanViewExpenses"))
            {
                AddSectionHeader(builder, 196, "FINANCE &amp; ACCOUNTS");
                AddMenuItem(builder, 197, "/expenses", NavLinkMatch.Prefix, IconMarkup("ti-receipt-2"), "Expenses");
            }
            if (HasPermission("CanViewExpenses") && HasPermission("CanViewExpCategory"))
            {
                AddMenuItem(builder, 208, "/expense-categories", NavLinkMatch.Prefix, IconMarkup("ti-circle"), "Expenses Category");
            }

            // The PEOPLES header appears for either customer or supplier access, matching the two
            // checks below it.
            if (HasAnyPermission("CanViewCustomers", "CanViewSuppliers"))
            {
                AddSectionHeader(builder, 219, "PEOPLES");
            }
            if (HasPermission("CanViewCustomers"))
            {
                AddMenuItem(builder, 220, "/customers", NavLinkMatch.Prefix, CustomersIconMarkup, "Customers");
            }
            if (HasPermission("CanViewSuppliers"))
            {
                AddMenuItem(builder, 231, "/suppliers", NavLinkMatch.Prefix, SuppliersIconMarkup, "Suppliers");
            }

            // The Settings header and the Synchronization item have no permission check, so every
            // user sees this section with at least one row under it.
            AddSectionHeader(builder, 242, "Settings");
            // Stores appears for create, edit or delete rights on stores; no separate view
            // permission is checked, and the same pattern applies to Warehouses below.
            if (HasAnyPermission("CanCreateStore", "CanEditStore", "CanDeleteStore"))
            {
                AddMenuItem(builder, 243, "/stores", NavLinkMatch.Prefix, IconMarkup("ti-building-store"), "Stores");
            }
            if (HasAnyPermission("CanCreateWarehouse", "CanEditWarehouse", "CanDeleteWarehouse"))
            {
                AddMenuItem(builder, 254, "/warehouses", NavLinkMatch.Prefix, IconMarkup("ti-building-warehouse"), "Warehouses");
            }

            // As the last item in the list it sits above the bottom padding from NavPaddingStyles.
            AddMenuItem(builder, 265, "/synchronization", NavLinkMatch.Prefix, IconMarkup("ti-refresh"), "Synchronization");

            // Closes ul, nav, the inner div and aside, in that order; the count must match the
            // four elements still open at this point.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps an icon-font class in an i inside a span, matching the span wrapper of the inline
        /// SVG constants; the class is inserted unescaped, and callers pass only literal names.
        /// </summary>
        private static string IconMarkup(string iconClass)
            => $"<span><i class=\"ti {iconClass}\"></i></span>";

        /// <summary>
        /// Emits the whole li as one markup block. The nav-small-cap class is what the script uses
        /// to start a new section and to hide headers with no visible rows, and the hide-menu span
        /// lets the mini rules hide the title while the dots icon stays.
        /// </summary>
        private static void AddSectionHeader(RenderTreeBuilder builder, int sequence, string title)
        {
            // The title goes into raw markup without encoding, so callers pass already-escaped
            // text; "FINANCE &amp; ACCOUNTS" relies on this to show an ampersand.
            builder.AddMarkupContent(sequence, $"<li class=\"nav-small-cap\"><i class=\"ti ti-dots nav-small-cap-icon fs-4\"></i>\n<span class=\"hide-menu\">{title}</span></li>");
        }

        /// <summary>
        /// Renders one li.sidebar-item with a NavLink inside, using eleven sequence numbers, from
        /// sequence to sequence + 10. The script reads labels from .hide-menu spans inside the li's
        /// direct anchor child, which is the anchor NavLink renders, so the label must stay in that
        /// span for filtering and highlighting to work.
        /// </summary>
        private void AddMenuItem(RenderTreeBuilder builder, int sequence, string href, NavLinkMatch match, string iconMarkup, string label)
        {
            builder.OpenElement(sequence, "li");
            builder.AddAttribute(sequence + 1, "class", "sidebar-item");
            // NavLink compares its href with the current address on each location change and adds
            // the active class when the Match rule is met.
            builder.OpenComponent<NavLink>(sequence + 2);
            builder.AddComponentParameter(sequence + 3, "href", href);
            builder.AddComponentParameter(sequence + 4, "Match", match);
            builder.AddComponentParameter(sequence + 5, "class", "sidebar-link");
            // The active class is what the mini-sidebar rule for .sidebar-link.active keeps
            // centered at 48px.
            builder.AddComponentParameter(sequence + 6, "ActiveClass", "active");
            // onclick is not a NavLink parameter, so NavLink passes it through to the rendered
            // anchor; a click runs CloseAsync as well as the link's navigation.
            builder.AddComponentParameter(sequence + 7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            // ChildContent is a RenderFragment closing over sequence, iconMarkup and label, and
            // its own builder uses sequence + 9 and sequence + 10.
            builder.AddAttribute(sequence + 8, "ChildContent", (RenderFragment)(content =>
            {
                // The icon goes first because the mini rules size the link's first child span as
                // the 48px icon box.
                content.AddMarkupContent(sequence + 9, iconMarkup + "\n");
                // The label is interpolated into markup without encoding, so callers pass literal
                // text; the script saves this span's innerHTML in data-orig-html before it first
                // highlights it.
                content.AddMarkupContent(sequence + 10, $"<span class=\"hide-menu\">{label}</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
