// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (see CoreWebView2.cs): a control that
// shows the current document's address and its text, and raises the browser's context menu on a
// right click.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, whereas
        /// the real control starts its browser asynchronously with that environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            Rectangle area = ClientRectangle;
            area.Inflate(-16, -16);
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Source + "\n\n" + CoreWebView2.Text, Font, area, Color.Black,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && CoreWebView2 != null) CoreWebView2.ShowContextMenu(e.Location);
        }
    }
}
