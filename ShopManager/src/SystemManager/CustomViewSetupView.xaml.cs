using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ALRATRA.Logging;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Win32;
using ShopManager.System_Manager.Documents.CustomViews;

namespace SystemManager
{
    public partial class EditCustomViewView
    {
        private FoldingManager foldingManager;

        private XmlFoldingStrategy foldingStrategy;

        private BindingErrorListener bindingListener;

        private CompletionWindow completionWindow;

        public EditCustomViewView()
        {
            InitializeComponent();
            // The editor starts hidden: its document and pane are detached here and only
            // re-attached when the view model raises ShowEditor with true, so the preview pane
            // fills the layout until then.
            EditorPane.Children.Remove(EditorDocument);
            LayoutPanel.Children.Remove(EditorPane);
        }

        private void LoadXamlPreview(object sender, EventArgs e)
        {
            CustomViewSetupViewModel vm = DataContext as CustomViewSetupViewModel;

            if (!string.IsNullOrEmpty(vm?.XamlString))
            {
                try
                {
                    if (vm.XamlString.StartsWith("<DataTemplate"))
                    {
                        // Fix The unresolved type "" (assembly="") for the member "_UnknownDirective_" error
                        ParserContext parserContext = new ParserContext();
                        // An empty type mapper plus explicit default and "x" namespace entries
                        // give the parser the presentation and XAML namespaces, so a bare
                        // DataTemplate string can be parsed without declaring xmlns itself.
                        parserContext.XamlTypeMapper = new XamlTypeMapper(new string[0]);
                        parserContext.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                        parserContext.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

                        if (XamlReader.Parse(vm.XamlString, parserContext) is DataTemplate dataTemplate)
                        {
                            XamlPreviewArea.Children.Clear();
                            // A DataTemplate cannot be shown directly; it is hosted as the
                            // ContentTemplate of an otherwise empty ContentControl.
                            XamlPreviewArea.Children.Add(new ContentControl() { ContentTemplate = dataTemplate });
                        }
                    }
                    else
                    {
                        // try to find binding errors
                        vm.XamlBindingErrors.Clear();
                        // Only one listener is kept per preview load; the previous one is removed
                        // first so binding errors are not reported twice to the view model.
                        if (bindingListener != null)
                        {
                            PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingListener);
                        }

                        bindingListener = new BindingErrorListener
                                              {
                                                  Filter = new EventTypeFilter(SourceLevels.All), 
                                                  logAction = m => vm.XamlBindingErrors.Add(m),
                                              };
                        // The listener must be registered before parsing, because binding errors
                        // are traced while the parsed control is built and bound.
                        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingListener);

                        if (XamlReader.Parse(vm.XamlString) is UserControl userControl)
                        {
                            // The removal is tied to the control's lifetime so the static trace
                            // source does not keep the listener once the preview is replaced or
                            // closed.
                            BindingErrorListener controlListener = bindingListener;
                            userControl.Unloaded += (o, args) =>
                                {
                                    PresentationTraceSources.DataBindingSource.Listeners.Remove(controlListener);
                                };
                            XamlPreviewArea.Children.Clear();
                            XamlPreviewArea.Children.Add(userControl);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogError("Error parsing xaml.");
                    Logger.LogException(exception);
                    // On a parse failure the listener added above is removed, since no control
                    // exists whose Unloaded would remove it.
                    if (bindingListener != null)
                    {
                        PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingListener);
                    }

                    XamlPreviewArea.Children.Clear();
                    XamlPreviewArea.Children.Add(
                        new TextBlock()
                            {
                                Text = $"Unable to parse Xaml string.\n\n{exception}", 
                                TextWrapping = TextWrapping.Wrap
                            });
                }
            }
        }

