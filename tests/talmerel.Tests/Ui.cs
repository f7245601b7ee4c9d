using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talmerel.Tests
{
    // Drives Form1 as a pilot does: shown in the X display, found by its texts, messages pumped on this thread.
    static class Ui
    {
        public static Form1 Start()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static Control Find(Control root, Func<Control, bool> match)
        {
            if (match(root))
                return root;
            return root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        public static Control Find(Control root, string textStart)
        {
            return Find(root, c => c.Text.StartsWith(textStart));
        }

        public static void Click(Control root, string buttonText)
        {
            ((Button)Find(root, c => c is Button && c.Text == buttonText)).PerformClick();
        }

        // Pumps messages until the condition holds; false after the given seconds.
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
