/*
 * Builds modal Windows Forms dialogs: a one-line text prompt, a list picker, a replacement for the
 * message box, and a read-only viewer for long text. Each public method gets a base form from
 * NewForm, adds its controls, and sets AcceptButton and CancelButton so that Enter and Escape
 * close it. Each one focuses its working control in the Shown handler and reads the result before
 * the using block disposes the form. Message raises the static Logged event before it builds any
 * window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PythonEditor {
    // Modal dialog boxes a screen reader can follow: title bar, Tab through the controls,
    // arrow keys in the active one, Enter on the default button, Escape to close.
    // Plain System.Windows.Forms.
    internal static class Dialogs {
        /// <summary>
        /// Gives a fixed-size dialog centred on its owner, with no minimize or maximize box and no
        /// taskbar entry. Callers that want a resizable window set FormBorderStyle again after this
        /// returns.
        /// </summary>
        private static Form NewForm(string title, int width, int height) {
            Form form = new Form();
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            form.Font = SystemFonts.MessageBoxFont;
            // Each read of MessageBoxFont makes a new font, and disposing the form leaves it alive.
            form.Disposed += delegate { form.Font.Dispose(); };
            form.AutoScaleMode = AutoScaleMode.Font;
            form.KeyPreview = true;
            return form;
        }

        /// <summary>Single-line text box. Returns the text, or null if cancelled.</summary>
        public static string Ask(IWin32Window owner, string title, string label, string initial) {
            // The using block disposes the form only after ShowDialog returns and box.Text has
            // been read, so the returned string is taken from a live control.
            using (Form form = NewForm(title, 460, 140)) {
                Label lbl = new Label { Text = label, AutoSize = true, Location = new Point(12, 14) };
                TextBox box = new TextBox { Text = initial ?? "", Location = new Point(12, 40), Width = 436,
                    AccessibleName = label.TrimEnd(':') };
                Button ok = new Button { Text = L.T("U redu", "OK"), DialogResult = DialogResult.OK,
                    Location = new Point(276, 92), Width = 84 };
                Button cancel = new Button { Text = L.T("Odustani", "Cancel"), DialogResult = DialogResult.Cancel,
                    Location = new Point(364, 92), Width = 84 };
                form.Controls.AddRange(new Control[] { lbl, box, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                // Selecting all of the initial text on Shown means that typing replaces it rather
                // than appending to it.
                form.Shown += delegate { box.SelectAll(); box.Focus(); };
                // Escape, the Cancel button and closing from the title bar all give a result other
                // than OK, so each of them returns null.
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        /// <summary>Listbox picker. Returns the selected index, or -1 if cancelled.</summary>
        public static int Choose(IWin32Window owner, string title, string label, IList<string> items, int selected) {
            using (Form form = NewForm(title, 640, 420)) {
                // The list and the buttons are anchored, so the list stretches with the window and
                // the buttons stay at the bottom right.
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimumSize = new Size(360, 240);
                Label lbl = new Label { Text = label, AutoSize = true, Location = new Point(12, 12) };
                ListBox list = new ListBox { Location = new Point(12, 36), Size = new Size(616, 328),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    AccessibleName = label.TrimEnd(':'), IntegralHeight = false, HorizontalScrollbar = true };
                foreach (string item in items) list.Items.Add(item);
                // The clamp keeps the index in range: selected 7 with 3 items gives 2, and -1
                // gives 0. An empty list keeps SelectedIndex at -1.
                if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(selected, list.Items.Count - 1));
                Button ok = new Button { Text = L.T("U redu", "OK"), DialogResult = DialogResult.OK,
                    Location = new Point(456, 378), Width = 84,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                Button cancel = new Button { Text = L.T("Zatvori", "Close"), DialogResult = DialogResult.Cancel,
                    Location = new Point(544, 378), Width = 84,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                form.Controls.AddRange(new Control[] { lbl, list, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                // Setting DialogResult on a modal form closes it, so a double-click acts like OK
                // on the clicked item.
                list.DoubleClick += delegate { form.DialogResult = DialogResult.OK; };
                form.Shown += delegate { list.Focus(); };
                // OK on an empty list also returns -1, which is the same value as a cancel.
                return form.ShowDialog(owner) == DialogResult.OK ? list.SelectedIndex : -1;
            }
        }

        /// <summary>
        /// Shorthand for a single OK button with no sound.
        /// </summary>
        public static DialogResult Message(IWin32Window owner, string text, string caption) {
            return Message(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        /// <summary>
        /// With no owner, the dialog is centred on the screen and appears in the taskbar.
        /// </summary>
        public static DialogResult Message(string text, string caption,
                MessageBoxButtons buttons, MessageBoxIcon icon) {
            return Message(null, text, caption, buttons, icon);
        }

        /// <summary>Every message shown is echoed here as "caption: text".</summary>
        public static event Action<string> Logged;

        public static DialogResult Message(IWin32Window owner, string text, string caption,
                MessageBoxButtons buttons, MessageBoxIcon icon) {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null call.
            Action<string> logged = Logged;
            if (logged != null) logged(caption + ": " + text);
            using (Form form = NewForm(caption, 560, 260)) {
                // An ownerless dialog has no parent to centre on and no owner window to switch
                // back to, so it gets its own taskbar entry.
                if (owner == null) { form.StartPosition = FormStartPosition.CenterScreen; form.ShowInTaskbar = true; }
                
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimumSize = new Size(360, 200);

                // The message body is a read-only text box: Tab into it and the arrow keys read
                // it one line at a time.
                TextBox box = new TextBox { Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical, WordWrap = true, TabIndex = 0,
                    Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Location = new Point(12, 12), Size = new Size(536, 190),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    AccessibleName = caption, BackColor = SystemColors.Window,
                    Font = new Font(form.Font.FontFamily, 11) };
                // The Replace pair folds CRLF to LF and then expands every LF, so mixed line
                // endings all become CRLF, which a multiline TextBox needs in order to break
                // lines. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
                form.Controls.Add(box);
                // Like the form's, the body's own font outlives the form unless disposed.
                form.Disposed += delegate { box.Font.Dispose(); };

                // Each entry pairs a caption with its result, and the ampersand marks the Alt
                // access key. Any button set not handled here, such as RetryCancel, falls back to
                // a single OK.
                List<Tuple<string, DialogResult>> defs = new List<Tuple<string, DialogResult>>();
                if (buttons == MessageBoxButtons.YesNo) {
                    defs.Add(Tuple.Create(L.T("&Da", "&Yes"), DialogResult.Yes));
                    defs.Add(Tuple.Create(L.T("&Ne", "&No"), DialogResult.No));
                } else if (buttons == MessageBoxButtons.YesNoCancel) {
                    defs.Add(Tuple.Create(L.T("&Da", "&Yes"), DialogResult.Yes));
                    defs.Add(Tuple.Create(L.T("&Ne", "&No"), DialogResult.No));
                    defs.Add(Tuple.Create(L.T("&Odustani", "&Cancel"), DialogResult.Cancel));
                } else if (buttons == MessageBoxButtons.OKCancel) {
                    defs.Add(Tuple.Create(L.T("U &redu", "&OK"), DialogResult.OK));
                    defs.Add(Tuple.Create(L.T("&Odustani", "&Cancel"), DialogResult.Cancel));
                } else
                    defs.Add(Tuple.Create(L.T("U &redu", "&OK"), DialogResult.OK));

                // The buttons are 96 wide on a 104 pitch, and the row ends at 548. One button
                // starts at 452; three buttons start at 244, and the last one starts at 452.
                int x = 548 - defs.Count * 104 + 8;
                Button accept = null, escape = null;
                for (int i = 0; i < defs.Count; i++) {
                    Button b = new Button { Text = defs[i].Item1, DialogResult = defs[i].Item2,
                        Location = new Point(x + i * 104, 214), Size = new Size(96, 32),
                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right, TabIndex = i + 1 };
                    form.Controls.Add(b);
                    // The first button, Yes or OK, becomes the Enter default.
                    if (accept == null) accept = b;
                    // Cancel always takes Escape. No takes it only if nothing has claimed it yet,
                    // so YesNo maps Escape to No, while YesNoCancel ends with Cancel.
                    if (defs[i].Item2 == DialogResult.Cancel || (escape == null && defs[i].Item2 == DialogResult.No))
                        escape = b;
                }
                form.AcceptButton = accept;
                // With only OK, Escape falls back to the OK button.
                form.CancelButton = escape ?? accept;
                // Putting the caret at the start makes a screen reader begin reading the message
                // at its first line.
                form.Shown += delegate { box.Focus(); box.Select(0, 0); };
                // Only Error, Warning and Question play a sound; every other icon value is silent.
                if (icon == MessageBoxIcon.Error) System.Media.SystemSounds.Hand.Play();
                else if (icon == MessageBoxIcon.Warning) System.Media.SystemSounds.Exclamation.Play();
                else if (icon == MessageBoxIcon.Question) System.Media.SystemSounds.Question.Play();
                DialogResult r = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                // If ShowDialog reports None, the result of the Escape button is returned instead,
                // for example No for YesNo.
                return r == DialogResult.None ? (escape ?? accept).DialogResult : r;
            }
        }

        /// <summary>Read-only, modal, resizable window for long output; it closes with its
        /// button, Enter or Escape, like the dialogs above.</summary>
        public static void ShowText(IWin32Window owner, string title, string text, float fontSize = 12f) {
            // The body uses Consolas at two points below fontSize but never below 9: the default
            // 12 gives 10, and 10 or less gives 9. WordWrap is off and both scrollbars are shown,
            // so columns in the output stay aligned. Line endings are normalized the same way as
            // in Message.
            using (Form form = NewForm(title, 760, 540)) {
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimumSize = new Size(360, 240);
                TextBox box = new TextBox { Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Both, WordWrap = false,
                    Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Location = new Point(12, 12), Size = new Size(736, 476),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    AccessibleName = title, BackColor = SystemColors.Window,
                    Font = new Font("Consolas", Math.Max(9f, fontSize - 2f)) };
                // There is only one button, so it serves as both CancelButton and AcceptButton,
                // and its result is ignored because the method returns nothing.
                Button close = new Button { Text = L.T("Zatvori", "Close"), DialogResult = DialogResult.Cancel,
                    Location = new Point(664, 500), Width = 84,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                form.Controls.AddRange(new Control[] { box, close });
                // The Consolas font created for the body is disposed together with the form.
                form.Disposed += delegate { box.Font.Dispose(); };
                form.CancelButton = close; form.AcceptButton = close;
                // The caret starts at the top, so reading begins at the first line of the output.
                form.Shown += delegate { box.SelectionStart = 0; box.SelectionLength = 0; box.Focus(); };
                form.ShowDialog(owner);
            }
        }
    }
}