        /// <summary>
        /// Handlers are added on every DataContext change and never removed, so a view model that
        /// is set again gets a second subscription.
        /// </summary>
        private void EditCustomViewView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is CustomViewSetupViewModel vm))
            {
                return;
            }

            // The view model drives the view through these events: UpdateXamlPreview re-parses the
            // markup, ShowEditor toggles the editor pane.
            vm.UpdateXamlPreview += LoadXamlPreview;
            vm.ShowEditor += ShowEditor;
        }

        private void ShowEditor(object sender, bool e)
        {
            // The pane is re-inserted at index 0 so the editor always sits to the left of the
            // preview.
            if (e && !EditorPane.Children.Contains(EditorDocument))
            {
                EditorPane.Children.Insert(0, EditorDocument);
                if (!LayoutPanel.Children.Contains(EditorPane))
                {
                    LayoutPanel.Children.Insert(0, EditorPane);
                }

                DocumentManager.ActiveContent = EditorDocument;
            }
            else
            {
                // Any false request, or a true request while the editor is already shown, detaches
                // the editor; the second case therefore hides a visible editor.
                EditorPane.Children.Remove(EditorDocument);
                LayoutPanel.Children.Remove(EditorPane);
            }
        }

        private void TextEditor_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextEditor textEditor) || textEditor.Document == null)
            {
                return;
            }

            // Detaching first keeps handlers from stacking when the editor is loaded again, for
            // example after the docking layout moves it.
            textEditor.Document.TextChanged -= DocumentOnTextChanged;

            textEditor.Document.Changed -= DocumentOnChanged;

            textEditor.Document.TextChanged += DocumentOnTextChanged;
            textEditor.Document.Changed += DocumentOnChanged;

            // A previous folding manager is uninstalled before installing a new one, since each
            // install adds its own margin and generator to the text area.
            if (foldingManager != null)
            {
                FoldingManager.Uninstall(foldingManager);
                foldingManager = null;
            }

            foldingManager = FoldingManager.Install(textEditor.TextArea);
            foldingStrategy = new XmlFoldingStrategy();
            // Foldings are computed up front only when there is text; later updates come from the
            // document change handlers.
            if (!string.IsNullOrEmpty(textEditor.Document.Text))
            {
                foldingStrategy.UpdateFoldings(foldingManager, textEditor.Document);
            }

            SearchPanel.Install(textEditor);
        }

        private void textEditor_TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextEditor textEditor))
            {
                return;
            }

            // These two handlers are not wired in the shown markup, so completion only runs if
            // they are attached elsewhere.
            if (e.Text == ".")
            {
                // open code completion after the user has pressed dot:
                this.completionWindow = new CompletionWindow(textEditor.TextArea);

                // provide AvalonEdit with the data:
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("Item1"));
                data.Add(new MyCompletionData("Item2"));
                data.Add(new MyCompletionData("Item3"));

                this.completionWindow.Show();
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
            }
        }

        private void textEditor_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && this.completionWindow != null)
            {
                // Typing any non-alphanumeric character, such as a space or "<", commits the
                // selected completion before the character is inserted.
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    this.completionWindow.CompletionList.RequestInsertion(e);
                }
            }
        }

        private void DocumentOnTextChanged(object sender, EventArgs e)
        {
            this.foldingStrategy.UpdateFoldings(this.foldingManager, sender as TextDocument);
        }

        /// <summary>
        /// Changes that add or remove a "&gt;" can open or close an element, so the foldings are
        /// rebuilt; other edits rely on the TextChanged handler.
        /// </summary>
        private void DocumentOnChanged(object sender, DocumentChangeEventArgs e)
        {
            if (e.InsertedText.Text.Contains(">") || e.RemovedText.Text.Contains(">"))
            {
                this.foldingStrategy.UpdateFoldings(this.foldingManager, sender as TextDocument);
            }
        }

        private void TextEditor_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextEditor textEditor))
            {
                return;
            }

            if (textEditor.Document != null)
            {
                textEditor.Document.TextChanged -= DocumentOnTextChanged;
                textEditor.Document.Changed -= DocumentOnChanged;
            }

            // The field is left set after uninstalling; a later Loaded uninstalls it again before
            // installing a fresh manager.
            if (foldingManager != null)
            {
                FoldingManager.Uninstall(foldingManager);
            }
        }

        private void CreateSnapshot(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
                                                {
                                                    DefaultExt = ".png", 
                                                    Filter = "PNG|*.png", 
                                                    FilterIndex = 0, 
                                                    FileName = (this.DataContext as CustomViewSetupViewModel)?.SelectedView?.Name ?? string.Empty, 
                                                };
            if (saveFileDialog.ShowDialog() == true)
            {
                // The adorner layer is rendered on top of the grid so adorners, such as validation
                // marks, appear in the snapshot.
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(XamlPreviewArea);

                Grid gridPreview = XamlPreviewArea;

                // The bitmap size is the grid's ActualWidth and ActualHeight truncated to whole
                // pixels at 96 DPI, e.g. 800.6 x 600.2 gives 800 x 600; a zero size cannot form a
                // bitmap.
                RenderTargetBitmap bmp = new RenderTargetBitmap(
                    (int)gridPreview.ActualWidth, 
                    (int)gridPreview.ActualHeight, 
                    96, 
                    96, 
                    PixelFormats.Default);
                bmp.Render(gridPreview); // render the grid
                bmp.Render(layer);

                // File.OpenWrite does not truncate, so overwriting a larger existing file leaves
                // its old trailing bytes after the new image.
                using (FileStream stream = File.OpenWrite(saveFileDialog.FileName))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bmp) } };
                    encoder.Save(stream);
                }
            }
        }

        private void EditCustomViewView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Every BindingErrorListener on the process-wide trace source is removed, including
            // ones added by other instances of this view.
            var listeners = PresentationTraceSources.DataBindingSource.Listeners.OfType<BindingErrorListener>().ToList();
            foreach (BindingErrorListener listener in listeners)
            {
                PresentationTraceSources.DataBindingSource.Listeners.Remove(listener);
            }
        }
    }

    public class MyCompletionData : ICompletionData
    {
        public MyCompletionData(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Gets an image that illustrates the proposed completion.
        /// </summary>
        /// <value>May return null if the completion does not have an image.</value>
        public ImageSource Image => null;

        /// <summary>
        /// Gets the text that is used for filtering the list and the text that is inserted in the document.
        /// </summary>
        /// <value>Must not contain null, can be empty. If the text is "", the CompletionWindow will close on enter.
        /// When inserting a space, the side-effect "CompletionWindow filtering closes when pressing space" can be avoided
        /// by writing a space to the output; i.e. "Text = someText + ' '", but this will result in a space being written
        /// at the text insertion position even when the user did not intend to use the completion.</value>
        public string Text { get; private set; }

        /// <summary>
        /// Gets the content that should be displayed in the completion list.
        /// </summary>
        /// <value>May return a UI object or a string (in which case ToString() is displayed).
        /// Should never return null: return String.Empty instead!</value>
        public object Content => this.Text;

        /// <summary>
        /// Gets the description that should be displayed in the completion list's help window.
        /// </summary>
        /// <value>May return null.
        /// Description must be UI object and return null instead of calling ToString().</value>
        public object Description => "Description for " + this.Text;

        /// <summary>
        /// Gets the priority of this completion item.
        /// Controls the ordering of the completion entries in the auto-completion window.
        /// </summary>
        /// <value>The priority value.</value>
        public double Priority { get; }

        /// <summary>
        /// Perform the completion.
        /// </summary>
        /// <param name="textArea">The text area in which to perform the completion.</param>
        /// <param name="completionSegment">The segment of the document that is used for filtering the
        /// entries shown in the completion list. Usually is equal to the segment from completion start
        /// to the caret location; but may be different when specifying an explicit completion range.
        /// This segment may be invalid, e.g. having a Length smaller than zero.</param>
        /// <param name="insertionRequestEventArgs">The event args for the event that is requesting the insertion.</param>
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            // The filtering segment, from the completion start to the caret, is replaced by the
            // item's text.
            textArea.Document.Replace(completionSegment, this.Text);
        }
    }

    /// <summary>
    /// Used to find XAML binding errors.
    /// </summary>
    public class BindingErrorListener : TraceListener
    {
        public Action<string> logAction;

        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
            // logAction must be set before the listener is added; a null action throws here on the
            // first traced line.
            logAction.Invoke(message);
        }
    }
}
