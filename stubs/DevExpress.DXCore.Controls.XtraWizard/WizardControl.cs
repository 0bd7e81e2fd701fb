// Stand-in for DevExpress's XtraWizard WizardControl (DevExpress.DXCore.Controls.XtraWizard), which
// can't be had here. A small working wizard with only the members that 001's DefineBarcodePattern
// uses: it shows one page at a time with Back, Next (Finish on the last page) and Cancel buttons,
// and raises SelectedPageChanging before each move, which may cancel the move or send it to
// another page.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.DXCore.Controls.XtraWizard
{
    public enum Direction
    {
        Forward,
        Backward
    }

    public delegate void WizardPageChangingEventHandler(object sender, WizardPageChangingEventArgs e);

    public class WizardPageChangingEventArgs : CancelEventArgs
    {
        public WizardPageChangingEventArgs(BaseWizardPage prevPage, BaseWizardPage page, Direction direction)
        {
            PrevPage = prevPage;
            Page = page;
            Direction = direction;
        }

        public BaseWizardPage PrevPage { get; private set; }

        /// <summary>
        /// The page the wizard moves to; a handler may set another one.
        /// </summary>
        public BaseWizardPage Page { get; set; }

        public Direction Direction { get; private set; }
    }

    public class BaseWizardPage : Panel
    {
        public BaseWizardPage()
        {
            AllowBack = true;
            AllowNext = true;
            AllowCancel = true;
            Dock = DockStyle.Fill;
            Visible = false;
        }

        public bool AllowBack { get; set; }
        public bool AllowNext { get; set; }
        public bool AllowCancel { get; set; }
    }

    public class WizardPage : BaseWizardPage
    {
        public string DescriptionText { get; set; }
    }

    public class WelcomeWizardPage : BaseWizardPage
    {
        public string IntroductionText { get; set; }
    }

    public class CompletionWizardPage : BaseWizardPage
    {
        public string FinishText { get; set; }
        public string ProceedText { get; set; }
    }

    public class WizardControl : Control, ISupportInitialize
    {
        private readonly Label _header = new Label { Dock = DockStyle.Top, Height = 48 };
        private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        private readonly Button _back = new Button { Text = "Back", AutoSize = true };
        private readonly Button _next = new Button { AutoSize = true };
        private readonly Button _cancel = new Button { Text = "Cancel", AutoSize = true };
        private BaseWizardPage _selectedPage;

        public WizardControl()
        {
            Dock = DockStyle.Fill;
            Pages = new List<BaseWizardPage>();
            _buttons.Controls.AddRange(new Control[] { _cancel, _next, _back });
            Controls.Add(_buttons);
            Controls.Add(_header);
            _back.Click += (s, e) => SelectedPageIndex--;
            _next.Click += (s, e) =>
            {
                // On the last page this stub closes the form itself. DevExpress's WizardControl
                // instead raises FinishClick, which this stub lacks, and leaves closing to the
                // handler.
                if (SelectedPageIndex < Pages.Count - 1)
                    SelectedPageIndex++;
                else
                    FindForm()?.Close();
            };
            _cancel.Click += (s, e) => CancelClick?.Invoke(this, new CancelEventArgs());
        }

        public List<BaseWizardPage> Pages { get; private set; }

        public string PreviousText
        {
            get { return _back.Text; }
            set { _back.Text = value; }
        }

        public event WizardPageChangingEventHandler SelectedPageChanging;
        public event CancelEventHandler CancelClick;

        public BaseWizardPage SelectedPage
        {
            get { return _selectedPage; }
            set
            {
                if (value == null || value == _selectedPage)
                    return;
                if (_selectedPage != null)
                {
                    Direction direction = Pages.IndexOf(value) < Pages.IndexOf(_selectedPage) ? Direction.Backward : Direction.Forward;
                    var args = new WizardPageChangingEventArgs(_selectedPage, value, direction);
                    SelectedPageChanging?.Invoke(this, args);
                    if (args.Cancel)
                        return;
                    value = args.Page;
                    _selectedPage.Visible = false;
                }
                _selectedPage = value;
                ShowSelectedPage();
            }
        }

        public int SelectedPageIndex
        {
            get { return Pages.IndexOf(_selectedPage); }
            set
            {
                if (value >= 0 && value < Pages.Count)
                    SelectedPage = Pages[value];
            }
        }

        private void ShowSelectedPage()
        {
            int index = SelectedPageIndex;
            _header.Text = _selectedPage.Text + Environment.NewLine + ((_selectedPage as WizardPage)?.DescriptionText ?? (_selectedPage as WelcomeWizardPage)?.IntroductionText ?? (_selectedPage as CompletionWizardPage)?.FinishText);
            _back.Enabled = _selectedPage.AllowBack && index > 0;
            _next.Enabled = _selectedPage.AllowNext;
            _next.Text = index == Pages.Count - 1 ? "Finish" : "Next";
            _cancel.Enabled = _selectedPage.AllowCancel;
            _selectedPage.Visible = true;
            _selectedPage.BringToFront();
        }

        /// <summary>
        /// This does nothing here. DevExpress's WizardControl holds back its setup between
        /// BeginInit and EndInit.
        /// </summary>
        public void BeginInit()
        {
        }

        /// <summary>
        /// Shows the first page once the designer code has filled Pages.
        /// </summary>
        public void EndInit()
        {
            if (_selectedPage == null && Pages.Count > 0)
                SelectedPage = Pages[0];
        }
    }
}
