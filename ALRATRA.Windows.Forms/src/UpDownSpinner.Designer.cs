namespace ALRATRA.Windows.Forms
{
    partial class UpDownSpinner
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

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.button_Down = new System.Windows.Forms.Button();
            this.button_Up = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button_Down
            // 
            this.button_Down.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Regular);
            this.button_Down.Location = new System.Drawing.Point(0, 40);
            this.button_Down.Name = "button_Down";
            this.button_Down.Size = new System.Drawing.Size(36, 40);
            this.button_Down.TabIndex = 98;
            this.button_Down.TabStop = false;
            this.button_Down.Text = "▼";
            this.button_Down.Resize += new System.EventHandler(this.button_SizeChanged);
            this.button_Down.Click += new System.EventHandler(this.button_Down_Click);
            // 
            // button_Up
            // 
            this.button_Up.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Regular);
            this.button_Up.Location = new System.Drawing.Point(0, 0);
            this.button_Up.Name = "button_Up";
            this.button_Up.Size = new System.Drawing.Size(36, 40);
            this.button_Up.TabIndex = 97;
            this.button_Up.TabStop = false;
            this.button_Up.Text = "▲";
            this.button_Up.Resize += new System.EventHandler(this.button_SizeChanged);
            this.button_Up.Click += new System.EventHandler(this.button_Up_Click);
            // 
            // UpDownSpinner
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.button_Down);
            this.Controls.Add(this.button_Up);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.Name = "UpDownSpinner";
            this.Size = new System.Drawing.Size(36, 80);
            this.Resize += new System.EventHandler(this.UpDownSpinner_SizeChanged);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.UpDownSpinner_KeyDown);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button button_Down;
        private System.Windows.Forms.Button button_Up;
    }
}
