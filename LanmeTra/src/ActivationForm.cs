using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// The licence dialog: shows this machine's code, takes a serial, or starts the free trial.
    /// OK means activate or trial (see StartTrialRequested); Cancel means leave.
    /// </summary>
    internal sealed class ActivationForm : Form
    {
        private readonly TextBox _serial = new TextBox();

        public ActivationForm(string machineCode, int trialDays)
        {
            Text = "Attivazione - " + AppInfo.ProductName;
            Icon = AppBranding.LoadIcon();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 252);
            Font = new Font("Segoe UI", 9f);

            Label title = new Label { Text = AppInfo.ProductName, Font = new Font("Segoe UI", 14f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            title.SetBounds(12, 10, 416, 34);
            Label codeLabel = new Label { Text = "Codice macchina (comunicalo per ricevere il seriale):" };
            codeLabel.SetBounds(20, 52, 400, 20);
            TextBox code = new TextBox { Text = machineCode ?? "", ReadOnly = true, Font = new Font("Consolas", 11f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
            code.SetBounds(20, 74, 316, 26);
            Button copy = new Button { Text = "Copia" };
            copy.SetBounds(344, 73, 76, 28);
            copy.Click += delegate
            {
                // The clipboard can be held by another process and throw; the failure is ignored
                // because the code stays on screen to copy by hand.
                try { Clipboard.SetText(code.Text); }
                catch { }
            };
            Label serialLabel = new Label { Text = "Numero seriale (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX):" };
            serialLabel.SetBounds(20, 112, 400, 20);
            _serial.SetBounds(20, 134, 400, 26);
            _serial.Font = new Font("Consolas", 11f);
            // The serial pattern shown above is 29 characters (five groups of five plus four
            // dashes), so 40 leaves room for stray spaces or pasted extras.
            _serial.MaxLength = 40;
            // Typed or pasted letters come back from SerialText in upper case.
            _serial.CharacterCasing = CharacterCasing.Upper;
            Label contact = new Label { Text = "Per informazioni supporto@karaoke.example", TextAlign = ContentAlignment.MiddleCenter };
            contact.SetBounds(20, 168, 400, 20);

            Button activate = new Button { Text = "Attiva" };
            activate.SetBounds(20, 204, 110, 34);
            activate.Click += delegate
            {
                // Setting DialogResult closes the modal dialog, so the flag is set first; it is
                // cleared here so a serial always wins over an earlier trial click.
                StartTrialRequested = false;
                DialogResult = DialogResult.OK;
            };
            Button trial = new Button { Text = "Prova gratuita " + trialDays + " giorni" };
            trial.SetBounds(136, 204, 178, 34);
            trial.Click += delegate
            {
                StartTrialRequested = true;
                DialogResult = DialogResult.OK;
            };
            Button cancel = new Button { Text = "Esci", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(320, 204, 100, 34);

            Controls.Add(title);
            Controls.Add(codeLabel);
            Controls.Add(code);
            Controls.Add(copy);
            Controls.Add(serialLabel);
            Controls.Add(_serial);
            Controls.Add(contact);
            Controls.Add(activate);
            Controls.Add(trial);
            Controls.Add(cancel);
            // Enter activates, Esc leaves.
            AcceptButton = activate;
            CancelButton = cancel;
            // Last, so the theme reaches every button added above.
            AppTheme.ApplyToForm(this);
        }

        /// <summary>
        /// Meaningful only when the dialog returned OK.
        /// </summary>
        public bool StartTrialRequested { get; private set; }

        public string SerialText { get { return _serial.Text; } }
    }
}
