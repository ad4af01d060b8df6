using System;
using System.Drawing;
using System.Windows.Forms;

namespace PsmDeviceExe
{
    /// <summary>
    /// Asks which of the two kinds of running tools to close: Yes closes the game-side ones, No
    /// the ones that make packages (ClientCommand.CheckProcess).
    /// </summary>
    public class SelectForm : Form
    {
        public SelectForm()
        {
            Label message = new Label();
            message.Text = "Tools of both kinds are running at once. Which of them should be closed?";
            message.SetBounds(12, 12, 360, 40);

            // SelectButton.Note needs user32.dll, so each button says all it does in its Text.
            SelectButton yes = new SelectButton();
            yes.Text = "&Close the game-side tools";
            yes.DialogResult = DialogResult.Yes;
            yes.SetBounds(12, 60, 360, 40);

            SelectButton no = new SelectButton();
            no.Text = "Close the &package-making tools";
            no.DialogResult = DialogResult.No;
            no.SetBounds(12, 108, 360, 40);

            Text = "Running tools";
            ClientSize = new Size(384, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = yes;
            CancelButton = no;
            Controls.AddRange(new Control[] { message, yes, no });
        }
    }
}
