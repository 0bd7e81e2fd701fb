/*
 * Builds a SQL Server connection string from a form of server, authentication and database
 * controls, and loads an existing string back into them. SetConnectString parses a string into the
 * controls, and GetConnectString reads the controls back into a new string each time it is called.
 * The controls themselves are therefore the state shared by the public SqlConnectString getter,
 * the connection test and the database listing. Event handlers keep the database group enabled
 * only when enough log-on data is present. They also fill the server and database drop-downs on
 * demand, from the network and from the server's sys.databases view.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Media;

namespace ALRATRA.Windows.Forms
{
    [ToolboxBitmap(typeof(ResFinder), "ALRATRA.Windows.Forms.SqlConnectStringBuilder.SqlConnectStringBuilder.bmp")]
    public partial class SqlConnectStringBuilderControl : UserControl
    {
        private string _connectString = "";

        public SqlConnectStringBuilderControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent must run before SetConnectString, or the control fields it writes
        /// are still null.
        /// </summary>
        public SqlConnectStringBuilderControl(string DefaultConnectString)
        {
            InitializeComponent();
            SetConnectString(DefaultConnectString);
        }

        public void SetConnectString(string value)
        {
            // A null or empty value leaves the designer defaults in place: Windows authentication,
            // save password checked, database group disabled.
            if (value == null || value == "") return;

            // Any parse or property failure is swallowed, so a bad string leaves whichever
            // controls were already set.
            try
            {
                SqlConnectionStringBuilder s = new SqlConnectionStringBuilder(value);

                // Assigning the text raises TextChanged, which recomputes whether the database
                // group is enabled.
                comboBox_SqlServers.Text = s.DataSource;

                // Both radio buttons share one CheckedChanged handler, so changing this one also
                // updates the enabled state of the user name and password boxes.
                radioButton_UseWindowsAuthentication.Checked = s.IntegratedSecurity;
                if (radioButton_UseWindowsAuthentication.Checked)
                {
                    groupBox_ConnectToDatabase.Enabled = true;
                }

                radioButton_UseSqlServerAuthentication.Checked = !radioButton_UseWindowsAuthentication.Checked;

                if (radioButton_UseSqlServerAuthentication.Checked)
                {
                    textBox_SqlUsername.Enabled = true;
                    textBox_SqlUsername.Text = s.UserID;
                    textBox_SqlPassword.Enabled = true;
                    textBox_SqlPassword.Text = s.Password;
                    groupBox_ConnectToDatabase.Enabled = true;
                }
                else
                {
                    textBox_SqlUsername.Enabled = false;
                    textBox_SqlPassword.Enabled = false;
                }

                // Persist Security Info from the parsed string drives the save password box, which
                // GetConnectString writes back.
                checkBox_SavePassword.Checked = s.PersistSecurityInfo;
                
                comboBox_InitialCatalog.Text = s.InitialCatalog;

                SqlConnectString = GetConnectString();
            }
            catch { }
        }

        /// <summary>
        /// Used to both get and set the value of the Connect String from the constructing code.
        /// </summary>
        public string SqlConnectString
        {
            // Rebuilt from the current control values on every read.
            get { return GetConnectString(); }
            protected set { _connectString = value; }
        }

        private void button_RefreshSqlServers_Click(object sender, EventArgs e)
        {
            GetSqlServers();
        }

        /// <summary>
        /// Populates the SQL server combobox with the current network enviroment's SQL servers
        /// </summary>
        private void GetSqlServers()
        {
            Cursor vOld = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            System.Data.Sql.SqlDataSourceEnumerator instance = System.Data.Sql.SqlDataSourceEnumerator.Instance;

            // Cleared first so a refresh replaces the list instead of appending duplicates.
            comboBox_SqlServers.Items.Clear();
            string row_Servername = null;
            string row_Instancename = null;
            string row_IsClustered = "no";
            string row_Version = null;

            // GetDataSources returns columns for server name, instance name, clustered flag and
            // version, read here by position; server DB1 with instance SQLEXPRESS becomes
            // DB1\SQLEXPRESS, while DB1 with an empty instance stays DB1.
            foreach (System.Data.DataRow row in instance.GetDataSources().Rows)
            {
                row_Servername = row.ItemArray[0].ToString();
                row_Instancename = row.ItemArray[1].ToString();
                row_IsClustered = row.ItemArray[2].ToString();
                row_Version = row.ItemArray[3].ToString();
                if (row_Instancename != "")
                    comboBox_SqlServers.Items.Add(row_Servername + @"\" + row_Instancename);
                else
                    comboBox_SqlServers.Items.Add(row_Servername);
            }
            Cursor.Current = vOld;
        }

        /// <summary>
        /// Wired to both authentication radio buttons; it always reads the SQL authentication
        /// button, so whichever one raised the event, the boxes end up enabled exactly when SQL
        /// authentication is chosen.
        /// </summary>
        private void radioButton_UseSqlServerAuthentication_CheckedChanged(object sender, EventArgs e)
        {
            textBox_SqlUsername.Enabled = radioButton_UseSqlServerAuthentication.Checked;
            textBox_SqlPassword.Enabled = radioButton_UseSqlServerAuthentication.Checked;
            SetConnectToDatabaseGroupboxEnabled();
        }

        private void SetConnectToDatabaseGroupboxEnabled()
        {
            // The database group is enabled only with a non-empty server name and either Windows
            // authentication or SQL authentication with a non-empty user name; server SRV with SQL
            // authentication and a blank user name leaves it disabled. The password is not
            // checked.
            if (comboBox_SqlServers.Text != null && comboBox_SqlServers.Text != "")
            {
                if (radioButton_UseWindowsAuthentication.Checked || (radioButton_UseSqlServerAuthentication.Checked && textBox_SqlUsername.Text != ""))
                {
                    groupBox_ConnectToDatabase.Enabled = true;
                }
                else
                {
                    groupBox_ConnectToDatabase.Enabled = false;
                }
            }
            else
            {
                groupBox_ConnectToDatabase.Enabled = false;
            }
        }

        private void button_BrowseDatabaseFile_Click(object sender, EventArgs e)
        {
            // Lists .mdf files first, with an all-files choice as the second filter.
            openFileDialog1.Filter = "Microsoft SQL Server Databases (*.mdf)|*.mdf|All files (*.*)|*.*";
            openFileDialog1.ShowDialog();
            textBox_DatabaseFileLocation.Text = openFileDialog1.FileName;
        }

        private void button_TestConnection_Click(object sender, EventArgs e)
        {
            // Tests the string built from the current control values; the message from a failed
            // open is shown as is.
            SqlConnection conn = new SqlConnection(GetConnectString());
            try
            {
                conn.Open();
                MessageBox.Show("Test Connection Succeeded");
                conn.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void comboBox_SqlServers_Click(object sender, EventArgs e)
        {
            if (comboBox_SqlServers.Items.Count == 0)
            {
            }
        }

        private void radioButton_SelectDatabase_CheckedChanged(object sender, EventArgs e)
        {
            comboBox_InitialCatalog.Enabled = true;
        }

        private void comboBox_InitialCatalog_Click(object sender, EventArgs e)
        {
            // Cleared before the query, so a failed connection leaves the list empty rather than
            // stale.
            comboBox_InitialCatalog.Items.Clear();
            try
            {
                // Runs against the server named by the current controls, including any database
                // name already typed; Fill opens and closes the connection itself.
                SqlDataAdapter da = new SqlDataAdapter(@"SELECT name FROM sys.databases", GetConnectString());
                DataTable dt = new DataTable();
                da.Fill(dt);
                foreach (DataRow row in dt.Rows)
                {
                    comboBox_InitialCatalog.Items.Add(row.Field<string>("name"));
                }
            }
            catch { }
        }

        private void textBox_SqlUsername_TextChanged(object sender, EventArgs e)
        {
            SetConnectToDatabaseGroupboxEnabled();
        }

        private void comboBox_SqlServers_TextChanged(object sender, EventArgs e)
        {
            SetConnectToDatabaseGroupboxEnabled();
        }

        private string GetConnectString()
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            // Each call starts from an empty builder, so only the keys set below appear in the
            // result.
            sb.DataSource = comboBox_SqlServers.Text;
            
            if (comboBox_InitialCatalog.Text != null)
                sb.InitialCatalog = comboBox_InitialCatalog.Text;
            
            // With Windows authentication the user name and password boxes are skipped, even if
            // they still hold text; with SQL authentication both are copied.
            sb.IntegratedSecurity = radioButton_UseWindowsAuthentication.Checked;
            
            if (radioButton_UseSqlServerAuthentication.Checked)
            {
                sb.UserID = textBox_SqlUsername.Text;
                sb.Password = textBox_SqlPassword.Text;
            }
            
            // Written in both authentication modes from the save password box.
            sb.PersistSecurityInfo = checkBox_SavePassword.Checked;
            return sb.ConnectionString;
        }
    }

    // required class for toolboxbitmap search
    public class ResFinder
    { }
}
