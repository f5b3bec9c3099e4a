using System.Drawing;
using System.Windows.Forms;

namespace PeldaLin.IEDP.BaseClasses
{
    /// <summary>
    /// A small progress window, shown without blocking while long work runs on the UI thread.
    /// </summary>
    public static class UpdateProgress
    {
        private static Form form;
        private static Label label;

        public static void Begin()
        {
            End();
            label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            form = new Form
            {
                Text = "请稍候",
                ClientSize = new Size(300, 80),
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = false,
                TopMost = true
            };
            form.Controls.Add(label);
            form.Show();
            form.Refresh();
        }

        public static void SetMessage(string message)
        {
            if (form == null) { return; }
            label.Text = message;
            form.Refresh();
        }

        /// <summary>
        /// Closes the window; does nothing when none is shown.
        /// </summary>
        public static void End()
        {
            if (form == null) { return; }
            form.Close();
            form.Dispose();
            form = null;
            label = null;
        }
    }
}
