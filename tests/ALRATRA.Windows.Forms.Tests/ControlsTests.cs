using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ALRATRA.Windows.Forms.Tests
{
    /// <summary>
    /// Drives the controls on a shown form; they run under Mono with a display (Xvfb).
    /// </summary>
    public class ControlsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own form, disposed in
        /// Dispose.
        /// </summary>
        private readonly Form _form = new Form();

        public void Dispose()
        {
            _form.Dispose();
        }

        /// <summary>
        /// Adding the control to a shown form gives it a handle and a binding context, which
        /// bindings and validation need.
        /// </summary>
        private T Show<T>(T control) where T : Control
        {
            _form.Controls.Add(control);
            _form.Show();
            return control;
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Single makes a name found twice or not at all fail the test.
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// PropertyChanged lets a binding with OnPropertyChanged pass model changes to the picker.
        /// </summary>
        private class LabelModel : INotifyPropertyChanged
        {
            private Color _backgroundColor = Color.White;

            public Color BackgroundColor
            {
                get { return _backgroundColor; }
                set { _backgroundColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColor))); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        [Fact]
        public void The_connection_string_builder_follows_its_fields()
        {
            var builder = Show(new SqlConnectStringBuilderControl(@"Data Source=SHOP\SQL;Initial Catalog=Wheels;Integrated Security=True"));
            var sb = new SqlConnectionStringBuilder(builder.SqlConnectString);
            Assert.Equal(@"SHOP\SQL", sb.DataSource);
            Assert.Equal("Wheels", sb.InitialCatalog);
            Assert.True(sb.IntegratedSecurity);

            var database = Find<GroupBox>(builder, "groupBox_ConnectToDatabase");
            var user = Find<TextBox>(builder, "textBox_SqlUsername");
            // SQL authentication enables the user fields. The database group stays disabled until
            // both a username and a password are filled.
            Find<RadioButton>(builder, "radioButton_UseSqlServerAuthentication").Checked = true;
            Assert.True(user.Enabled);
            Assert.False(database.Enabled);
            user.Text = "shop";
            Find<TextBox>(builder, "textBox_SqlPassword").Text = "secret";
            Assert.True(database.Enabled);

            sb = new SqlConnectionStringBuilder(builder.SqlConnectString);
            Assert.False(sb.IntegratedSecurity);
            Assert.Equal("shop", sb.UserID);
            Assert.Equal("secret", sb.Password);

            // A string the builder refuses leaves the fields as they were.
            builder.SetConnectString("no such = thing = here");
            Assert.Equal("shop", new SqlConnectionStringBuilder(builder.SqlConnectString).UserID);
        }

        [Fact]
        public void The_sql_editor_reports_a_failed_connection_in_its_messages()
        {
            // Nothing listens on port 1 of the loopback, and the 1 s timeout makes the failure
            // quick.
            using (var editor = new SqlEditorDialog("Data Source=127.0.0.1,1;Initial Catalog=Wheels;Integrated Security=False;User ID=shop;Password=shop;Connect Timeout=1"))
            {
                editor.Show();
                Find<TextBox>(editor, "textBox_SqlCommand").Text = "SELECT 1";
                Find<Button>(editor, "button_Execute").PerformClick();
                Assert.Contains("Database connection failed!", Find<RichTextBox>(editor, "richTextBox_Results").Text);
            }
        }

        [Fact]
        public void A_picker_takes_typed_values_and_updates_its_binding()
        {
            var picker = Show(new ColorPicker());
            var label = new LabelModel { BackgroundColor = Color.Red };
            var changes = 0;
            picker.ValueChanged += (s, e) => changes++;
            // The binding applies Red, which counts as the first change; White stands in for a
            // null value.
            picker.DataBindings.Add("Value", label, "BackgroundColor", false, DataSourceUpdateMode.OnPropertyChanged, Color.White);
            Assert.Equal(Color.Red, picker.Value);
            Assert.Equal("Red", picker.Text);

            TextBox text = picker.Controls.OfType<TextBox>().Single();
            text.Text = "Blue";
            picker.ValidateChildren();
            Assert.Equal(Color.Blue, picker.Value);
            Assert.Equal(Color.Blue, label.BackgroundColor);
            // Two changes: Red from the binding and Blue from the typed text.
            Assert.Equal(2, changes);

            // Text that names no colour gives way to the value's own text.
            text.Text = "Bleu!";
            picker.ValidateChildren();
            Assert.Equal("Blue", picker.Text);
            // Text that names no colour raises no ValueChanged.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void The_spinner_steps_a_combo_box_and_a_number()
        {
            var combo = new ComboBox();
            combo.Items.AddRange(new object[] { "A", "B", "C" });
            combo.SelectedIndex = 1;
            var spinner = Show(new UpDownSpinner { Control = combo });
            Button up = Find<Button>(spinner, "button_Up");
            Button down = Find<Button>(spinner, "button_Down");

            // Up lowers the index and stops at 0: from 1, two clicks give 0. Down stops at the
            // last item: from 0, three clicks give 2.
            up.PerformClick();
            up.PerformClick();
            Assert.Equal(0, combo.SelectedIndex);
            down.PerformClick();
            down.PerformClick();
            down.PerformClick();
            Assert.Equal(2, combo.SelectedIndex);

            var number = new TextBox { Text = "41" };
            spinner.Control = number;
            up.PerformClick();
            // A number steps by one: 41 becomes 42. Text that is not a number becomes "0" on a
            // step.
            Assert.Equal("42", number.Text);
            number.Text = "n/a";
            down.PerformClick();
            Assert.Equal("0", number.Text);
        }

        [Fact]
        public void The_radio_panel_selects_colours_and_clears()
        {
            // With PassFail, tag 0 shows Lime and tag 2 shows Red; unchecked buttons show
            // ControlLight.
            var panel = new RadioPanel { ValueType = RadioPanelValueType.PassFail };
            var buttons = new[] { "-1", "0", "1", "2" }.Select(tag => new RadioPanelButton { Tag = tag, Text = tag }).ToArray();
            panel.Controls.AddRange(buttons);
            Show(panel);
            var seen = new List<Tuple<int?, int?>>();
            panel.SelectedChanged += (s, e) => seen.Add(Tuple.Create(panel.Selected, panel.PreviousValue));

            panel.Selected = 0;
            Assert.True(buttons[1].Checked);
            Assert.Equal(Color.Lime, buttons[1].BackColor);

            buttons[3].PerformClick();
            Assert.Equal(2, panel.Selected);
            Assert.Equal(Color.Red, buttons[3].BackColor);
            Assert.Equal(SystemColors.ControlLight, buttons[1].BackColor);

            // A second click on the checked button clears the selection.
            buttons[3].PerformClick();
            Assert.Null(panel.Selected);
            // A cleared selection checks the button tagged "-1".
            Assert.True(buttons[0].Checked);
            Assert.Equal(2, panel.PreviousValue);
            // Each event records (Selected, PreviousValue): 0 from null, 2 from 0, then null from
            // 2.
            Assert.Equal(new[] { Tuple.Create((int?)0, (int?)null), Tuple.Create((int?)2, (int?)0), Tuple.Create((int?)null, (int?)2) }, seen);
        }
    }
}
