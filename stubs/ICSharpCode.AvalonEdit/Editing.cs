// Stand-in for AvalonEdit's folding, search panel and code completion (outside code, not served
// here). Folding computes the XML element ranges that would fold; the search panel and the
// completion window are plain stand-ins: no folding margin or search box is drawn, and the
// completion window lists its items and inserts the chosen one.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// A foldable range of the document.
    /// </summary>
    public class NewFolding : ISegment
    {
        public NewFolding(int start, int end)
        {
            Offset = start;
            EndOffset = end;
        }

        public int Offset { get; }

        public int EndOffset { get; }

        public int Length => EndOffset - Offset;

        public string Name { get; set; }
    }

    /// <summary>
    /// Keeps the foldings of one text area.
    /// </summary>
    public class FoldingManager
    {
        private FoldingManager(TextArea textArea)
        {
            TextArea = textArea;
        }

        public TextArea TextArea { get; }

        public List<NewFolding> Foldings { get; } = new List<NewFolding>();

        public static FoldingManager Install(TextArea textArea)
        {
            return new FoldingManager(textArea);
        }

        public static void Uninstall(FoldingManager manager)
        {
            manager.Foldings.Clear();
        }

        public void UpdateFoldings(IEnumerable<NewFolding> foldings)
        {
            Foldings.Clear();
            Foldings.AddRange(foldings);
        }
    }

    /// <summary>
    /// Folds each XML element that spans more than one line, from its start tag to its end tag.
    /// </summary>
    public class XmlFoldingStrategy
    {
        private static readonly Regex Tag = new Regex(@"<(/?)([\w:.\-]+)[^>]*?(/?)>");

        public void UpdateFoldings(FoldingManager manager, TextDocument document)
        {
            if (manager == null || document == null) return;
            manager.UpdateFoldings(CreateNewFoldings(document.Text));
        }

        public static List<NewFolding> CreateNewFoldings(string text)
        {
            var foldings = new List<NewFolding>();
            var open = new Stack<Match>();
            foreach (Match m in Tag.Matches(text ?? string.Empty))
            {
                if (m.Groups[3].Value == "/") continue;
                if (m.Groups[1].Value != "/")
                {
                    open.Push(m);
                    continue;
                }
                while (open.Count > 0)
                {
                    var start = open.Pop();
                    if (start.Groups[2].Value != m.Groups[2].Value) continue;
                    if (text.IndexOf('\n', start.Index, m.Index - start.Index) >= 0)
                        foldings.Add(new NewFolding(start.Index, m.Index + m.Length) { Name = "<" + start.Groups[2].Value + ">" });
                    break;
                }
            }
            foldings.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            return foldings;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Search
{
    /// <summary>
    /// Plain stand-in: installing the search panel adds nothing to the editor.
    /// </summary>
    public class SearchPanel
    {
        public static SearchPanel Install(TextEditor editor)
        {
            return new SearchPanel();
        }
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>
    /// An entry of the completion list.
    /// </summary>
    public interface ICompletionData
    {
        ImageSource Image { get; }

        string Text { get; }

        object Content { get; }

        object Description { get; }

        double Priority { get; }

        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    /// <summary>
    /// The entries offered; RequestInsertion completes the selected one.
    /// </summary>
    public class CompletionList : ListBox
    {
        internal CompletionWindow Window { get; set; }

        public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();

        public CompletionList()
        {
            ItemsSource = (System.Collections.IEnumerable)CompletionData;
            DisplayMemberPath = nameof(ICompletionData.Content);
        }

        public void RequestInsertion(EventArgs e)
        {
            var selected = SelectedItem as ICompletionData;
            if (selected == null || Window == null) return;
            selected.Complete(Window.TextArea, Window.Segment, e);
            Window.Close();
        }
    }

    /// <summary>
    /// A small window under the caret listing the completion entries.
    /// </summary>
    public class CompletionWindow : Window
    {
        public CompletionWindow(TextArea textArea)
        {
            TextArea = textArea;
            StartOffset = textArea.CaretIndex;
            CompletionList = new CompletionList { Window = this };
            Content = CompletionList;
            WindowStyle = WindowStyle.None;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowActivated = false;
            Owner = GetWindow(textArea);
        }

        public TextArea TextArea { get; }

        public int StartOffset { get; set; }

        public CompletionList CompletionList { get; }

        internal ISegment Segment => new CaretSegment(StartOffset, Math.Max(StartOffset, TextArea.CaretIndex));

        private sealed class CaretSegment : ISegment
        {
            public CaretSegment(int start, int end)
            {
                Offset = start;
                EndOffset = end;
            }

            public int Offset { get; }

            public int EndOffset { get; }

            public int Length => EndOffset - Offset;
        }
    }
}
