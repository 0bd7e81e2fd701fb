using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RENBEVIA.Reports
{
	/// <summary>
	/// Imports a report file into the Reports table: the file's bytes are saved under its name
	/// without extension, in the chosen category, with the engine its extension names and the
	/// version ReportFactory reads from the file. OK closes the dialog once the report is saved.
	/// </summary>
	public class formImportReport : Form
	{
		private readonly TextBox textBox_File = new TextBox();
		private readonly ComboBox comboBox_Category = new ComboBox();
		private readonly TextBox textBox_Description = new TextBox();

		public formImportReport()
		{
			Text = "Import Report";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(420, 150);

			var button_Browse = new Button { Text = "...", Location = new Point(380, 10), Size = new Size(30, 22) };
			button_Browse.Click += button_Browse_Click;
			var button_OK = new Button { Text = "Import", Location = new Point(250, 115), Size = new Size(75, 25) };
			button_OK.Click += button_OK_Click;
			var button_Cancel = new Button { Text = "Cancel", Location = new Point(335, 115), Size = new Size(75, 25), DialogResult = DialogResult.Cancel };

			textBox_File.SetBounds(90, 10, 285, 22);
			comboBox_Category.SetBounds(90, 45, 320, 22);
			textBox_Description.SetBounds(90, 80, 320, 22);
			// Null when the database can't be reached; a category can still be typed.
			comboBox_Category.Items.AddRange(ReportFactory.GetReportCategories() ?? new string[0]);

			Controls.AddRange(new Control[]
			{
				new Label { Text = "File", Location = new Point(10, 13), AutoSize = true }, textBox_File, button_Browse,
				new Label { Text = "Category", Location = new Point(10, 48), AutoSize = true }, comboBox_Category,
				new Label { Text = "Description", Location = new Point(10, 83), AutoSize = true }, textBox_Description,
				button_OK, button_Cancel
			});
			AcceptButton = button_OK;
			CancelButton = button_Cancel;
		}

		private void button_Browse_Click(object sender, EventArgs e)
		{
			using (var dialog = new OpenFileDialog())
			{
				dialog.Filter = "Microsoft Report Definition Language (.rdl, .rdlc)|*.rdl;*.rdlc|Crystal Reports (.rpt)|*.rpt|All Files (*.*)|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					textBox_File.Text = dialog.FileName;
				}
			}
		}

		private void button_OK_Click(object sender, EventArgs e)
		{
			string fileName = textBox_File.Text;
			if (!File.Exists(fileName))
			{
				MessageBox.Show(this, "Select a report file to import.", Text);
				return;
			}

			string extension = Path.GetExtension(fileName).ToLowerInvariant();
			var report = new Report
			{
				Name = Path.GetFileNameWithoutExtension(fileName),
				Category = comboBox_Category.Text.Trim('\\'),
				Description = textBox_Description.Text,
				Engine = extension == ".rdl" || extension == ".rdlc" ? ReportEngines.RDL
					: extension == ".rpt" ? ReportEngines.Crystal : ReportEngines.Unknown,
				Version = ReportFactory.GetLocalFileVersion(fileName),
				Data = File.ReadAllBytes(fileName)
			};

			if (report.Save())
			{
				DialogResult = DialogResult.OK;
			}
			else
			{
				MessageBox.Show(this, "The report could not be saved.", Text);
			}
		}
	}
}
