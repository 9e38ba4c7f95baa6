/*
 * A flat WinForms button whose colours depend on one flag. The constructor gives it the neutral
 * white look, and setting Primair repaints its background, text and border in the accent colour or
 * back to neutral.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>Platte knop; <see cref="Primair"/> geeft de hoofdknop zijn accentkleur.</summary>
    internal class FlatKnop : Button
    {
        private static readonly Color Accent = Color.FromArgb(0, 100, 200);
        private bool _primair;

        public FlatKnop()
        {
            FlatStyle = FlatStyle.Flat;
            Font = Theme.Normaal;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
            Kleur();
        }

        public bool Primair
        {
            get { return _primair; }
            set { _primair = value; Kleur(); }
        }

        private void Kleur()
        {
            BackColor = _primair ? Accent : Color.White;
            ForeColor = _primair ? Color.White : Theme.Tekst;
            // The border colour is visible only while FlatAppearance.BorderSize is nonzero. The
            // rail buttons set the size to 0, so they keep this colour but draw no border.
            FlatAppearance.BorderColor = _primair ? Accent : Color.FromArgb(200, 200, 200);
        }
    }
}
