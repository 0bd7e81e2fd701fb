/*
 * Builds one input control for each parameter of an assigned LocalReport that is prompted and
 * visible, and writes each user edit straight back with SetParameters. Assigning Report rebuilds
 * the panel. Each parameter gets a bordered panel holding its prompt label and input, stacked in a
 * one-column TableLayoutPanel. The input kind comes from query values supplied by the enclosing
 * RDLViewer, then from the report's own valid values, then from the data type. Each edit handler
 * that writes a value then calls ParameterUpdated, which reloads dependent combo boxes and raises
 * OnParametersUpdated, also raised by the Apply button.
 */
using ALRATRA.Logging;
using Microsoft.Reporting.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RENBEVIA.Reports
{
	public class RDLParameterPrompt : UserControl
	{
		private LocalReport _report;

		/// <summary>
		/// Setting a non-null report rebuilds the parameter controls at once, so the control must
		/// already sit inside an RDLViewer when the report has parameters. Setting null keeps the
		/// old controls.
		/// </summary>
		public LocalReport Report
		{
			get => _report;
			set
			{
				_report = value;
				if (_report != null)
				{
					RefreshParameterPanel();
				}
			}
		}

		/// <summary>
		/// Used for data-source refreshes and dependent query values in ParameterUpdated and
		/// UpdateParamControl. It is separate from the ancestor RDLViewer held in parent, which
		/// AddParam uses, and stays null when the parameterless constructor is used.
		/// </summary>
		public RDLViewer Owner { get; set; }

		/// <summary>
		/// Nearest RDLViewer ancestor, found again on each rebuild by walking up Parent; null if
		/// there is none.
		/// </summary>
		private Control parent;

		private IContainer components = null;
		private Button button_Apply;
		private Button button_Clear;
		private TableLayoutPanel layoutPanel;
		private Panel panel1;

		/// <summary>
		/// Disposes and removes the old parameter panels and every row style, including the
		/// designer's 450-pixel row, so the rows reflect only the current report's parameters.
		/// </summary>
		private void RefreshParameterPanel()
		{
			foreach (Control c in this.layoutPanel.Controls)
			{
				c.Dispose();
			}

			this.layoutPanel.Controls.Clear();
			this.layoutPanel.RowStyles.Clear();

			parent = this.Parent;
			while (parent != null && !(parent is RDLViewer))
				parent = parent.Parent;

			// Hidden or unprompted parameters are skipped inside AddParam, so not every parameter
			// gets a row.
			foreach (ReportParameterInfo param in this.Report.GetParameters())
			{
				AddParam(param);
			}
		}

		public RDLParameterPrompt(RDLViewer Owner)
		{
			this.Owner = Owner;
			InitializeComponent();
		}

		public RDLParameterPrompt()
		{
			InitializeComponent();
		}

		private void AddParam(ReportParameterInfo param)
		{
			// Query values are fetched before the visibility check, so the viewer is asked about
			// hidden parameters too.
			var queryValues = (parent as RDLViewer).GetParameterQueryValues(param);

			if (!param.PromptUser || !param.Visible) return;

			var prompt = CreatePrompt(param);

			Control ctrl;

			// The first source that applies wins: viewer query values, then the report's
			// ValidValues, then the data type. Multi-value parameters with a list get a
			// CheckedListBox, single values a ComboBox.
			if (queryValues != null)
			{
				if (param.MultiValue)
				{
					ctrl = CreateCheckedListBox(param, queryValues);
				}
				else
				{
					ctrl = CreateComboBox(param, queryValues);
				}
			}
			else
			{
				//Rendering using predefined ValidValues list defined in RDLC
				if (param.ValidValues != null)
				{
					if (param.MultiValue)
					{
						// The report's valid values are copied into a new ValidValues collection
						// so the same builders serve both sources.
						ctrl = CreateCheckedListBox(param, new ValidValues(param.ValidValues.Select(v => new ValidValue(v.Label, v.Value))));
					}
					else
					{
						ctrl = CreateComboBox(param, new ValidValues(param.ValidValues.Select(v => new ValidValue(v.Label, v.Value))));
					}
				}
				else
				{
					switch (param.DataType)
					{
						case ParameterDataType.Boolean:
							ctrl = CreateBooleanPanel(param);
							break;

						case ParameterDataType.DateTime:
							ctrl = CreateDatePicker(param);
							break;

						default:
							// A multi-value parameter with no list of choices gets a combo box
							// that only displays its values joined by commas, e.g. values A and B
							// show as "A, B". Editing happens in the text box opened by
							// comboBox_DropDown.
							if (param.MultiValue)
							{
								//it's a mutli=value and there is no query defined to get valid values that can be presented
								ComboBox comboBox = new ComboBox();
								comboBox.DisplayMember = "Label";
								comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
								// A one-pixel drop-down height keeps the native list out of sight
								// while the DropDown event still fires.
								comboBox.DropDownHeight = 1;
								comboBox.DropDown += comboBox_DropDown;
								comboBox.Tag = param;
								ctrl = comboBox;

								string s = string.Join(", ", param.Values);
								comboBox.Items.Clear();
								comboBox.Items.Add(s);
								comboBox.SelectedIndex = 0;
							}
							else
							{
								ctrl = CreateTextBox(param);
							}

							break;
					}
				}
			}

			ctrl.Anchor |= AnchorStyles.Right;
			var panel = new Panel();
			panel.Controls.Add(prompt);
			panel.Controls.Add(ctrl);
			panel.BorderStyle = BorderStyle.FixedSingle;
			panel.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
			prompt.Location = new Point(0, 0);
			ctrl.Location = new Point(2, prompt.Bottom + 2);

			// The panel is as tall as the control's bottom plus 15 pixels and 10 pixels narrower
			// than the layout panel; the control is 10 pixels narrower than the panel.
			panel.Size = new Size(this.layoutPanel.Width - 10, ctrl.Bottom + 15);
			ctrl.Width = panel.Width - 10;
			// The panel goes into the last row, that row gets a fixed height of panel plus 10, and
			// a new empty row is opened. With the designer's RowCount of 1, the first panel lands
			// in row 0 and RowCount becomes 2.
			this.layoutPanel.Controls.Add(panel, 0, this.layoutPanel.RowCount - 1);
			this.layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, panel.Height + 10));
			this.layoutPanel.RowCount++;
		}

		protected virtual Control CreateTextBox(ReportParameterInfo param)
		{
			var ctrl = new TextBox();
			ctrl.Tag = param;
			// The value is written on Validated, when focus leaves after editing, not on each
			// keystroke.
			ctrl.Validated += textBox_TextChanged;
			ctrl.Disposed += textBox_Disposed;

			if (param.Values.Count > 0)
			{
				ctrl.Text = param.Values[0];
			}
			else
			{
				ctrl.Text = "";
				// With no default, the empty string is pushed to the report immediately so the
				// parameter has a value.
				textBox_TextChanged(ctrl, EventArgs.Empty);
			}

			return ctrl;
		}

		protected virtual Control CreateDatePicker(ReportParameterInfo param)
		{
			var ctrl = new DateTimePicker();
			ctrl.Format = DateTimePickerFormat.Short;
			ctrl.ShowUpDown = true;
			ctrl.Tag = param;
			// Written on Validated as Value.ToString(), so the report receives the current
			// culture's date-time text.
			ctrl.Validated += datePicker_ValueChanged;
			ctrl.Disposed += datePicker_Disposed;

			if (param.Values.Count > 0)
			{
				// The stored string is parsed with the current culture. A nonzero time of day
				// switches to a date-plus-time format: 14:30 shows both parts, midnight shows only
				// the date.
				DateTime dt = (DateTime)Convert.ChangeType(param.Values[0], typeof(DateTime));
				if (dt.TimeOfDay != new TimeSpan(0, 0, 0))
				{
					ctrl.Format = DateTimePickerFormat.Custom;
					ctrl.CustomFormat = DateTimeFormatInfo.CurrentInfo.ShortDatePattern + " " +
										DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
				}
				ctrl.Value = dt;
			}

			return ctrl;
		}

		protected virtual Control CreateBooleanPanel(ReportParameterInfo param)
		{
			var ctrl = new Panel();
			ctrl.AutoSize = true;
			ctrl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			var falseButton = new RadioButton();
			falseButton.Text = "False";
			falseButton.Tag = param;
			var trueButton = new RadioButton();
			trueButton.Text = "True";
			trueButton.Tag = param;
			// Only the True button is wired. Radio buttons in one panel exclude each other, so
			// choosing False unchecks True and the handler writes "False".
			trueButton.CheckedChanged += trueButton_CheckedChanged;
			trueButton.Disposed += trueButton_Disposed;

			if (param.Values.Count > 0)
			{
				// The handler is already attached, so a true default is written back right away. A
				// false default leaves both buttons unchecked and writes nothing.
				trueButton.Checked = (bool)Convert.ChangeType(param.Values[0], typeof(bool));
			}

			ctrl.Controls.AddRange(new Control[] { trueButton, falseButton });
			trueButton.Location = new Point(2, 2);
			falseButton.Location = new Point(trueButton.Right + 10, 2);
			ctrl.Size = new Size(4 + falseButton.Right, 4 + trueButton.Height);
			return ctrl;
		}

		protected virtual Control CreateComboBox(ReportParameterInfo param, ValidValues queryValues)
		{
			var ctrl = new ComboBox();
			ctrl.Items.AddRange(queryValues.ToArray());
			ctrl.DisplayMember = "Label";
			ctrl.DropDownStyle = ComboBoxStyle.DropDown;
			ctrl.Tag = param;

			// Defaults are applied and the handler is called directly before SelectedValueChanged
			// is subscribed, so the initial selection is written through the direct call only.
			if (param.Values.Count > 0)
			{
				foreach (ValidValue item in queryValues)
				{
					if (item.Value == param.Values[0])
					{
						ctrl.SelectedItem = item;
						comboBox_SelectedValueChanged(ctrl, EventArgs.Empty);
					}
				}
			}
			else
			{
				// With no default the first value is selected; an empty list gives null, which the
				// handler ignores.
				ctrl.SelectedItem = queryValues.FirstOrDefault();
				comboBox_SelectedValueChanged(ctrl, EventArgs.Empty);
			}

			ctrl.SelectedValueChanged += comboBox_SelectedValueChanged;
			return ctrl;
		}

		protected virtual Control CreateCheckedListBox(ReportParameterInfo param, ValidValues queryValues)
		{
			var ctrl = new CheckedListBox();
			// Index 0 holds the plain string "Select All", so real choices start at index 1, which
			// checkedListBox_ItemCheck relies on.
			ctrl.Items.Add("Select All");
			ctrl.Items.AddRange(queryValues.ToArray());
			ctrl.DisplayMember = "Label";
			ctrl.Tag = param;
			ctrl.CheckOnClick = true;

			// Defaults are checked before ItemCheck is wired, so they are not written back at
			// creation.
			if (param.Values.Count > 0)
			{
				//if there is a default value list provided check all the values that have a match in the item list
				foreach (ValidValue item in ctrl.Items.OfType<ValidValue>().ToList())
				{
					if (param.Values.Contains(item.Value))
					{
						ctrl.SetItemChecked(ctrl.Items.IndexOf(item), true);
					}
				}
			}

			ctrl.ItemCheck += checkedListBox_ItemCheck;

			return ctrl;
		}

		protected virtual Label CreatePrompt(ReportParameterInfo param)
		{
			var ctrl = new Label();
			ctrl.Text = param.Prompt;
			ctrl.TextAlign = ContentAlignment.TopLeft;
			ctrl.Dock = DockStyle.Top;
			return ctrl;
		}

		#region Event Functions

		/// <summary>
		/// Opens a five-line text box under the combo box, one value per line, for editing a
		/// multi-value parameter that has no choice list. Current values are read fresh from the
		/// report by name; if that lookup throws, the values stored in Tag are used.
		/// </summary>
		private void comboBox_DropDown(object sender, EventArgs e)
		{
			var cb = sender as ComboBox;
			var tb = new TextBox();
			try
			{
				tb.Lines = this.Report.GetParameters().First(p => p.Name == (cb.Tag as ReportParameterInfo).Name).Values.ToArray();
			}
			catch
			{
				tb.Lines = (cb.Tag as ReportParameterInfo).Values.ToArray();
			}
			tb.Tag = cb;
			tb.Multiline = true;
			tb.WordWrap = false;
			tb.Width = cb.Width;
			tb.Height = (tb.Font.Height + 2) * 5;
			tb.ScrollBars = ScrollBars.Vertical;
			// Converts the combo's bottom-left corner from its panel's coordinates to this
			// control's, because the text box is added to this control, not to the panel.
			tb.Location = this.PointToClient(cb.Parent.PointToScreen(new Point(cb.Left, cb.Bottom)));
			tb.LostFocus += tb_LostFocus;
			tb.KeyDown += tb_KeyDown;
			this.Controls.Add(tb);
			tb.BringToFront();
			tb.Focus();
		}

		private void tb_KeyDown(object sender, KeyEventArgs e)
		{
			// Shift+Enter moves focus back to the combo box, which makes tb_LostFocus commit the
			// edit.
			if (e.Shift && e.KeyCode == Keys.Return)
			{
				(((TextBox)sender).Tag as ComboBox).Focus();
			}
		}

		/// <summary>
		/// Commits the lines as the parameter's values. Blank lines are dropped, the text box is
		/// removed and disposed, and the combo's single item becomes the joined text. Lines "A",
		/// "", "B" set values A and B and show "A, B".
		/// </summary>
		private void tb_LostFocus(object sender, EventArgs e)
		{
			var tb = sender as TextBox;
			var cb = tb.Tag as ComboBox;
			var param = cb.Tag as ReportParameterInfo;
			List<string> values = new List<string>(tb.Lines);
			values.RemoveAll(value => value == "");
			this.Report.SetParameters(new ReportParameter(param.Name, values.ToArray()));
			tb.Parent.Controls.Remove(tb);

			tb.Dispose();
			ParameterUpdated(param);
			string s = string.Join(", ", values.ToArray());
			cb.Items.Clear();
			cb.Items.Add(s);
			cb.SelectedIndex = 0;
		}

		/// <summary>
		/// ItemCheck fires before the check state changes, so CheckedItems still holds the old set
		/// and the clicked item is added or removed by hand. The handler detaches itself while it
		/// checks other items, so those changes don't re-enter it, and reattaches in finally.
		/// </summary>
		private void checkedListBox_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			var cbl = sender as CheckedListBox;
			try
			{
				cbl.ItemCheck -= checkedListBox_ItemCheck;
				var param = cbl.Tag as ReportParameterInfo;
				List<object> checkedItems = cbl.CheckedItems.Cast<object>().ToList();

				// Select All applies its new state to every item from index 1 on. The result is
				// then re-read from CheckedItems, keeping only ValidValue entries, which drops the
				// Select All string.
				if (e.Index == 0) //select all handling
				{
					//this is the select all option
					cbl.BeginUpdate();
					for (int i = 1; i < cbl.Items.Count; i++)
					{
						cbl.SetItemChecked(i, e.NewValue == CheckState.Checked);
					}
					cbl.EndUpdate();
					checkedItems = cbl.CheckedItems.OfType<ValidValue>().Cast<object>().ToList();
				}
				else
				{
					if (e.NewValue == CheckState.Checked)
					{
						checkedItems.Add(cbl.Items[e.Index]);
					}
					else
					{
						checkedItems.Remove(cbl.Items[e.Index]);
						//turn off the "select all" checkbox
						cbl.BeginUpdate();
						cbl.SetItemChecked(0, false);
						cbl.EndUpdate();
					}
				}

				// Only ValidValue entries contribute: with A checked and B just checked, the
				// report receives A and B.
				List<string> values = new List<string>();
				foreach (var item in checkedItems.OfType<ValidValue>())
				{
					values.Add(item.Value);
				}

				this.Report.SetParameters(new ReportParameter(param.Name, values.ToArray()));
				ParameterUpdated(param);
			}
			finally
			{
				cbl.ItemCheck += checkedListBox_ItemCheck;
			}
		}

		private void comboBox_SelectedValueChanged(object sender, EventArgs e)
		{
			// Typed text or an empty selection is not a ValidValue, so nothing is written.
			if (!((sender as ComboBox).SelectedItem is ValidValue)) return;

			var param = (sender as Control).Tag as ReportParameterInfo;
			if (param.ValidValues != null)
			{
				Report.SetParameters(
					new ReportParameter(param.Name, ((ValidValue)(sender as ComboBox).SelectedItem).Value));
			}
			else
			{
				this.Report.SetParameters(new ReportParameter(param.Name,
					((ValidValue)(sender as ComboBox).SelectedItem).Value));
			}
			ParameterUpdated(param);
		}

		private void textBox_TextChanged(object sender, EventArgs e)
		{
			var param = (sender as Control).Tag as ReportParameterInfo;
			this.Report.SetParameters(new ReportParameter(param.Name, (sender as TextBox).Text));
			ParameterUpdated(param);
		}

		private void textBox_Disposed(object sender, EventArgs e)
		{
			((TextBox)sender).Validated -= textBox_TextChanged;
		}

		private void datePicker_ValueChanged(object sender, EventArgs e)
		{
			var param = (sender as Control).Tag as ReportParameterInfo;
			this.Report.SetParameters(new ReportParameter(param.Name, (sender as DateTimePicker).Value.ToString()));
			ParameterUpdated(param);
		}

		private void datePicker_Disposed(object sender, EventArgs e)
		{
			((DateTimePicker)sender).Validated -= datePicker_ValueChanged;
		}

		private void trueButton_CheckedChanged(object sender, EventArgs e)
		{
			var param = (sender as Control).Tag as ReportParameterInfo;
			this.Report.SetParameters(new ReportParameter(param.Name,
				(sender as RadioButton).Checked.ToString()));
			ParameterUpdated(param);
		}

		private void trueButton_Disposed(object sender, EventArgs e)
		{
			((RadioButton)sender).CheckedChanged -= trueButton_CheckedChanged;
		}

		/// <summary>
		/// Acts only when the parameter has dependents. It refreshes the owner's data sources,
		/// reloads each dependent's combo box and swaps the edited control's Tag before raising
		/// OnParametersUpdated. Any exception is swallowed and skips the remaining steps.
		/// </summary>
		private void ParameterUpdated(ReportParameterInfo param)
		{
			try
			{
				if (param.Dependents.Any())
				{
					if (Owner != null)
						Owner.RefreshDataSources();

					foreach (ReportParameterInfo dependentParam in param.Dependents)
					{
						UpdateParamControl(dependentParam, this);
					}

					var refreshedParam = Report.GetParameters()[param.Name];

					var ctrl = FindParamControl(param, this);
					if (ctrl != null)
					{
						// The fresh ReportParameterInfo replaces Tag, so its Dependents are current.
						ctrl.Tag = refreshedParam;
						ParametersUpdated();
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Only combo boxes are refreshed. Items are replaced with the owner's query values when
		/// there are any. The item whose Value equals the parameter's first value is then selected,
		/// or null if none matches. Other control kinds and exceptions are ignored.
		/// </summary>
		private void UpdateParamControl(ReportParameterInfo param, Control parentControl)
		{
			var cb = FindParamControl(param, parentControl) as ComboBox;

			if (cb == null) return;

			try
			{
				ValidValues queryValues = null;
				if (Owner != null)
					queryValues = Owner.GetParameterQueryValues(param);

				if (queryValues != null)
				{
					cb.Items.Clear();
					cb.Items.AddRange(queryValues.ToArray());
					cb.DisplayMember = "Label";
				}

				if (param.Values.Count > 0)
				{
					cb.SelectedItem = cb.Items.OfType<ValidValue>().FirstOrDefault(v => v.Value == param.Values[0]);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Depth-first search that returns the first control whose Tag has the parameter's name.
		/// For a Boolean parameter that is the True button, which is added before False.
		/// </summary>
		private Control FindParamControl(ReportParameterInfo param, Control parentControl)
		{
			foreach (Control c in parentControl.Controls)
			{
				// Matched by name: each GetParameters call gives new ReportParameterInfo instances.
				if ((c.Tag as ReportParameterInfo)?.Name == param.Name)
				{
					return c;
				}

				//iterate over the children of the tempory panel we add to the UI
				foreach (Control childControl in c.Controls)
				{
					Control found = FindParamControl(param, childControl);
					if (found != null)
						return found;
				}
			}

			return null;
		}

		private void button_Apply_Click(object sender, EventArgs e)
		{
			ParametersUpdated();
		}
		private void button_Clear_Click(object sender, EventArgs e)
		{
			foreach (ReportParameterInfo p in this.Report.GetParameters())
			{
			}

			ParametersUpdated();
		}

		public event EventHandler OnParametersUpdated;
		/// <summary>
		/// The event's sender is the LocalReport, not this control.
		/// </summary>
		private void ParametersUpdated()
		{
			this.OnParametersUpdated?.Invoke(this.Report, EventArgs.Empty);
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The Apply button is added to this control itself rather than to panel1, and ahead of it,
		/// so it draws in front of the header panel. The Delete button inside panel1 starts hidden.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(RDLParameterPrompt));
			this.button_Apply = new Button();
			this.button_Clear = new Button();
			this.layoutPanel = new TableLayoutPanel();
			this.panel1 = new Panel();
			this.panel1.SuspendLayout();
			this.SuspendLayout();

			// button_Apply
			this.button_Apply.Image = (Image)resources.GetObject("button_Apply.Image");
			this.button_Apply.Location = new Point(3, 2);
			this.button_Apply.Name = "button_Apply";
			this.button_Apply.Size = new Size(89, 27);
			this.button_Apply.TabIndex = 0;
			this.button_Apply.Text = "Apply";
			this.button_Apply.TextImageRelation = TextImageRelation.ImageBeforeText;
			this.button_Apply.UseVisualStyleBackColor = true;
			this.button_Apply.Click += button_Apply_Click;

			// button_Clear
			this.button_Clear.Image = (Image)resources.GetObject("button_Clear.Image");
			this.button_Clear.Location = new Point(98, 2);
			this.button_Clear.Name = "button_Clear";
			this.button_Clear.Size = new Size(89, 27);
			this.button_Clear.TabIndex = 1;
			this.button_Clear.Text = "Delete";
			this.button_Clear.TextImageRelation = TextImageRelation.ImageBeforeText;
			this.button_Clear.UseVisualStyleBackColor = true;
			this.button_Clear.Visible = false;
			this.button_Clear.Click += button_Clear_Click;

			// layoutPanel
			this.layoutPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.layoutPanel.AutoScroll = true;
			this.layoutPanel.BackColor = Color.Transparent;
			this.layoutPanel.ColumnCount = 1;
			this.layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.layoutPanel.Location = new Point(0, 37);
			this.layoutPanel.Name = "layoutPanel";
			this.layoutPanel.Padding = new Padding(5);
			this.layoutPanel.RowCount = 1;
			this.layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 450F));
			this.layoutPanel.Size = new Size(259, 460);
			this.layoutPanel.TabIndex = 2;

			// panel1
			this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.panel1.Controls.Add(this.button_Clear);
			this.panel1.Location = new Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(259, 31);
			this.panel1.TabIndex = 3;

			// RDLParameterPrompt
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.layoutPanel);
			this.Controls.Add(this.button_Apply);
			this.Controls.Add(this.panel1);
			this.MaximumSize = new Size(400, 32767);
			this.Name = "RDLParameterPrompt";
			this.Size = new Size(259, 497);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
