/*
 * Manages one docked AutoCAD palette that hosts a PropsView showing properties of the current
 * selection, with all state held in static fields. Show builds the palette once and later only
 * makes it visible and refreshes it. While it is shown, an Idle handler asks the view to poll the
 * selection; a flag keeps that to a single subscription. When the view's handle is destroyed, the
 * handler is removed and the fields cleared so the next Show rebuilds everything.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General
{
    public static class ComponentPropsHost
    {
        private static PaletteSet _palette;
        private static PropsView _view;
        private static bool _idleHooked;
        private static EventHandler _idleHandler;

        /// <summary>
        /// True whenever a palette object exists, even after Hide made it invisible.
        /// </summary>
        public static bool IsVisible => _palette != null;

        public static void Show()
        {
            if (_palette != null)
            {
                _palette.Visible = true;
                HookIdle();
                _view?.RefreshFromSelection(true);
                return;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document nothing is created and the fields stay null.
            if (doc == null) return;

            _view = new PropsView();
            _palette = new PaletteSet("构件属性 (GJSX)")
            {
                Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.Snappable,
                MinimumSize = new System.Drawing.Size(260, 220),
                Size = new System.Drawing.Size(340, 560),
                DockEnabled = DockSides.Left | DockSides.Right
            };
            _palette.Add("构件属性", _view);
            _palette.Dock = DockSides.Left;
            _palette.Visible = true;
            _palette.Dock = DockSides.Left;

            // Clears the static references when the view goes away, so Show does not reuse a
            // destroyed palette.
            _view.HandleDestroyed += (_, __) => { UnhookIdle(); _palette = null; _view = null; };
            HookIdle();
            doc.Editor.WriteMessage("\n构件属性面板已打开：选中图元即可查看（公有=蓝 / 私有=黑 / 只读=灰）");
            _view.RefreshFromSelection(true);
        }

        public static void Hide()
        {
            UnhookIdle();
            if (_palette != null) _palette.Visible = false;
        }

        public static void Terminate()
        {
            UnhookIdle();
            try { if (_palette != null) _palette.Visible = false; } catch { }
            _palette = null;
            _view = null;
        }

        private static void HookIdle()
        {
            if (_idleHooked) return;
            // The delegate is kept so the same instance can be removed later; the null-conditional
            // makes a tick after the view is cleared do nothing.
            _idleHandler = (_, __) => _view?.PollSelection();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += _idleHandler;
            _idleHooked = true;
        }

        private static void UnhookIdle()
        {
            if (!_idleHooked) return;
            // Errors from removing the handler are ignored, and the flag is reset either way so a
            // later HookIdle subscribes again.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= _idleHandler; } catch { }
            _idleHooked = false;
            _idleHandler = null;
        }
    }
}
