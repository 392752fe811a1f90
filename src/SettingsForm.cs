/*
 * Shows a small fixed dialog that edits the speed-test server address kept in Api.Cfg and offers a
 * button that calls MainForm.OpenLocationSettings. Under headings and hints, a single top-down
 * panel holds the address box and two buttons. The save button checks the address, stores and
 * saves it, then closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MesureWifi
{
    public sealed class SettingsForm : Form
    {
        public SettingsForm()
        {
            Text = "Réglages"; Font = Theme.Font(10);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            // AutoSize with GrowAndShrink makes the dialog exactly as large as the root panel, so
            // no explicit Size is needed.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; BackColor = Theme.Card;

            var server = new TextBox { Width = 420, Text = Api.Cfg.SpeedServer };
            var save = new FlatBtn("Enregistrer", true) { Margin = new Padding(0, 8, 0, 0) };
            save.Click += (_, _) =>
            {
                string u = server.Text.Trim().TrimEnd('/');
                // Any value beginning with "http" passes. Otherwise a message is shown, the dialog
                // stays open and the configuration is left unchanged.
                if (!u.StartsWith("http")) { MessageBox.Show(this, "L'adresse doit commencer par https://", "Réglages"); return; }
                Api.Cfg.SpeedServer = u;
                // Save runs only after the new address has been assigned, and the dialog closes
                // only after both steps.
                Api.Cfg.Save();
                Close();
            };
            var loc = new FlatBtn("Ouvrir les réglages de localisation", false) { Margin = new Padding(0, 6, 0, 0) };
            loc.Click += (_, _) => MainForm.OpenLocationSettings();

            Label Heading(string s) { return new Label { Text = s, AutoSize = true, Font = Theme.Font(11, FontStyle.Bold), Margin = new Padding(0, 12, 0, 4) }; }
            // A maximum width of 440 with height 0 lets long hints wrap onto several lines instead
            // of widening the dialog.
            Label Hint(string s) { return new Label { Text = s, AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Theme.Ink2, Margin = new Padding(0, 0, 0, 4) }; }
            var root = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(22), WrapContents = false
            };
            root.Controls.AddRange(new Control[]
            {
                Heading("Serveur du test de débit"),
                Hint("Le débit est mesuré en échangeant des données de test avec ce serveur. Rien n'y est enregistré."),
                server, save,
                Heading("Localisation Windows"),
                Hint("Windows 11 exige la localisation pour les applications de bureau avant de laisser lire les réseaux Wi-Fi. L'appli n'utilise pas ta position."),
                loc,
                Heading("À propos"),
                Hint("Mesure Wi-Fi 3.0.0 · aucune installation · Windows 10 et 11.")
            });
            Controls.Add(root);
        }
    }
}
