namespace ALRATRA.Windows.Forms
{
    partial class SqlConnectStringBuilderControl
    {
        private System.Windows.Forms.GroupBox groupBox_ConnectToDatabase;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox_LogicalName;
        private System.Windows.Forms.TextBox textBox_DatabaseFileLocation;
        private System.Windows.Forms.Button button_BrowseDatabaseFile;
        private System.Windows.Forms.RadioButton radioButton_AttachToDatabaseFile;
        private System.Windows.Forms.RadioButton radioButton_SelectDatabase;
        private System.Windows.Forms.ComboBox comboBox_InitialCatalog;
        private System.Windows.Forms.Button button_TestConnection;
        private System.Windows.Forms.Button button_RefreshSqlServers;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboBox_SqlServers;
        private System.Windows.Forms.GroupBox groupBox_LogOnToServer;
        private System.Windows.Forms.CheckBox checkBox_SavePassword;
        private System.Windows.Forms.RadioButton radioButton_UseSqlServerAuthentication;
        private System.Windows.Forms.RadioButton radioButton_UseWindowsAuthentication;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBox_SqlUsername;
        private System.Windows.Forms.TextBox textBox_SqlPassword;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;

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
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_LogicalName = new System.Windows.Forms.TextBox();
            this.groupBox_ConnectToDatabase = new System.Windows.Forms.GroupBox();
            this.textBox_DatabaseFileLocation = new System.Windows.Forms.TextBox();
            this.button_BrowseDatabaseFile = new System.Windows.Forms.Button();
            this.radioButton_AttachToDatabaseFile = new System.Windows.Forms.RadioButton();
            this.radioButton_SelectDatabase = new System.Windows.Forms.RadioButton();
            this.comboBox_InitialCatalog = new System.Windows.Forms.ComboBox();
            this.checkBox_SavePassword = new System.Windows.Forms.CheckBox();
            this.button_TestConnection = new System.Windows.Forms.Button();
            this.textBox_SqlUsername = new System.Windows.Forms.TextBox();
            this.button_RefreshSqlServers = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox_SqlServers = new System.Windows.Forms.ComboBox();
            this.groupBox_LogOnToServer = new System.Windows.Forms.GroupBox();
            this.radioButton_UseSqlServerAuthentication = new System.Windows.Forms.RadioButton();
            this.radioButton_UseWindowsAuthentication = new System.Windows.Forms.RadioButton();
            this.label5 = new System.Windows.Forms.Label();
            this.textBox_SqlPassword = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.groupBox_ConnectToDatabase.SuspendLayout();
            this.groupBox_LogOnToServer.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Enabled = false;
            this.label1.Location = new System.Drawing.Point(31, 119);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 13);
            this.label1.TabIndex = 38;
            this.label1.Text = "Logical Name";
            // 
            // textBox_LogicalName
            // 
            this.textBox_LogicalName.Enabled = false;
            this.textBox_LogicalName.Location = new System.Drawing.Point(30, 135);
            this.textBox_LogicalName.Name = "textBox_LogicalName";
            this.textBox_LogicalName.Size = new System.Drawing.Size(295, 20);
            this.textBox_LogicalName.TabIndex = 4;
            // 
            // groupBox_ConnectToDatabase
            // 
            this.groupBox_ConnectToDatabase.Controls.Add(this.label1);
            this.groupBox_ConnectToDatabase.Controls.Add(this.textBox_LogicalName);
            this.groupBox_ConnectToDatabase.Controls.Add(this.textBox_DatabaseFileLocation);
            this.groupBox_ConnectToDatabase.Controls.Add(this.button_BrowseDatabaseFile);
            this.groupBox_ConnectToDatabase.Controls.Add(this.radioButton_AttachToDatabaseFile);
            this.groupBox_ConnectToDatabase.Controls.Add(this.radioButton_SelectDatabase);
            this.groupBox_ConnectToDatabase.Controls.Add(this.comboBox_InitialCatalog);
            this.groupBox_ConnectToDatabase.Enabled = false;
            this.groupBox_ConnectToDatabase.Location = new System.Drawing.Point(8, 215);
            this.groupBox_ConnectToDatabase.Name = "groupBox_ConnectToDatabase";
            this.groupBox_ConnectToDatabase.Size = new System.Drawing.Size(341, 168);
            this.groupBox_ConnectToDatabase.TabIndex = 3;
            this.groupBox_ConnectToDatabase.TabStop = false;
            this.groupBox_ConnectToDatabase.Text = "Connect to a database";
            // 
            // textBox_DatabaseFileLocation
            // 
            this.textBox_DatabaseFileLocation.Enabled = false;
            this.textBox_DatabaseFileLocation.Location = new System.Drawing.Point(30, 92);
            this.textBox_DatabaseFileLocation.Name = "textBox_DatabaseFileLocation";
            this.textBox_DatabaseFileLocation.Size = new System.Drawing.Size(214, 20);
            this.textBox_DatabaseFileLocation.TabIndex = 3;
            // 
            // button_BrowseDatabaseFile
            // 
            this.button_BrowseDatabaseFile.Enabled = false;
            this.button_BrowseDatabaseFile.Location = new System.Drawing.Point(250, 89);
            this.button_BrowseDatabaseFile.Name = "button_BrowseDatabaseFile";
            this.button_BrowseDatabaseFile.Size = new System.Drawing.Size(75, 23);
            this.button_BrowseDatabaseFile.TabIndex = 35;
            this.button_BrowseDatabaseFile.Text = "Browse";
            this.button_BrowseDatabaseFile.UseVisualStyleBackColor = true;
            this.button_BrowseDatabaseFile.Click += new System.EventHandler(this.button_BrowseDatabaseFile_Click);
            // 
            // radioButton_AttachToDatabaseFile
            // 
            this.radioButton_AttachToDatabaseFile.AutoSize = true;
            this.radioButton_AttachToDatabaseFile.Enabled = false;
            this.radioButton_AttachToDatabaseFile.Location = new System.Drawing.Point(11, 69);
            this.radioButton_AttachToDatabaseFile.Name = "radioButton_AttachToDatabaseFile";
            this.radioButton_AttachToDatabaseFile.Size = new System.Drawing.Size(140, 17);
            this.radioButton_AttachToDatabaseFile.TabIndex = 2;
            this.radioButton_AttachToDatabaseFile.TabStop = true;
            this.radioButton_AttachToDatabaseFile.Text = "Attach to a database file";
            this.radioButton_AttachToDatabaseFile.UseVisualStyleBackColor = true;
            // 
            // radioButton_SelectDatabase
            // 
            this.radioButton_SelectDatabase.AutoSize = true;
            this.radioButton_SelectDatabase.Checked = true;
            this.radioButton_SelectDatabase.Location = new System.Drawing.Point(11, 19);
            this.radioButton_SelectDatabase.Name = "radioButton_SelectDatabase";
            this.radioButton_SelectDatabase.Size = new System.Drawing.Size(179, 17);
            this.radioButton_SelectDatabase.TabIndex = 0;
            this.radioButton_SelectDatabase.TabStop = true;
            this.radioButton_SelectDatabase.Text = "Select or enter a database name";
            this.radioButton_SelectDatabase.UseVisualStyleBackColor = true;
            this.radioButton_SelectDatabase.CheckedChanged += new System.EventHandler(this.radioButton_SelectDatabase_CheckedChanged);
            // 
            // comboBox_InitialCatalog
            // 
            this.comboBox_InitialCatalog.FormattingEnabled = true;
            this.comboBox_InitialCatalog.Location = new System.Drawing.Point(30, 42);
            this.comboBox_InitialCatalog.Name = "comboBox_InitialCatalog";
            this.comboBox_InitialCatalog.Size = new System.Drawing.Size(214, 21);
            this.comboBox_InitialCatalog.TabIndex = 1;
            this.comboBox_InitialCatalog.Click += new System.EventHandler(this.comboBox_InitialCatalog_Click);
            // 
            // checkBox_SavePassword
            // 
            this.checkBox_SavePassword.AutoSize = true;
            this.checkBox_SavePassword.Checked = true;
            this.checkBox_SavePassword.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox_SavePassword.Location = new System.Drawing.Point(45, 116);
            this.checkBox_SavePassword.Name = "checkBox_SavePassword";
            this.checkBox_SavePassword.Size = new System.Drawing.Size(115, 17);
            this.checkBox_SavePassword.TabIndex = 4;
            this.checkBox_SavePassword.Text = "Save my password";
            this.checkBox_SavePassword.UseVisualStyleBackColor = true;
            // 
            // button_TestConnection
            // 
            this.button_TestConnection.Location = new System.Drawing.Point(8, 389);
            this.button_TestConnection.Name = "button_TestConnection";
            this.button_TestConnection.Size = new System.Drawing.Size(98, 23);
            this.button_TestConnection.TabIndex = 4;
            this.button_TestConnection.Text = "Test Connection";
            this.button_TestConnection.UseVisualStyleBackColor = true;
            this.button_TestConnection.Click += new System.EventHandler(this.button_TestConnection_Click);
            // 
            // textBox_SqlUsername
            // 
            this.textBox_SqlUsername.Enabled = false;
            this.textBox_SqlUsername.Location = new System.Drawing.Point(111, 64);
            this.textBox_SqlUsername.Name = "textBox_SqlUsername";
            this.textBox_SqlUsername.Size = new System.Drawing.Size(112, 20);
            this.textBox_SqlUsername.TabIndex = 2;
            this.textBox_SqlUsername.TextChanged += new System.EventHandler(this.textBox_SqlUsername_TextChanged);
            // 
            // button_RefreshSqlServers
            // 
            this.button_RefreshSqlServers.Location = new System.Drawing.Point(274, 20);
            this.button_RefreshSqlServers.Name = "button_RefreshSqlServers";
            this.button_RefreshSqlServers.Size = new System.Drawing.Size(75, 23);
            this.button_RefreshSqlServers.TabIndex = 1;
            this.button_RefreshSqlServers.Text = "Refresh";
            this.button_RefreshSqlServers.UseVisualStyleBackColor = true;
            this.button_RefreshSqlServers.Click += new System.EventHandler(this.button_RefreshSqlServers_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Location = new System.Drawing.Point(5, 6);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(69, 13);
            this.label2.TabIndex = 40;
            this.label2.Text = "Server Name";
            // 
            // comboBox_SqlServers
            // 
            this.comboBox_SqlServers.FormattingEnabled = true;
            this.comboBox_SqlServers.Location = new System.Drawing.Point(8, 22);
            this.comboBox_SqlServers.Name = "comboBox_SqlServers";
            this.comboBox_SqlServers.Size = new System.Drawing.Size(260, 21);
            this.comboBox_SqlServers.TabIndex = 0;
            this.comboBox_SqlServers.TextChanged += new System.EventHandler(this.comboBox_SqlServers_TextChanged);
            this.comboBox_SqlServers.Click += new System.EventHandler(this.comboBox_SqlServers_Click);
            // 
            // groupBox_LogOnToServer
            // 
            this.groupBox_LogOnToServer.Controls.Add(this.checkBox_SavePassword);
            this.groupBox_LogOnToServer.Controls.Add(this.radioButton_UseSqlServerAuthentication);
            this.groupBox_LogOnToServer.Controls.Add(this.radioButton_UseWindowsAuthentication);
            this.groupBox_LogOnToServer.Controls.Add(this.label5);
            this.groupBox_LogOnToServer.Controls.Add(this.textBox_SqlUsername);
            this.groupBox_LogOnToServer.Controls.Add(this.textBox_SqlPassword);
            this.groupBox_LogOnToServer.Controls.Add(this.label4);
            this.groupBox_LogOnToServer.Location = new System.Drawing.Point(8, 54);
            this.groupBox_LogOnToServer.Name = "groupBox_LogOnToServer";
            this.groupBox_LogOnToServer.Size = new System.Drawing.Size(341, 155);
            this.groupBox_LogOnToServer.TabIndex = 2;
            this.groupBox_LogOnToServer.TabStop = false;
            this.groupBox_LogOnToServer.Text = "Log on to the server";
            // 
            // radioButton_UseSqlServerAuthentication
            // 
            this.radioButton_UseSqlServerAuthentication.AutoSize = true;
            this.radioButton_UseSqlServerAuthentication.Location = new System.Drawing.Point(11, 41);
            this.radioButton_UseSqlServerAuthentication.Name = "radioButton_UseSqlServerAuthentication";
            this.radioButton_UseSqlServerAuthentication.Size = new System.Drawing.Size(173, 17);
            this.radioButton_UseSqlServerAuthentication.TabIndex = 1;
            this.radioButton_UseSqlServerAuthentication.TabStop = true;
            this.radioButton_UseSqlServerAuthentication.Text = "Use SQL Server Authentication";
            this.radioButton_UseSqlServerAuthentication.UseVisualStyleBackColor = true;
            this.radioButton_UseSqlServerAuthentication.CheckedChanged += new System.EventHandler(this.radioButton_UseSqlServerAuthentication_CheckedChanged);
            // 
            // radioButton_UseWindowsAuthentication
            // 
            this.radioButton_UseWindowsAuthentication.AutoSize = true;
            this.radioButton_UseWindowsAuthentication.Checked = true;
            this.radioButton_UseWindowsAuthentication.Location = new System.Drawing.Point(11, 19);
            this.radioButton_UseWindowsAuthentication.Name = "radioButton_UseWindowsAuthentication";
            this.radioButton_UseWindowsAuthentication.Size = new System.Drawing.Size(162, 17);
            this.radioButton_UseWindowsAuthentication.TabIndex = 0;
            this.radioButton_UseWindowsAuthentication.TabStop = true;
            this.radioButton_UseWindowsAuthentication.Text = "Use Windows Authentication";
            this.radioButton_UseWindowsAuthentication.UseVisualStyleBackColor = true;
            this.radioButton_UseWindowsAuthentication.CheckedChanged += new System.EventHandler(this.radioButton_UseSqlServerAuthentication_CheckedChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.BackColor = System.Drawing.Color.Transparent;
            this.label5.Location = new System.Drawing.Point(42, 67);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(63, 13);
            this.label5.TabIndex = 32;
            this.label5.Text = "User Name:";
            // 
            // textBox_SqlPassword
            // 
            this.textBox_SqlPassword.Enabled = false;
            this.textBox_SqlPassword.Font = new System.Drawing.Font("Wingdings", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(2)));
            this.textBox_SqlPassword.Location = new System.Drawing.Point(111, 90);
            this.textBox_SqlPassword.Name = "textBox_SqlPassword";
            this.textBox_SqlPassword.PasswordChar = 'l';
            this.textBox_SqlPassword.Size = new System.Drawing.Size(112, 20);
            this.textBox_SqlPassword.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = System.Drawing.Color.Transparent;
            this.label4.Location = new System.Drawing.Point(42, 92);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 13);
            this.label4.TabIndex = 31;
            this.label4.Text = "Password:";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // SqlConnectStringBuilderControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox_ConnectToDatabase);
            this.Controls.Add(this.button_TestConnection);
            this.Controls.Add(this.button_RefreshSqlServers);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBox_SqlServers);
            this.Controls.Add(this.groupBox_LogOnToServer);
            this.Name = "SqlConnectStringBuilderControl";
            this.Size = new System.Drawing.Size(365, 422);
            this.Tag = "";
            this.groupBox_ConnectToDatabase.ResumeLayout(false);
            this.groupBox_ConnectToDatabase.PerformLayout();
            this.groupBox_LogOnToServer.ResumeLayout(false);
            this.groupBox_LogOnToServer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
