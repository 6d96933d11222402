namespace Drawing
{
    partial class FormFreePenDrawing
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerCheck = new System.Windows.Forms.Timer(this.components);
            this.lblFillStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // timerCheck
            // 
            this.timerCheck.Tick += new System.EventHandler(this.timerCheck_Tick);
            // 
            // lblFillStatus
            // 
            this.lblFillStatus.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold);
            this.lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
            this.lblFillStatus.Location = new System.Drawing.Point(239, 270);
            this.lblFillStatus.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblFillStatus.Name = "lblFillStatus";
            this.lblFillStatus.Size = new System.Drawing.Size(500, 81);
            this.lblFillStatus.TabIndex = 2;
            this.lblFillStatus.Text = "Text";
            this.lblFillStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormFreePenDrawing
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(978, 620);
            this.Controls.Add(this.lblFillStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "FormFreePenDrawing";
            this.Text = "FormFreeDrawing";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormFreePenDrawing_FormClosed);
            this.Load += new System.EventHandler(this.FormFreeDrawing_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormFreePenDrawing_KeyPress);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Timer timerCheck;
        private System.Windows.Forms.Label lblFillStatus;
    }
}
