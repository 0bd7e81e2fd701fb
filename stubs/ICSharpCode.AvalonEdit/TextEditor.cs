// Stand-in for ICSharpCode.AvalonEdit's TextEditor, TextArea and TextDocument (outside code, not
// served here): a plain text box over a document whose text, change events and replacements work;
// syntax colouring, line numbers and folding markers are not drawn.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit.Editing")]

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// The editor: its content is the text area, which edits <see cref="Document"/>.
    /// </summary>
    public class TextEditor : ContentControl
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register(nameof(Document), typeof(TextDocument), typeof(TextEditor),
                new FrameworkPropertyMetadata(null, (d, e) => ((TextEditor)d).TextArea.Document = (TextDocument)e.NewValue));

        public static readonly DependencyProperty SyntaxHighlightingProperty =
            DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor));

        public static readonly DependencyProperty ShowLineNumbersProperty =
            DependencyProperty.Register(nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor));

        public TextEditor()
        {
            TextArea = new TextArea();
            Content = TextArea;
            Document = new TextDocument();
        }

        public TextArea TextArea { get; }

        public TextDocument Document
        {
            get { return (TextDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        public string Text
        {
            get { return Document?.Text ?? string.Empty; }
            set { if (Document != null) Document.Text = value; }
        }

        public IHighlightingDefinition SyntaxHighlighting
        {
            get { return (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); }
            set { SetValue(SyntaxHighlightingProperty, value); }
        }

        public bool ShowLineNumbers
        {
            get { return (bool)GetValue(ShowLineNumbersProperty); }
            set { SetValue(ShowLineNumbersProperty, value); }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>
    /// The editing surface: a multi-line text box kept in step with its document both ways.
    /// </summary>
    public class TextArea : TextBox
    {
        private TextDocument _document;
        private bool _syncing;

        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            TextChanged += (s, e) =>
            {
                if (_syncing || _document == null) return;
                _syncing = true;
                _document.Text = Text;
                _syncing = false;
            };
        }

        public TextDocument Document
        {
            get { return _document; }
            set
            {
                if (_document != null) _document.TextChanged -= DocumentTextChanged;
                _document = value;
                if (_document != null) _document.TextChanged += DocumentTextChanged;
                DocumentTextChanged(this, EventArgs.Empty);
            }
        }

        private void DocumentTextChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            _syncing = true;
            Text = _document?.Text ?? string.Empty;
            _syncing = false;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// A run of text by its offset and length.
    /// </summary>
    public interface ISegment
    {
        int Offset { get; }

        int Length { get; }

        int EndOffset { get; }
    }

    /// <summary>
    /// A piece of text.
    /// </summary>
    public interface ITextSource
    {
        string Text { get; }
    }

    internal sealed class StringTextSource : ITextSource
    {
        public StringTextSource(string text)
        {
            Text = text ?? string.Empty;
        }

        public string Text { get; }
    }

    /// <summary>
    /// What one change replaced: the removed and the inserted text at an offset.
    /// </summary>
    public class DocumentChangeEventArgs : EventArgs
    {
        public DocumentChangeEventArgs(int offset, string removedText, string insertedText)
        {
            Offset = offset;
            RemovedText = new StringTextSource(removedText);
            InsertedText = new StringTextSource(insertedText);
        }

        public int Offset { get; }

        public ITextSource RemovedText { get; }

        public ITextSource InsertedText { get; }
    }

    /// <summary>
    /// The text being edited. Each change raises Changed (what was replaced) and then TextChanged.
    /// </summary>
    public class TextDocument : ITextSource
    {
        private string _text = string.Empty;

        public TextDocument()
        {
        }

        public TextDocument(string initialText)
        {
            _text = initialText ?? string.Empty;
        }

        public event EventHandler<DocumentChangeEventArgs> Changed;

        public event EventHandler TextChanged;

        public string Text
        {
            get { return _text; }
            set { Replace(0, _text.Length, value ?? string.Empty); }
        }

        public int TextLength => _text.Length;

        public void Replace(ISegment segment, string text)
        {
            Replace(segment.Offset, segment.Length, text);
        }

        public void Replace(int offset, int length, string text)
        {
            text = text ?? string.Empty;
            var removed = _text.Substring(offset, length);
            if (removed == text) return;
            _text = _text.Substring(0, offset) + text + _text.Substring(offset + length);
            Changed?.Invoke(this, new DocumentChangeEventArgs(offset, removed, text));
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>
    /// A highlighting by name (e.g. "XML"); the stand-in keeps the name and colours nothing.
    /// </summary>
    [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    internal sealed class NamedHighlightingDefinition : IHighlightingDefinition
    {
        public NamedHighlightingDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Lets XAML name a highlighting by its name.
    /// </summary>
    public sealed class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string name ? new NamedHighlightingDefinition(name) : base.ConvertFrom(context, culture, value);
        }
    }
}
