namespace teltelor
{
    partial class updater_form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(updater_form));
            this.label1 = new System.Windows.Forms.Label();
            this.watchForInstallTimer = new System.Windows.Forms.Timer(this.components);
            this.verifyUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.btnReturn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(26, 22);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(590, 129);
            this.label1.TabIndex = 0;
            this.label1.Text = "Installing a T.O.V.A. 8 update...";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label1.Click += new System.EventHandler(this.label1_Click);
            // 
            // watchForInstallTimer
            // 
            this.watchForInstallTimer.Interval = 3000;
            this.watchForInstallTimer.Tick += new System.EventHandler(this.watchForInstallTimer_Tick);
            // 
            // verifyUpdateTimer
            // 
            this.verifyUpdateTimer.Interval = 500;
            this.verifyUpdateTimer.Tick += new System.EventHandler(this.verifyUpdateTimer_Tick);
            // 
            // btnReturn
            // 
            this.btnReturn.Location = new System.Drawing.Point(235, 116);
            this.btnReturn.Name = "btnReturn";
            this.btnReturn.Size = new System.Drawing.Size(170, 35);
            this.btnReturn.TabIndex = 1;
            this.btnReturn.Text = "Return to the T.O.V.A.";
            this.btnReturn.UseVisualStyleBackColor = true;
            this.btnReturn.Visible = false;
            this.btnReturn.Click += new System.EventHandler(this.btnReturn_Click);
            // 
            // updater_form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(646, 162);
            this.Controls.Add(this.btnReturn);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "updater_form";
            this.Text = "Update manager";
            this.Load += new System.EventHandler(this.updater_form_Load);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer watchForInstallTimer;
        private System.Windows.Forms.Timer verifyUpdateTimer;
        private System.Windows.Forms.Button btnReturn;
    }
}
