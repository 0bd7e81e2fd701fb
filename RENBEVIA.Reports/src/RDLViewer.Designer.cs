namespace RENBEVIA.Reports
{
    partial class RDLViewer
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.rdlParameterPrompt1 = new RDLParameterPrompt();
            this.label_MissingParameterPrompt = new System.Windows.Forms.Label();
            this.reportViewer = new Microsoft.Reporting.WinForms.ReportViewer();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.rdlParameterPrompt1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.label_MissingParameterPrompt);
            this.splitContainer1.Panel2.Controls.Add(this.reportViewer);
            this.splitContainer1.Size = new System.Drawing.Size(903, 759);
            this.splitContainer1.SplitterDistance = 258;
            this.splitContainer1.TabIndex = 1;
            // 
            // rdlParameterPrompt1
            // 
            this.rdlParameterPrompt1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rdlParameterPrompt1.Location = new System.Drawing.Point(0, 0);
            this.rdlParameterPrompt1.MaximumSize = new System.Drawing.Size(400, 32767);
            this.rdlParameterPrompt1.Name = "rdlParameterPrompt1";
            this.rdlParameterPrompt1.Report = null;
            this.rdlParameterPrompt1.Size = new System.Drawing.Size(258, 759);
            this.rdlParameterPrompt1.TabIndex = 0;
            // 
            // label_MissingParameterPrompt
            // 
            this.label_MissingParameterPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label_MissingParameterPrompt.BackColor = System.Drawing.Color.White;
            this.label_MissingParameterPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_MissingParameterPrompt.ForeColor = System.Drawing.Color.Gray;
            this.label_MissingParameterPrompt.Location = new System.Drawing.Point(3, 26);
            this.label_MissingParameterPrompt.Margin = new System.Windows.Forms.Padding(10);
            this.label_MissingParameterPrompt.Name = "label_MissingParameterPrompt";
            this.label_MissingParameterPrompt.Padding = new System.Windows.Forms.Padding(10, 40, 10, 10);
            this.label_MissingParameterPrompt.Size = new System.Drawing.Size(635, 733);
            this.label_MissingParameterPrompt.TabIndex = 3;
            this.label_MissingParameterPrompt.Text = "The parameter is missing a value";
            this.label_MissingParameterPrompt.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label_MissingParameterPrompt.Visible = false;
            // 
            // reportViewer
            // 
            this.reportViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.reportViewer.Location = new System.Drawing.Point(0, 0);
            this.reportViewer.Name = "reportViewer";
            this.reportViewer.Size = new System.Drawing.Size(641, 759);
            this.reportViewer.TabIndex = 2;
            // 
            // RDLViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "RDLViewer";
            this.Size = new System.Drawing.Size(903, 759);
            this.Load += new System.EventHandler(this.formRDLViewer_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private RDLParameterPrompt rdlParameterPrompt1;
        private System.Windows.Forms.Label label_MissingParameterPrompt;
        private Microsoft.Reporting.WinForms.ReportViewer reportViewer;
    }
}
