/*
 * Shows a modal keyboard-shortcut list that pairs fixed key names with localised descriptions,
 * laid out top to bottom by a running y coordinate. Below the list sit an optional button that
 * opens an FAQ file and a close button. The form can only be created through ShowFor, which shows
 * it and then disposes it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PDFixer
{
    public sealed class ShortcutsForm : Form
    {
        /// <summary>
        /// Looks up localised text and falls back to the built-in text when Lang returns null or
        /// empty.
        /// </summary>
        static string T(string key, string fallback)
        {
            string s = Lang.Get(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>
        /// Any exception from building or showing the dialog is swallowed, so the caller never sees
        /// one; the using block disposes the form, which in turn disposes its fonts.
        /// </summary>
        public static void ShowFor(IWin32Window owner, string faqPath)
        {
            try
            {
                using (ShortcutsForm f = new ShortcutsForm(faqPath))
                    f.ShowDialog(owner);
            }
            catch { }
        }

        private ShortcutsForm(string faqPath)
        {
            Text = T("sc_title", "Sneltoetsen");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Scaling is off because every control is placed with absolute pixel bounds computed
            // below.
            AutoScaleMode = AutoScaleMode.None;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ShowInTaskbar = false;

            Font bold = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
            Font norm = new Font("Microsoft Sans Serif", 8.25f);
            // Labels do not dispose a font they are given, so the form does.
            Disposed += delegate { bold.Dispose(); norm.Dispose(); };

            // Both lambdas capture y, so each call moves a shared cursor: a group title takes 20
            // pixels and a key row 19, with 8-pixel gaps between groups.
            int y = 14;
            Action<string> group = (string titel) =>
            {
                Label l = new Label();
                l.Font = bold; l.ForeColor = Color.FromArgb(40, 40, 40);
                l.SetBounds(18, y, 434, 16); l.Text = titel;
                Controls.Add(l);
                y += 20;
            };
            Action<string, string> key = (string toets, string wat) =>
            {
                Label t = new Label();
                t.Font = norm; t.ForeColor = Color.FromArgb(0, 80, 170);
                t.SetBounds(26, y, 160, 16); t.Text = toets;
                Controls.Add(t);
                Label w = new Label();
                w.Font = norm; w.ForeColor = Color.FromArgb(60, 60, 60);
                w.SetBounds(186, y, 266, 16); w.Text = wat;
                Controls.Add(w);
                y += 19;
            };

            group(T("sc_grp_file", "Bestand"));
            key("Ctrl + O", T("sc_open", "Bestand openen"));
            key("Ctrl + S", T("sc_save", "Opslaan"));
            y += 8;
            group(T("sc_grp_pages", "Pagina's"));
            key("PgUp  /  PgDn", T("sc_pageprevnext", "Vorige / volgende pagina"));
            key("Home  /  End", T("sc_pagefirstlast", "Eerste / laatste pagina"));
            y += 8;
            group(T("sc_grp_edit", "Bewerken en weergave"));
            key("Ctrl + Z  /  Ctrl + Y", T("sc_undoredo", "Ongedaan maken / opnieuw"));
            key("Ctrl + +  /  Ctrl + \u2212", T("sc_zoom", "In- en uitzoomen (ook Ctrl + muiswiel)"));
            key("Ctrl + 0", T("sc_fit", "Passend: hele pagina in beeld"));
            key("Shift + muiswiel", T("sc_scroll", "Horizontaal scrollen"));
            key("Pijltjes", T("sc_move", "Geselecteerd object verplaatsen (Shift = grote stap)"));
            key("Del", T("sc_delete", "Geselecteerd object verwijderen"));
            key("Esc", T("sc_deselect", "Selectie opheffen"));
            key("F1", T("sc_thislist", "Dit overzicht"));

            // Traced, y runs 14, 34, 72, 80, 100, 138, 146, 166, then 318 after eight rows, and
            // becomes 332 here; the buttons sit at 332 and the client height is 372 (26 for the
            // button plus a 14 margin).
            y += 14;
            // The FAQ button is hidden unless the path is non-empty and the file exists when the
            // dialog opens; the path is quoted for explorer.exe so that spaces survive.
            bool haveFaq = !string.IsNullOrEmpty(faqPath) && File.Exists(faqPath);
            Button btnFaq = new Button();
            btnFaq.Text = T("sc_faq", "Veelgestelde vragen…");
            btnFaq.SetBounds(18, y, 180, 26); btnFaq.Visible = haveFaq;
            btnFaq.Click += delegate
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + faqPath + "\""); }
                catch { }
            };
            Controls.Add(btnFaq);

            Button ok = new Button();
            ok.Text = T("sc_close", "Sluiten");
            ok.SetBounds(362, y, 90, 26);
            ok.Click += delegate { Close(); };
            Controls.Add(ok);

            // With the same button as AcceptButton and CancelButton, both Enter and Esc close the
            // dialog.
            AcceptButton = ok;
            CancelButton = ok;
            ClientSize = new Size(470, y + 26 + 14);
        }
    }
}
