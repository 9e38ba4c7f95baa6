using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>Paneel naast de pagina dat de rail opent: een kop met titel en daaronder
    /// <see cref="Inhoud"/>, dat scrolt als de inhoud niet past.</summary>
    internal class Flyout : Panel
    {
        public const int Breedte = 300;

        private readonly Label _kop = new Label();
        private readonly Label _melding = new Label();
        private readonly Timer _klok = new Timer { Interval = 2000 };

        public Flyout(string titel, string icoon)
        {
            Icoon = icoon;
            Width = Breedte;
            BackColor = Theme.Vlak;
            Padding = new Padding(12, 8, 0, 8);

            Inhoud = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            _kop.Text = titel;
            _kop.Font = new Font(Theme.Vet.FontFamily, 12f, FontStyle.Bold);
            _kop.ForeColor = Theme.Tekst;
            _kop.Dock = DockStyle.Top;
            _kop.Height = 28;
            _melding.Font = Theme.Klein;
            _melding.ForeColor = Color.FromArgb(40, 140, 80);
            _melding.Dock = DockStyle.Top;
            _melding.Height = 18;
            _klok.Tick += (s, e) => { _klok.Stop(); _melding.Text = ""; };
            // De vulling eerst: docken gaat van achter naar voren, zo komt de kop bovenaan.
            Controls.Add(Inhoud);
            Controls.Add(_melding);
            Controls.Add(_kop);
        }

        /// <summary>Titel in de kop; de eigenaar zet hem opnieuw na een taalwissel.</summary>
        public string Titel { get { return _kop.Text; } set { _kop.Text = value; } }
        /// <summary>Het teken op de railknop.</summary>
        public string Icoon { get; private set; }

        /// <summary>Het paneel waarin de afgeleide flyout zijn regelaars zet.</summary>
        protected Panel Inhoud { get; private set; }

        /// <summary>Bruikbare breedte in <see cref="Inhoud"/>, met ruimte voor de schuifbalk.</summary>
        protected int InhoudBreedte
        {
            get { return Breedte - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8; }
        }

        /// <summary>Toont kort "Opgeslagen" onder de titel.</summary>
        protected void MeldOpgeslagen()
        {
            _melding.Text = InstellingenFlyout.Tekst("ui2_saved", "Opgeslagen");
            _klok.Stop();
            _klok.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _klok.Dispose();
            base.Dispose(disposing);
        }
    }
}
