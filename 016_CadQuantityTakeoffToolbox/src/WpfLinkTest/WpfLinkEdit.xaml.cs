/*
 * Code-behind for a WPF editor that appends value runs to the first paragraph of a rich text log
 * and reports each action in a status text. Button handlers call AddLink with a display value and
 * an optional handle. Linked runs are styled as clickable and carry the handle in Tag, which
 * Run_Click reads back for its status message. The _links list records each added run, and its
 * count decides whether a separator goes before the next one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfLinkTest
{
    public partial class WpfLinkEdit
    {
        private readonly System.Collections.Generic.List<LinkEntry> _links = new System.Collections.Generic.List<LinkEntry>();

        public WpfLinkEdit()
        {
            InitializeComponent();
        }

        private void OnAddArea(object s, RoutedEventArgs e)
            => AddLink("35.21m", "HANDLE_001", isResShow: true);

        private void OnAddFloor(object s, RoutedEventArgs e)
            => AddLink("12.50m2", "HANDLE_002", isResShow: true);

        private void OnAddVolume(object s, RoutedEventArgs e)
            => AddLink("3.14m3", "HANDLE_003", isResShow: true);

        /// <summary>
        /// Plain values pass a null handle and take the else branch, so they get no click handler.
        /// </summary>
        private void OnAddPlain(object s, RoutedEventArgs e)
            => AddLink("6.28", null, isResShow: false);

        private void OnClear(object s, RoutedEventArgs e)
            => SetStatus("刷新完成", Brushes.Black);

        private void OnGenerate(object s, RoutedEventArgs e)
            => SetStatus("生成完成", Brushes.Green);

        // ── 核心逻辑 ────────────────────────────────────────────

        private void AddLink(string text, string handle, bool isResShow)
        {
            // A new paragraph is created and appended when the first block is missing or is not a
            // paragraph.
            var paragraph = LogBox.Document.Blocks.FirstBlock as Paragraph;
            if (paragraph == null)
            {
                paragraph = new Paragraph();
                LogBox.Document.Blocks.Add(paragraph);
            }

            // Only the first entry goes in without a separator. For example, adding area then
            // floor yields "35.21m + 12.50m2".
            if (_links.Count > 0)
                paragraph.Inlines.Add(new Run(" + ") { Foreground = Brushes.Black });

            var run = new Run(text);
            if (isResShow)
            {
                run.Foreground = Brushes.Blue;
                run.TextDecorations = TextDecorations.Underline;
                run.Cursor = Cursors.Hand;
                run.Tag = handle;
                run.MouseLeftButtonDown += Run_Click;
                run.MouseEnter += (rs, re) => run.Cursor = Cursors.Hand;
            }
            else
            {
                run.Foreground = Brushes.Black;
            }

            paragraph.Inlines.Add(run);
            _links.Add(new LinkEntry { Text = text, Handle = handle, Tag = handle, LinkRun = run });

            SetStatus("已添加: " + text, Brushes.Black);
        }

        private void Run_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Run run && run.Tag is string handle)
                SetStatus("🔗 定位图元: " + handle + "  显示值: " + run.Text, Brushes.Blue);

            // Marking the event handled stops it from routing on to parent elements.
            e.Handled = true;
        }

        private void SetStatus(string msg, Brush color)
        {
            StatusText.Text = msg;
            StatusText.Foreground = color;
        }

        private class LinkEntry
        {
            public string Text;
            public string Handle;
            public object Tag;
            public Run LinkRun;
        }
    }
}
