/*
 * Tests the signing form through reflection. It fills the private certificate list and list view
 * by hand and turns off timestamp and LTV, so no server is needed. It then calls the private
 * Onderteken and checks the status text and the written file. A timer closes every other window
 * that appears meanwhile, so the call does not wait on a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using PDFixer.Ui2;
using TalbeNia.Signing;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>Het proefscherm SignTestForm: een gekozen certificaat ondertekent de PDF naast het origineel.</summary>
    public class SignTestFormTests : IDisposable
    {
        private readonly string _map = Path.Combine(Path.GetTempPath(), "signform-" + Guid.NewGuid().ToString("N"));

        public SignTestFormTests() { Directory.CreateDirectory(_map); }
        public void Dispose() { try { Directory.Delete(_map, true); } catch { } }

        private static T Veld<T>(object o, string naam)
        {
            // Reads a private instance field by name; a wrong name gives a null FieldInfo and then
            // a NullReferenceException.
            return (T)o.GetType().GetField(naam, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void Onderteken_GekozenCertificaat_SchrijftOndertekendBestandNaastHetOrigineel()
        {
            string pad = Path.Combine(_map, "brief.pdf");
            File.WriteAllBytes(pad, TestPdf.Maak("te tekenen"));
            X509Certificate2 cert = TestCerts.Maak(1, _map).Gewoon;
            using (var form = new SignTestForm(pad))
            using (var klok = new Timer { Interval = 200 })
            {
                form.Show();
                // Het certificaat zoals LaadCertificaten het uit de winkel zou zetten.
                typeof(SignTestForm).GetField("_lijst", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(form, new List<X509Certificate2> { cert });
                ListView certs = Veld<ListView>(form, "_certs");
                certs.Items.Clear();
                certs.Items.Add(new ListViewItem("Gewone Ondertekenaar"));
                certs.Items[0].Selected = true;
                // Without timestamp and LTV the signature is PAdES-B, which the status text
                // confirms.
                Veld<CheckBox>(form, "_tijdstempel").Checked = false;
                Veld<CheckBox>(form, "_ltv").Checked = false;
                klok.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close();
                };
                klok.Start();
                typeof(SignTestForm).GetMethod("Onderteken", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                Assert.StartsWith("Gelukt (PAdES-B)", Veld<Label>(form, "_status").Text);
            }
            // The output sits next to the input, with "_signed" added to the file name.
            OndertekeningInfo info = OndertekeningScan.Onderzoek(Path.Combine(_map, "brief_signed.pdf"));
            Assert.Equal(1, info.Aantal);
            Assert.Equal(true, info.Intact);
        }
    }
}
