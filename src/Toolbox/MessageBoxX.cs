using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// Message boxes that can be held back during a batch: between Lock and Release the messages
    /// are collected and then shown once, together, in one MessageBox.
    /// </summary>
    public static class MessageBoxX
    {
        private static readonly List<string> collected = new List<string>();
        private static bool locked;

        /// <summary>The caption of the boxes.</summary>
        public static string Title { get; set; } = "";

        /// <summary>
        /// Starts collecting messages instead of showing them. keepCollected false starts a new
        /// collection (messages left from an earlier Lock that was not released are dropped);
        /// true adds to them.
        /// </summary>
        public static void Lock(bool keepCollected)
        {
            if (!keepCollected)
                collected.Clear();
            locked = true;
        }

        /// <summary>
        /// Shows text in a box titled Title, or while locked keeps it for Release.
        /// critical true: shows it at once with the error icon even while locked.
        /// </summary>
        public static void Show(string text, bool critical)
        {
            if (locked && !critical)
                collected.Add(text);
            else
                MessageBox.Show(text, Title, MessageBoxButtons.OK, critical ? MessageBoxIcon.Error : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Ends the lock and shows the collected messages in one box titled Title, headed by header;
        /// no box when there are none.
        /// </summary>
        public static void Release(string header)
        {
            locked = false;
            if (collected.Count == 0)
                return;
            string text = header + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, collected);
            collected.Clear();
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
