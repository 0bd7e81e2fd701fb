/*
 * Provides a dialog for typing SQL, loading or saving it as a text file, and running it against
 * the connection string given to the constructor. Execute clears earlier output, asks for
 * confirmation when the text looks like it changes data, then fills a DataTable through a
 * SqlDataAdapter and binds it to the grid on the Results tab. Server messages, errors and row
 * counts go to the Messages tab through LogMessage, which also writes error entries to the Windows
 * Application event log. Each execution opens its own SqlConnection and disposes it when done.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ALRATRA.Windows.Forms
{
    public class SqlEditorDialog : Form
    {
        /// <summary>
        /// Used to open a fresh connection on each Execute; no connection stays open between runs.
        /// </summary>
        string connectionString;

        private SplitContainer splitContainer1;
        private TabControl tabControl1;
        private TabPage tabPage_Results;
        private DataGridView dataGridView1;
        private TabPage tabPage_Messages;
        private RichTextBox richTextBox_Results;
        private TextBox textBox_SqlCommand;
        private Panel panel1;
        private Button button_SaveFile;
        private Button button_OpenFile;
        private Button button_Clear;
        private Button button_Execute;
        private IContainer components = null;

        public SqlEditorDialog(string ConnectionString)
        {
            InitializeComponent();

            connectionString = ConnectionString;
        }

        private void button_OpenFile_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure while choosing or reading the file lands in the catch and shows the
                // same message; the editor keeps its previous text.
                using (OpenFileDialog openFile = new OpenFileDialog())
                {
                    openFile.AddExtension = true;
                    openFile.CheckFileExists = true;
                    openFile.Filter = "SQL Server Files (*.sql)|*.sql|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                    openFile.FilterIndex = 1;
                    openFile.Multiselect = false;
                    openFile.Title = "Open File";

                    if (openFile.ShowDialog() == DialogResult.OK)
                    {
                        using (StreamReader sr = new StreamReader(openFile.FileName))
                        {
                            textBox_SqlCommand.Text = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show("The selected file is not a valid text file");
            }
        }

        private void button_SaveFile_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog saveFile = new SaveFileDialog())
            {
                saveFile.AddExtension = true;
                saveFile.CheckFileExists = false;
                saveFile.Filter = "SQL Server Files (*.sql)|*.sql|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                saveFile.FilterIndex = 1;
                saveFile.AddExtension = true;
                saveFile.SupportMultiDottedExtensions = true;
                saveFile.Title = "Save File";

                if (saveFile.ShowDialog() == DialogResult.OK)
                {
                    StreamWriter sw = new StreamWriter(saveFile.FileName);
                    sw.Write(textBox_SqlCommand.Text);
                    sw.Close();
                }
            }
        }

        private void button_Clear_Click(object sender, EventArgs e)
        {
            textBox_SqlCommand.Clear();
            dataGridView1.DataSource = null;
            richTextBox_Results.Clear();
            tabControl1.SelectedTab = tabPage_Messages;
        }

        private void button_Execute_Click(object sender, EventArgs e)
        {
            // Earlier output is cleared first and Messages is shown, so a blank or cancelled run
            // leaves an empty view.
            dataGridView1.DataSource = null;
            richTextBox_Results.Clear();
            tabControl1.SelectedTab = tabPage_Messages;
            
            if (textBox_SqlCommand.Text == "") return;

            // A case-insensitive substring test on keywords followed by a space: "delete from t"
            // becomes "DELETE FROM T" and matches, as does a keyword inside a comment or string
            // literal.
            string sql = textBox_SqlCommand.Text.ToUpper();
            if (sql.Contains("INSERT ") || sql.Contains("UPDATE ") || sql.Contains("DELETE ") || sql.Contains("EXEC "))
            {
                DialogResult result = MessageBox.Show("You are about to make changes to your database that could cause loss or corruption of data.  Are you absolutely sure you want to procede?", "Confirm Command Execute", MessageBoxButtons.YesNo);
                if (result == DialogResult.No) return;

                // Logged with error false, so it appears only in the Messages tab and not in the
                // event log.
                LogMessage("A user is executing a query that could corrupt or delete data.  They have been warned and have decided to continue anyway" + "\n\n" + "The following is the SQL command text that is being executed: \n" + textBox_SqlCommand.Text, false);
            }

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    try
                    {
                        // A failed open is logged here and execution goes on; any exception from
                        // the command below is caught by the outer handler.
                        connection.Open();
                        // Subscribed after opening so PRINT output and server messages raised
                        // while the command runs reach connection_InfoMessage.
                        connection.InfoMessage += new SqlInfoMessageEventHandler(connection_InfoMessage);
                    }
                    catch
                    {
                        LogMessage("Database connection failed!  Please verify your connection to the database and try again.", true);
                    }

                    SqlCommand query = new SqlCommand(textBox_SqlCommand.Text, connection);
                    SqlDataAdapter previewTestResults = new SqlDataAdapter(query);
                    DataTable testResults = new DataTable();

                    // Fill runs the command and loads its first result set; the logged count is
                    // the number of rows in that table.
                    previewTestResults.Fill(testResults);
                    LogMessage("(" + testResults.Rows.Count.ToString() + " row(s) affected)", false);
                    // The Results tab comes forward only after a successful fill; an exception
                    // leaves Messages in front.
                    tabControl1.SelectedTab = tabPage_Results;

                    dataGridView1.DataSource = testResults;
                }
                catch (Exception ex)
                {
                    LogMessage("[EXCEPTION] " + ex.Message, true);
                }
            }
        }

        private void LogMessage(string message, bool error)
        {
            // Setting the color before SelectedText makes the inserted line take it, red for
            // errors and black otherwise.
            richTextBox_Results.SelectionColor = error ? Color.Red : Color.Black;
            richTextBox_Results.SelectedText = message + "\n";

            richTextBox_Results.ScrollToCaret();

            if (error)
            {
                try
                {
                    // The entry assembly's name serves as the event source, created under the
                    // Application log on first use.
                    string appName = Assembly.GetEntryAssembly().GetName().Name;
                    string appEventLogName = "Application";

                    if (!EventLog.SourceExists(appName))
                        EventLog.CreateEventSource(appName, appEventLogName);

                    EventLog.WriteEntry(appName, "Error in SQL editor - " + message, EventLogEntryType.Warning);
                }
                catch
                {
                    // The message is already shown in the Messages tab.
                }
            }
        }

        private void connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError error in e.Errors)
            {
                LogMessage("Msg " + error.Number.ToString() + ", Level " + error.Class.ToString() + ", State " + error.State.ToString() + ", Line " + error.LineNumber.ToString(), true);
                LogMessage(error.Message, true);
            }
            LogMessage(e.Message, false);
        }

        private void SqlEditorDialog_Load(object sender, EventArgs e)
        {
            // Overrides the designer's initial Results tab so the dialog opens on Messages.
            tabControl1.SelectedTab = tabPage_Messages;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a horizontal split: the toolbar panel and multiline editor on top, the Results
        /// and Messages tabs below.
        /// </summary>
        private void InitializeComponent()
        {
            splitContainer1 = new SplitContainer();
            tabControl1 = new TabControl();
            tabPage_Results = new TabPage();
            tabPage_Messages = new TabPage();
            dataGridView1 = new DataGridView();
            richTextBox_Results = new RichTextBox();
            panel1 = new Panel();
            button_SaveFile = new Button();
            button_OpenFile = new Button();
            button_Clear = new Button();
            button_Execute = new Button();
            textBox_SqlCommand = new TextBox();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            tabControl1.SuspendLayout();
            tabPage_Results.SuspendLayout();
            tabPage_Messages.SuspendLayout();
            ((ISupportInitialize)dataGridView1).BeginInit();
            panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            splitContainer1.Panel1.Controls.Add(textBox_SqlCommand);
            splitContainer1.Panel1.Controls.Add(panel1);
            splitContainer1.Panel2.Controls.Add(tabControl1);
            splitContainer1.Size = new Size(784, 562);
            splitContainer1.SplitterDistance = 281;
            splitContainer1.TabIndex = 4;
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabPage_Results);
            tabControl1.Controls.Add(tabPage_Messages);
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.Location = new Point(0, 0);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(784, 277);
            tabControl1.TabIndex = 1;
            // 
            // tabPage_Results
            // 
            tabPage_Results.Controls.Add(dataGridView1);
            tabPage_Results.Location = new Point(4, 22);
            tabPage_Results.Name = "tabPage_Results";
            tabPage_Results.Padding = new Padding(3);
            tabPage_Results.Size = new Size(776, 251);
            tabPage_Results.TabIndex = 0;
            tabPage_Results.Text = "Results";
            tabPage_Results.UseVisualStyleBackColor = true;
            // 
            // tabPage_Messages
            // 
            tabPage_Messages.Controls.Add(richTextBox_Results);
            tabPage_Messages.Location = new Point(4, 22);
            tabPage_Messages.Name = "tabPage_Messages";
            tabPage_Messages.Padding = new Padding(3);
            tabPage_Messages.Size = new Size(776, 251);
            tabPage_Messages.TabIndex = 1;
            tabPage_Messages.Text = "Messages";
            tabPage_Messages.UseVisualStyleBackColor = true;
            // 
            // dataGridView1
            // 
            dataGridView1.BorderStyle = BorderStyle.Fixed3D;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(3, 3);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.ReadOnly = true;
            dataGridView1.Size = new Size(770, 245);
            dataGridView1.TabIndex = 2;
            // 
            // richTextBox_Results
            // 
            richTextBox_Results.Dock = DockStyle.Fill;
            richTextBox_Results.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            richTextBox_Results.Location = new Point(3, 3);
            richTextBox_Results.Name = "richTextBox_Results";
            richTextBox_Results.ReadOnly = true;
            richTextBox_Results.Size = new Size(770, 245);
            richTextBox_Results.TabIndex = 1;
            richTextBox_Results.Text = "";
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel1.Controls.Add(button_SaveFile);
            panel1.Controls.Add(button_OpenFile);
            panel1.Controls.Add(button_Clear);
            panel1.Controls.Add(button_Execute);
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(780, 33);
            panel1.TabIndex = 4;
            // 
            // button_SaveFile
            // 
            button_SaveFile.Image = Properties.Resources.Save_File;
            button_SaveFile.Location = new Point(37, 3);
            button_SaveFile.Name = "button_SaveFile";
            button_SaveFile.Size = new Size(28, 25);
            button_SaveFile.TabIndex = 3;
            button_SaveFile.UseVisualStyleBackColor = true;
            button_SaveFile.Click += new EventHandler(button_SaveFile_Click);
            // 
            // button_OpenFile
            // 
            button_OpenFile.Image = Properties.Resources.Open_File;
            button_OpenFile.Location = new Point(3, 3);
            button_OpenFile.Name = "button_OpenFile";
            button_OpenFile.Size = new Size(28, 25);
            button_OpenFile.TabIndex = 2;
            button_OpenFile.UseVisualStyleBackColor = true;
            button_OpenFile.Click += new EventHandler(button_OpenFile_Click);
            // 
            // button_Clear
            // 
            button_Clear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button_Clear.Location = new Point(689, 3);
            button_Clear.Name = "button_Clear";
            button_Clear.Size = new Size(88, 25);
            button_Clear.TabIndex = 1;
            button_Clear.Text = "Clear";
            button_Clear.UseVisualStyleBackColor = true;
            button_Clear.Click += new EventHandler(button_Clear_Click);
            // 
            // button_Execute
            // 
            button_Execute.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button_Execute.Location = new Point(595, 3);
            button_Execute.Name = "button_Execute";
            button_Execute.Size = new Size(88, 25);
            button_Execute.TabIndex = 0;
            button_Execute.Text = "Execute";
            button_Execute.TextImageRelation = TextImageRelation.ImageBeforeText;
            button_Execute.UseVisualStyleBackColor = true;
            button_Execute.Click += new EventHandler(button_Execute_Click);
            // 
            // textBox_SqlCommand
            // 
            textBox_SqlCommand.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBox_SqlCommand.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            textBox_SqlCommand.Location = new Point(3, 34);
            textBox_SqlCommand.Multiline = true;
            textBox_SqlCommand.Name = "textBox_SqlCommand";
            textBox_SqlCommand.ScrollBars = ScrollBars.Both;
            textBox_SqlCommand.Size = new Size(778, 244);
            textBox_SqlCommand.TabIndex = 5;
            textBox_SqlCommand.WordWrap = false;
            // 
            // SqlEditorDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 562);
            this.Controls.Add(splitContainer1);
            this.MinimumSize = new Size(500, 400);
            this.Name = "SqlEditorDialog";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "SQL Editor";
            this.Load += new EventHandler(SqlEditorDialog_Load);
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel1.PerformLayout();
            splitContainer1.Panel2.ResumeLayout(false);
            splitContainer1.ResumeLayout(false);
            tabControl1.ResumeLayout(false);
            tabPage_Results.ResumeLayout(false);
            tabPage_Messages.ResumeLayout(false);
            ((ISupportInitialize)dataGridView1).EndInit();
            panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
