using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelnoRa
{
    /// <summary>
    /// The unread count, drawn on the tray icon and, on Windows, as the taskbar button's overlay.
    /// </summary>
    sealed class Badges : IDisposable
    {
        readonly Form owner;
        readonly NotifyIcon tray;
        readonly Icon plain;
        Icon trayBadge;
        Icon overlay;
        int count;
        bool buttonCreated;

        public Badges(Form owner, NotifyIcon tray, Icon plain)
        {
            this.owner = owner;
            this.tray = tray;
            this.plain = plain;
        }

        public void Set(int count)
        {
            count = Math.Max(count, 0);
            if (count == this.count) return;
            this.count = count;
            Icon old = trayBadge;
            trayBadge = count > 0 ? Draw(plain, count) : null;
            tray.Icon = trayBadge ?? plain;
            Free(old);
            ApplyOverlay();
        }

        /// <summary>
        /// Explorer announces the taskbar button at start and again after it restarts; only then
        /// can the overlay be set.
        /// </summary>
        public void OnTaskbarButtonCreated()
        {
            buttonCreated = true;
            ApplyOverlay();
        }

        void ApplyOverlay()
        {
            if (!buttonCreated) return;
            Icon old = overlay;
            overlay = count > 0 ? Draw(null, count) : null;
            try
            {
                ITaskbarList3 list = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                list.HrInit();
                list.SetOverlayIcon(owner.Handle, overlay == null ? IntPtr.Zero : overlay.Handle, count > 0 ? count + " 条未读" : null);
                Marshal.ReleaseComObject(list);
            }
            catch (Exception ex) { Log.Error("taskbar overlay", ex); }
            Free(old);
        }

        // A red disc carrying the count in the bottom-right corner, over the plain icon when one
        // is given. Above 9 it reads "9+", as no more fits in a small icon.
        static Icon Draw(Icon under, int count)
        {
            Size size = SystemInformation.SmallIconSize;
            using (Bitmap bmp = new Bitmap(size.Width, size.Height))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font("Arial", size.Height * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                if (under != null) g.DrawIcon(under, new Rectangle(Point.Empty, size));
                int d = under != null ? size.Height * 3 / 4 : size.Height;
                Rectangle disc = new Rectangle(size.Width - d, size.Height - d, d, d);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(Brushes.Red, disc);
                g.DrawString(count > 9 ? "9+" : count.ToString(), font, Brushes.White, disc, center);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        // Icons made from a handle do not own it, so the handle is destroyed by hand.
        static void Free(Icon icon)
        {
            if (icon == null) return;
            IntPtr handle = icon.Handle;
            icon.Dispose();
            NativeMethods.DestroyIcon(handle);
        }

        public void Dispose()
        {
            Free(trayBadge);
            Free(overlay);
            trayBadge = overlay = null;
        }

        [ComImport, Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            // The methods before SetOverlayIcon are declared only to keep the vtable order.
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
            void RegisterTab(IntPtr tab, IntPtr mdi);
            void UnregisterTab(IntPtr tab);
            void SetTabOrder(IntPtr tab, IntPtr insertBefore);
            void SetTabActive(IntPtr tab, IntPtr mdi, int reserved);
            void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarSetImageList(IntPtr hwnd, IntPtr images);
            void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        }
    }
}
