// Part of the CAD host stand-in: the typed input (commands and prompt answers).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Autodesk.AutoCAD.StandIn
{
    /// <summary>Lines typed on standard input (or a script), with lines queued by the program in front.</summary>
    public sealed partial class InputQueue
    {
        private readonly LinkedList<string> _lines = new LinkedList<string>();
        /// <summary>Lines the program queued in front (SendStringToExecute), not typed.</summary>
        private readonly HashSet<LinkedListNode<string>> _queued = new HashSet<LinkedListNode<string>>();
        private bool _closed;
        /// <summary>Until then only queued lines are taken: a command started from sent text during a wait reads the text sent after it, typed lines come after the wait.</summary>
        public DateTime SentOnlyUntil { get; set; }
        private bool Empty => _lines.Count == 0 || DateTime.Now < SentOnlyUntil && !_queued.Contains(_lines.First);

        public void Add(string line) { lock (_lines) { _lines.AddLast(line); Monitor.PulseAll(_lines); } }
        public void PushFront(IList<string> lines)
        {
            lock (_lines)
            {
                for (int i = lines.Count - 1; i >= 0; i--) _queued.Add(_lines.AddFirst(lines[i]));
                Monitor.PulseAll(_lines);
            }
        }
        /// <summary>No more lines will come (end of standard input or of the script).</summary>
        public void Close() { lock (_lines) { _closed = true; Monitor.PulseAll(_lines); } }
        public bool IsClosed { get { lock (_lines) return _closed && _lines.Count == 0; } }
        public bool HasLine { get { lock (_lines) return _lines.Count > 0; } }
        public string Peek() { lock (_lines) return _lines.First?.Value; }

        /// <summary>Ends a word of sent text that a space (not Enter) followed (see TryTakeWithSpaces).</summary>
        internal const char SpaceFollows = '\u0001';

        /// <summary>
        /// Like TryTake, but words of one sent text that were separated by spaces come back joined,
        /// as a prompt that accepts spaces reads them.
        /// </summary>
        public bool TryTakeWithSpaces(out string line, int millisecondsTimeout)
        {
            lock (_lines)
            {
                if (Empty && !_closed && millisecondsTimeout > 0) Monitor.Wait(_lines, millisecondsTimeout);
                if (Empty) { line = null; return false; }
                var sb = new System.Text.StringBuilder();
                while (_lines.Count > 0)
                {
                    var w = _lines.First.Value; _queued.Remove(_lines.First); _lines.RemoveFirst();
                    bool more = w.Length > 0 && w[w.Length - 1] == SpaceFollows;
                    sb.Append(w.TrimEnd(SpaceFollows));
                    if (!more) break;
                    sb.Append(' ');
                }
                line = sb.ToString();
                return true;
            }
        }

        public bool TryTake(out string line, int millisecondsTimeout)
        {
            lock (_lines)
            {
                if (Empty && !_closed && millisecondsTimeout > 0) Monitor.Wait(_lines, millisecondsTimeout);
                if (Empty) { line = null; return false; }
                line = _lines.First.Value.TrimEnd(SpaceFollows); _queued.Remove(_lines.First); _lines.RemoveFirst();
                return true;
            }
        }

        /// <summary>The next line, when the program queued it (SendStringToExecute) rather than typed it.</summary>
        public bool TryTakeQueued(out string line)
        {
            lock (_lines)
            {
                line = _lines.First != null && _queued.Contains(_lines.First) ? _lines.First.Value.TrimEnd(SpaceFollows) : null;
                if (line == null) return false;
                _queued.Remove(_lines.First); _lines.RemoveFirst();
                return true;
            }
        }

        /// <summary>
        /// The next typed window directive (a line starting with '>'), looking past the lines the
        /// program queued in front: a user acts on an open dialog while queued commands wait.
        /// </summary>
        public bool TryTakeDirective(out string line)
        {
            lock (_lines)
            {
                var node = _lines.First;
                while (node != null && _queued.Contains(node) && !node.Value.TrimStart().StartsWith(">")) node = node.Next;
                line = node != null && node.Value.TrimStart().StartsWith(">") ? node.Value : null;
                if (line == null) return false;
                _queued.Remove(node); _lines.Remove(node);
                return true;
            }
        }
    }
}
