/*
 * Builds the licence dialog: a coloured status banner, a key box with an activate button, trial
 * and pricing text, and a bottom row of action buttons whose visibility depends on
 * LicenseChecker.CurrentStatus when the form is built. All displayed state is read from the static
 * LicenseChecker, PrijsInfo, Policy and Lang. After an activation, retry or deactivation, the
 * click handlers call LicenseChecker first. They then re-run the static helpers StatusPanelColor,
 * StatusLine and TrialInfoText to refresh the banner and info label. Each LicenseChecker call runs
 * synchronously inside its click handler on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer
{
    public class LicenseForm : Form
    {
        /// <summary>
        /// Every control is a local captured by the click-handler closures below, so the handlers
        /// can update each other's labels and buttons without fields; the form itself keeps no
        /// licence state.
        /// </summary>
        public LicenseForm()
        {
            // Telemetry is recorded on each construction, before any control exists.
            Telemetry.LicenseFormOpened();
            Text = Lang.Get("lic_form_title");
            Size = new Size(500, 378);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);

            // The banner spans the full width; its colour and text come from the current status
            // and are recomputed after each successful state change.
            Panel pnlStatus = new Panel { Location = new Point(0, 0), Size = new Size(500, 56), BackColor = StatusPanelColor() };
            Label lblStatus = new Label
            {
                AutoSize = false, Location = new Point(16, 12), Size = new Size(460, 32),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.White,
                Text = StatusLine()
            };
            pnlStatus.Controls.Add(lblStatus);

            Label lblKeyLabel = new Label { Text = Lang.Get("lic_form_key_label"), Location = new Point(20, 76), AutoSize = true, ForeColor = Color.FromArgb(50, 50, 50) };
            // With an active licence the key box shows a masked, read-only key and activation is
            // disabled; otherwise the stored key is shown in full so it can be edited and sent
            // again.
            bool actief = LicenseChecker.CurrentStatus == LicenseChecker.Status.Active;
            TextBox txtKey = new TextBox
            {
                Location = new Point(20, 96), Size = new Size(340, 24),
                Text = actief ? MaskKey(LicenseChecker.StoredKey) : LicenseChecker.StoredKey,
                Font = new Font("Courier New", 10f),
                ForeColor = actief ? Color.FromArgb(120, 120, 120) : Color.FromArgb(30, 30, 30),
                ReadOnly = actief,
                BackColor = actief ? Color.FromArgb(245, 245, 245) : Color.White
            };
            // An empty box gets a grey placeholder that is cleared on focus; the activate handler
            // also ignores the placeholder, so it is never sent as a key.
            if (!actief && string.IsNullOrEmpty(txtKey.Text))
            {
                txtKey.Text = "PFX-XXXXX-XXXXX-XXXXX";
                txtKey.ForeColor = Color.Gray;
                txtKey.GotFocus += delegate
                {
                    // Clearing only when the text still equals the placeholder keeps a key the
                    // user has already typed from being wiped on later focus events.
                    if (txtKey.Text == "PFX-XXXXX-XXXXX-XXXXX") { txtKey.Text = ""; txtKey.ForeColor = Color.FromArgb(30, 30, 30); }
                };
            }
            Button btnActivate = new Button
            {
                Text = Lang.Get("lic_form_activate"), Location = new Point(368, 94), Size = new Size(100, 28),
                FlatStyle = FlatStyle.System, Enabled = !actief
            };
            // lblResult reports the outcome of the last button action; it starts empty and each
            // handler sets both its colour and its text.
            Label lblResult = new Label { Location = new Point(20, 132), Size = new Size(458, 22), ForeColor = Color.Gray, Text = "" };

            Label lblTrial = new Label
            {
                Location = new Point(20, 162), Size = new Size(458, 60),
                ForeColor = Color.FromArgb(80, 80, 80), Text = TrialInfoText()
            };

            // The price, promo, warranty and buy controls are hidden for an active licence here,
            // and all four are hidden again below when Policy disallows buying.
            Label lblPrice = new Label
            {
                Location = new Point(20, 221), Size = new Size(458, 16),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 200),
                Text = PriceLine(),
                Visible = LicenseChecker.CurrentStatus != LicenseChecker.Status.Active
            };

            // The promo text prefers the LicenseChecker offer line and falls back to
            // PrijsInfo.ActieRegel only when that is null or empty; the label stays hidden if both
            // are empty.
            string promoLine = LicenseChecker.OfferRegel();
            if (string.IsNullOrEmpty(promoLine)) promoLine = PrijsInfo.ActieRegel();

            Label lblPromo = new Label
            {
                Location = new Point(20, 239), Size = new Size(458, 30),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(205, 110, 0),
                Text = promoLine,
                Visible = !string.IsNullOrEmpty(promoLine) && LicenseChecker.CurrentStatus != LicenseChecker.Status.Active
            };

            string garantieRegel = PrijsInfo.GarantieRegel();

            Label lblWarranty = new Label
            {
                Location = new Point(20, 271), Size = new Size(458, 16),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(40, 140, 80),
                Text = garantieRegel,
                Visible = !string.IsNullOrEmpty(garantieRegel) && LicenseChecker.CurrentStatus != LicenseChecker.Status.Active
            };

            // The buy button is hidden in both the Active and Offline states; in Offline the retry
            // button takes this spot instead.
            Button btnBuy = new Button
            {
                Text = Lang.Get("lic_form_buy"), Location = new Point(20, 294), Size = new Size(160, 32),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(0, 100, 200),
                BackColor = Color.White, Cursor = Cursors.Hand,
                Visible = LicenseChecker.CurrentStatus != LicenseChecker.Status.Active
                    && LicenseChecker.CurrentStatus != LicenseChecker.Status.Offline
            };
            btnBuy.FlatAppearance.BorderColor = Color.FromArgb(0, 100, 200);

            // Policy overrides the status-based visibility set above, so with buying disabled none
            // of the sales controls appear in any state.
            if (!Policy.BuyButtonEnabled)
            {
                lblPromo.Visible = lblWarranty.Visible = false;
                lblPrice.Visible = false;
                btnBuy.Visible = false;
            }

            // The deactivate button shares the buy button's position; their visibility conditions
            // exclude each other, since one needs Active and the other needs a non-Active status.
            Button btnDeactivate = new Button
            {
                Text = Lang.Get("lic_form_deactivate"), Location = new Point(20, 294), Size = new Size(210, 32),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(160, 60, 0),
                BackColor = Color.White, Cursor = Cursors.Hand,
                Visible = (LicenseChecker.CurrentStatus == LicenseChecker.Status.Active)
            };
            btnDeactivate.FlatAppearance.BorderColor = Color.FromArgb(160, 60, 0);

            bool offline = LicenseChecker.CurrentStatus == LicenseChecker.Status.Offline;
            // Also shares that position; it appears only in the Offline state, where btnBuy is
            // hidden so that it does not cover this button.
            Button btnRetry = new Button
            {
                Text = Lang.Get("lic_form_retry"), Location = new Point(20, 294), Size = new Size(160, 32),
                FlatStyle = FlatStyle.System, Visible = offline
            };

            // DialogResult Cancel makes this button end a modal ShowDialog with Cancel;
            // CancelButton below also maps Esc to it.
            Button btnClose = new Button
            {
                Text = Lang.Get("lic_form_close"), Location = new Point(388, 294), Size = new Size(90, 32),
                FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel
            };

            // Activation validates the text, shows progress, calls LicenseChecker.Activate and
            // branches on the returned status; the button is re-enabled on every path.
            btnActivate.Click += delegate
            {
                string key = txtKey.Text.Trim();
                // Trimming first makes a whitespace-only entry count as empty; both empty input
                // and the untouched placeholder return before any call is made.
                if (string.IsNullOrEmpty(key) || key == "PFX-XXXXX-XXXXX-XXXXX") return;
                btnActivate.Enabled = false;
                lblResult.ForeColor = Color.Gray;
                lblResult.Text = Lang.Get("lic_form_connecting");
                // DoEvents lets the progress text paint, because Activate runs on the UI thread
                // and the form cannot repaint until it returns.
                Application.DoEvents();
                var status = LicenseChecker.Activate(key);
                switch (status)
                {
                    case LicenseChecker.Status.Active:
                        lblResult.ForeColor = Color.Green;
                        lblResult.Text = Lang.Get("lic_form_activated_ok");
                        // On success the banner and info text are rebuilt from the now-updated
                        // LicenseChecker state.
                        pnlStatus.BackColor = StatusPanelColor();
                        lblStatus.Text = StatusLine();
                        lblTrial.Text = TrialInfoText();
                        break;
                    case LicenseChecker.Status.LimitReached:
                        lblResult.ForeColor = Color.Red;
                        lblResult.Text = Lang.Get("lic_form_limit_reached");
                        // A second lookup fetches seat details; the contact text replaces the info
                        // label only when at least one manager comes back, otherwise the plain
                        // limit message stands alone.
                        var info = LicenseChecker.FetchInfo(key);
                        if (info != null && info.Managers.Count > 0)
                        {
                            string tmpl = Lang.Get("lic_form_limit_contact");
                            if (string.IsNullOrEmpty(tmpl))
                                tmpl = "In gebruik: {0} van {1} gebruikers. Vraag een beheerder om een gebruiker vrij te maken: {2}";
                            // Placeholders: {0} seats in use, {1} seat limit, {2} the managers
                            // joined by ", "; for example 5 used of 5 with managers a and b fills
                            // them with 5, 5 and "a, b".
                            lblTrial.Text = string.Format(tmpl, info.SeatsUsed, info.SeatLimit, string.Join(", ", info.Managers));
                        }
                        break;
                    // Offline is not reported as a rejected key: it gets an amber colour instead
                    // of red.
                    case LicenseChecker.Status.Offline:
                        lblResult.ForeColor = Color.FromArgb(180, 100, 0);
                        lblResult.Text = Lang.Get("lic_form_offline");
                        // Toon de werkelijke fout erbij (soms nuttig voor de
                        // licentiehouder om een netwerkprobleem te herkennen).
                        if (!string.IsNullOrEmpty(LicenseChecker.LaatsteServerfout))
                            lblResult.Text += "  (" + LicenseChecker.LaatsteServerfout + ")";
                        break;
                    // Every other status, including Invalid and any status Activate returns that
                    // has no case here, is reported as an invalid key.
                    default:
                        lblResult.ForeColor = Color.Red;
                        lblResult.Text = Lang.Get("lic_form_invalid_key");
                        break;
                }
                // Re-enabled on every outcome so another key can be tried.
                btnActivate.Enabled = true;
            };

            // Telemetry is recorded before the purchase URL is opened through the shell; any
            // exception from Process.Start is swallowed so the dialog stays open.
            btnBuy.Click += delegate
            {
                Telemetry.BuyClicked();
                try { System.Diagnostics.Process.Start(LicenseChecker.KoopUrl); } catch { }
            };

            // Retry runs LicenseChecker.Check rather than an activation, and only an Active result
            // counts as success.
            btnRetry.Click += delegate
            {
                btnRetry.Enabled = false;
                lblResult.ForeColor = Color.Gray;
                lblResult.Text = Lang.Get("lic_form_checking");
                Application.DoEvents();
                var status = LicenseChecker.Check();
                if (status == LicenseChecker.Status.Active)
                {
                    lblResult.ForeColor = Color.Green;
                    lblResult.Text = Lang.Get("lic_form_verified");
                    pnlStatus.BackColor = StatusPanelColor();
                    lblStatus.Text = StatusLine();
                    lblTrial.Text = TrialInfoText();
                    btnRetry.Visible = false;
                    // Setting DialogResult on a modal form closes it, so a successful retry
                    // returns OK to the caller; any other result leaves the dialog open with retry
                    // enabled again.
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    lblResult.ForeColor = Color.Red;
                    lblResult.Text = Lang.Get("lic_form_still_offline");
                    btnRetry.Enabled = true;
                }
            };

            // Deactivation asks for confirmation first; any answer other than Yes returns with
            // nothing changed.
            btnDeactivate.Click += delegate
            {
                if (MessageBox.Show(Lang.Get("lic_form_deactivate_confirm"),
                        Lang.Get("lic_form_deactivate_title"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                btnDeactivate.Enabled = false;
                lblResult.ForeColor = Color.Gray;
                lblResult.Text = Lang.Get("lic_form_deactivating");
                Application.DoEvents();
                // Both outcomes lead into the same control reset below; a false result only
                // switches the message to the amber variant.
                bool ok = LicenseChecker.Deactivate();
                if (ok)
                {
                    lblResult.ForeColor = Color.Green;
                    lblResult.Text = Lang.Get("lic_form_deactivated_ok");
                }
                else
                {
                    lblResult.ForeColor = Color.FromArgb(180, 100, 0);
                    lblResult.Text = Lang.Get("lic_form_deactivated_offline");
                }
                // The sales controls are then shown according to Policy and the promo text alone,
                // not the new status, before the banner and info label are rebuilt from
                // LicenseChecker.
                btnDeactivate.Visible = false;
                btnBuy.Visible = Policy.BuyButtonEnabled;
                lblPrice.Visible  = Policy.BuyButtonEnabled;
                lblPromo.Visible  = Policy.BuyButtonEnabled && !string.IsNullOrEmpty(promoLine);
                pnlStatus.BackColor = StatusPanelColor();
                lblStatus.Text = StatusLine();
                lblTrial.Text = TrialInfoText();
            };

            // The three buttons placed at y 294 overlap, so which one shows depends only on their
            // visibility flags.
            Controls.AddRange(new Control[] {
                pnlStatus, lblKeyLabel, txtKey, btnActivate, lblResult, lblTrial, lblPrice, lblPromo, lblWarranty,
                btnBuy, btnDeactivate, btnRetry, btnClose });
            CancelButton = btnClose;
        }

        static string PriceLine()
        {
            return PrijsInfo.PrijsRegel();
        }

        /// <summary>
        /// Maps each status to a banner colour; statuses without a case, such as Invalid,
        /// TrialExpired and LimitReached, fall through to red.
        /// </summary>
        static Color StatusPanelColor()
        {
            switch (LicenseChecker.CurrentStatus)
            {
                case LicenseChecker.Status.Active:      return Color.FromArgb(40, 160, 80);
                case LicenseChecker.Status.Trial:       return Color.FromArgb(30, 130, 200);
                case LicenseChecker.Status.Offline:     return Color.FromArgb(180, 130, 0);
                case LicenseChecker.Status.Expired:     return Color.FromArgb(205, 110, 0);
                case LicenseChecker.Status.Sandboxed:   return Color.FromArgb(120, 60, 160);
                default:                                return Color.FromArgb(190, 50, 50);
            }
        }

        /// <summary>
        /// Builds the banner text by formatting localised templates with status-specific values;
        /// only the reminder and expired texts have built-in fallbacks for an empty template.
        /// </summary>
        static string StatusLine()
        {
            switch (LicenseChecker.CurrentStatus)
            {
                case LicenseChecker.Status.Active:
                    // A LicenseExpiry of DateTime.MaxValue means no end date; otherwise the value
                    // is converted to local time and shown in "d MMM yyyy" form.
                    string expiry = LicenseChecker.LicenseExpiry == DateTime.MaxValue
                        ? Lang.Get("lic_form_no_expiry")
                        : string.Format(Lang.Get("lic_form_expiry"), LicenseChecker.LicenseExpiry.ToLocalTime().ToString("d MMM yyyy"));
                    string regel = string.Format(Lang.Get("lic_form_status_active"), expiry);
                    // Offline-herinnering bij een geldige licentie.
                    if (LicenseChecker.ShowOfflineReminder)
                    {
                        string reminder = Lang.Get("lic_offline_reminder");
                        if (string.IsNullOrEmpty(reminder)) reminder = "verbind binnenkort om je licentie te vernieuwen ({0} dagen resterend)";
                        // The reminder goes after a bullet separator, with OfflineDaysLeft filling
                        // {0}; for example 3 days left gives a reminder ending in "(3 dagen
                        // resterend)".
                        regel += "  •  " + string.Format(reminder, LicenseChecker.OfflineDaysLeft);
                    }
                    return regel;
                case LicenseChecker.Status.Trial:
                    // The trial template takes the VM suffix as {0} and the remaining days as {1};
                    // the suffix is empty on a machine not detected as virtual.
                    string vmSuffix = LicenseChecker.IsVirtualMachine ? " (VM: " + LicenseChecker.VMType + ")" : "";
                    return string.Format(Lang.Get("lic_form_status_trial"), vmSuffix, LicenseChecker.TrialDaysLeft);
                case LicenseChecker.Status.TrialExpired:
                    return Lang.Get("lic_form_status_trial_expired");
                case LicenseChecker.Status.Expired:
                    string expTmpl = Lang.Get("lic_form_status_expired");
                    if (string.IsNullOrEmpty(expTmpl)) expTmpl = "✖ Licentie verlopen op {0}";
                    // MinValue and MaxValue both mean there is no usable date, so {0} receives an
                    // empty string instead of a year-1 or year-9999 date.
                    string exp = (LicenseChecker.LicenseExpiry != DateTime.MinValue
                                && LicenseChecker.LicenseExpiry != DateTime.MaxValue)
                        ? LicenseChecker.LicenseExpiry.ToLocalTime().ToString("d MMM yyyy")
                        : "";
                    // A localised template with a malformed placeholder makes string.Format throw
                    // FormatException; the raw template is then returned so the banner still shows
                    // text.
                    try { return string.Format(expTmpl, exp); }
                    catch (FormatException) { return expTmpl; }
                case LicenseChecker.Status.Sandboxed:
                    return Lang.Get("lic_form_status_sandbox");
                case LicenseChecker.Status.LimitReached:
                    return Lang.Get("lic_form_status_limit");
                case LicenseChecker.Status.Offline:
                    return Lang.Get("lic_form_status_offline");
                // For Invalid and any status without a case, the text depends on whether a key has
                // been stored.
                default:
                    if (!string.IsNullOrEmpty(LicenseChecker.StoredKey))
                        return Lang.Get("lic_form_status_invalid_key");
                    return Lang.Get("lic_form_status_invalid");
            }
        }

        /// <summary>
        /// Replaces all but a short prefix and the last four characters with bullets, keeping the
        /// length; null, empty and keys of up to 8 characters are returned unchanged. A
        /// 21-character key keeps its first 5 characters (21/4 = 5, below the cap of 6), then 12
        /// bullets, then its last 4; from 24 characters up the prefix is always 6.
        /// </summary>
        static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 8) return key;
            int pre = Math.Min(6, key.Length / 4);
            string dots = new string('\u2022', key.Length - pre - 4);
            return key.Substring(0, pre) + dots + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Picks the text under the key box by testing conditions in a fixed order, where the first
        /// match wins: Active gives empty, then Offline, the sandbox flag, an invalid stored key,
        /// Expired, and finally a composed trial text.
        /// </summary>
        static string TrialInfoText()
        {
            if (LicenseChecker.CurrentStatus == LicenseChecker.Status.Active)
                return "";
            if (LicenseChecker.CurrentStatus == LicenseChecker.Status.Offline)
                return Lang.Get("lic_form_trial_offline");
            // This tests the IsSandboxed flag rather than the status, so any run with that flag
            // set gets this text unless it is Active or Offline.
            if (LicenseChecker.IsSandboxed)
                return Lang.Get("lic_form_trial_sandbox");
            if (LicenseChecker.CurrentStatus == LicenseChecker.Status.Invalid &&
                !string.IsNullOrEmpty(LicenseChecker.StoredKey))
                return Lang.Get("lic_form_trial_invalid");
            // A licence that has EXPIRED is a different condition from an
            // activation-promotion trial - it can no longer SAVE - so give it its own
            // explanation instead of the generic trial/campaign text.
            if (LicenseChecker.CurrentStatus == LicenseChecker.Status.Expired)
            {
                string s = Lang.Get("lic_form_trial_expired_lic");
                if (!string.IsNullOrEmpty(s)) return s;
                return "Je licentie is verlopen. Openen en bekijken kan gewoon; opslaan is "
                     + "geblokkeerd tot je een nieuwe licentie hebt.";
            }
            // The general case stacks optional lines, the closed-campaign and remote-session
            // notices, each on its own line above the standard trial info.
            var sb = new System.Text.StringBuilder();
            if (LicenseChecker.ActivationClosed)
            {
                string camp = Lang.Get("lic_form_campaign_closed");
                if (string.IsNullOrEmpty(camp))
                    camp = "De actieperiode is voorbij; je kunt PDFixer 14 dagen proberen.";
                sb.AppendLine(camp);
            }
            if (LicenseChecker.IsRemoteSession)
                sb.AppendLine(Lang.Get("lic_form_trial_rds"));
            sb.Append(Lang.Get("lic_form_trial_info"));
            return sb.ToString();
        }
    }
}
