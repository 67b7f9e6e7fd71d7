/*
 * A fixed-size dialog with one centred message and an OK button that closes it; OK is also the
 * AcceptButton, so pressing Enter closes it too.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace cyrorex
{
    /// <summary>
    /// Shown by RunTALVITEC when the Java front end could not be started.
    /// </summary>
    public class ErrorWindow : Form
    {
        private Label label1;
        private Button btnOK;

        public ErrorWindow()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.btnOK = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new Point(20, 18);
            this.label1.Name = "label1";
            this.label1.Size = new Size(344, 60);
            this.label1.TabIndex = 0;
            this.label1.Text = "The T.O.V.A. could not be started.";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(154, 90);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 28);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // ErrorWindow
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(384, 132);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "ErrorWindow";
            this.Text = "T.O.V.A.";
            this.ResumeLayout(false);
        }
    }
}
