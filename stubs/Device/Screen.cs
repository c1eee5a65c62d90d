// Stand-in for the phone: what its screen shows. Walks the top page (modal first) as a renderer would and
// describes it as text lines; finds the elements the user names (x:Name or visible text) for the commands,
// and answers the tests' queries (top page, visible elements and texts, list rows).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PrileLix.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XView = Xamarin.Forms.View;

namespace PrileLix.Device
{
    public sealed partial class Phone
    {
        // The page shown: the top modal page, else the main page; inside a NavigationPage, its current page.
        public Page TopPage
        {
            get
            {
                var app = Application.Current;
                Page page = app?.NavigationProxy.ModalStack.LastOrDefault() ?? app?.MainPage;
                while (page is IPageContainer<Page> container && container.CurrentPage != null) page = container.CurrentPage;
                return page;
            }
        }

        // The visible elements of the top page, in screen order: toolbar items, title view, content (list rows' insides included).
        public IReadOnlyList<Element> Visible() => Snap().Elements;

        public IReadOnlyList<T> Visible<T>() => Snap().Elements.OfType<T>().ToList();

        // Every text shown on the top page (labels, buttons, toolbar items, inputs, pickers' selections, rows).
        public IReadOnlyList<string> Texts() => Snap().Elements.Select(TextOf).Where(t => !string.IsNullOrEmpty(t)).ToList();

        // The visible element of type T whose x:Name or text is the one given (exact, then any case, then its
        // beginning), or "#N": the element numbered N on the screen as printed.
        public T Find<T>(string nameOrText) where T : Element => Find<T>(nameOrText, e => true);

        public T Find<T>(string nameOrText, Func<T, bool> kind) where T : Element
        {
            var s = Snap();
            if (nameOrText.StartsWith("#") && int.TryParse(nameOrText.Substring(1), out int number))
                return number >= 1 && number <= s.Numbered.Count && s.Numbered[number - 1] is T numbered && kind(numbered) ? numbered
                    : throw new PhoneException($"#{number} is no {typeof(T).Name.ToLowerInvariant()} (see the numbers on the screen)");
            var candidates = s.Elements.OfType<T>().Where(kind).ToList();
            int index = IndexOf(candidates.Select(e => (IReadOnlyList<string>)NamesOf(e).ToList()).ToList(), nameOrText);
            return index >= 0 ? candidates[index] : throw new PhoneException($"No {typeof(T).Name.ToLowerInvariant()} '{nameOrText}' on the screen");
        }

        // The rows of a list (ListView cells or CollectionView item views), and the texts a row shows.
        public IReadOnlyList<Element> Rows(string list) => RowsOf(Find<XView>(list, v => v is ListView || v is CollectionView));

        public static IReadOnlyList<string> RowTexts(Element row)
            => Below(row).Select(TextOf).Prepend((row as TextCell)?.Detail).Prepend(TextOf(row))
                .Where(t => !string.IsNullOrEmpty(t)).Select(Clean).ToList();

        // The screen as text, as the device prints it.
        public string Screen() => Snap().Text;

        // ================= the walk =================

        sealed class Snapshot
        {
            public readonly StringBuilder Lines = new StringBuilder();
            public readonly List<Element> Elements = new List<Element>();
            public readonly List<Element> Numbered = new List<Element>(); // what the user can tap or fill in, as numbered
            public string Text => Lines.ToString();
        }

        Snapshot Snap()
        {
            var s = new Snapshot();
            var page = TopPage;
            if (page == null) { s.Lines.AppendLine("(nothing on the screen)"); return s; }
            bool modal = Application.Current.NavigationProxy.ModalStack.Count > 0;
            s.Lines.AppendLine($"== {Clean(page.Title)} == ({page.GetType().Name}{(modal ? ", modal" : "")})");
            // A real phone would show its launcher while the app is in the background; this screen
            // still describes the app's top page and only adds this line, unless the sign-in
            // prompt is what covers the app.
            if (!InForeground && signIn == null) s.Lines.AppendLine("(the app is in the background: 'resume' brings it back)");
            var items = page.ToolbarItems.Concat((page.Parent as NavigationPage)?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>()).ToList();
            if (items.Count > 0)
            {
                s.Lines.Append("toolbar:");
                foreach (var item in items)
                {
                    s.Elements.Add(item);
                    s.Lines.Append(" " + Number(s, item) + Clean(item.Text ?? item.IconImageSource?.ToString()));
                }
                s.Lines.AppendLine();
            }
            if (NavigationPage.GetTitleView(page) is XView titleView)
            {
                s.Lines.AppendLine("title view:");
                Walk(s, titleView, 1);
            }
            Walk(s, page, 0);
            lock (gate)
            {
                foreach (var dialog in dialogs)
                    s.Lines.AppendLine($"{dialog.Kind}: {Clean(dialog.Title)}{(dialog.Message == null ? "" : " — " + Clean(dialog.Message))}  buttons: {string.Join(" ", dialog.Buttons.Select(b => "[" + b + "]"))}");
                if (signIn != null) s.Lines.AppendLine($"sign-in prompt ({SignInPrompt}): 'answer ACCOUNT' signs in, 'answer' alone cancels");
                foreach (var line in reports) s.Lines.AppendLine("phone: " + line);
                // An unhandled exception does not end the app here as it would on Android: each
                // one caught since the last command began (crashesShown is set when Act starts) is
                // printed with its type, message and the first four lines of its stack trace, and
                // the app keeps running.
                foreach (var crash in crashes.Skip(crashesShown))
                    s.Lines.AppendLine("the app crashed: " + crash.GetType().FullName + ": " + crash.Message + Environment.NewLine
                        + string.Join(Environment.NewLine, (crash.StackTrace ?? "").Split('\n').Take(4).Select(l => "    " + l.Trim())));
            }
            if (!IsIdle) s.Lines.AppendLine($"(the app was still busy after {Timeout.TotalSeconds:0} s)");
            return s;
        }

        void Walk(Snapshot s, Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible) return;
            s.Elements.Add(element);
            string line = Describe(element);
            if (element is ListView || element is CollectionView)
            {
                var rows = RowsOf((XView)element);
                s.Lines.AppendLine($"{Indent(depth)}list {element.StyleId}: {rows.Count} row(s)");
                foreach (var child in element.LogicalChildren.ToList())
                {
                    if (!rows.Contains(child)) { Walk(s, child, depth + 1); continue; }
                    var row = Number(s, child) + "row " + rows.IndexOf(child) + ": ";
                    s.Elements.Add(child);
                    var parts = new List<string>();
                    if (child is TextCell cell) parts.AddRange(new[] { cell.Text, cell.Detail }.Where(t => !string.IsNullOrEmpty(t)).Select(Clean));
                    foreach (var inside in Below(child))
                    {
                        s.Elements.Add(inside);
                        string text = TextOf(inside);
                        if (IsTappable(inside) || IsInput(inside)) parts.Add(Number(s, inside) + Clean(text ?? inside.GetType().Name));
                        else if (!string.IsNullOrEmpty(text)) parts.Add(Clean(text));
                    }
                    s.Lines.AppendLine(Indent(depth + 1) + row + string.Join(" | ", parts));
                }
                return;
            }
            if (line != null) s.Lines.AppendLine(Indent(depth) + Number(s, element) + line);
            foreach (var child in element.LogicalChildren.ToList()) Walk(s, child, line != null && !(element is Page) ? depth + 1 : depth);
        }

        // One line for an element the user sees or uses; null for those that only hold others.
        static string Describe(Element e)
        {
            string Head(string kind) => kind + (string.IsNullOrEmpty(e.StyleId) ? "" : " " + e.StyleId) + ": ";
            string Quoted(InputView input) => $"\"{Clean(input.Text)}\"" + (string.IsNullOrEmpty(input.Text) && !string.IsNullOrEmpty(input.Placeholder) ? $" (placeholder: {Clean(input.Placeholder)})" : "")
                + (input.IsEnabled && !input.IsReadOnly ? "" : " (read-only)");
            string disabled = IsEnabled(e) ? "" : " (disabled)";
            switch (e)
            {
                case Page _: return null;
                case Label label: return string.IsNullOrEmpty(TextOf(label)) ? null : Head("label") + Clean(TextOf(label));
                case Button button: return Head("button") + Clean(button.Text) + (button.IsEnabled ? "" : " (disabled)");
                case Entry entry: return Head("entry") + Quoted(entry);
                case Editor editor: return Head("editor") + Quoted(editor);
                case SearchBar search: return Head("search bar") + Quoted(search);
                case Picker picker: return Head("picker") + $"\"{Clean(TextOf(picker))}\" of [{string.Join(", ", picker.Items.Select(Clean))}]" + (picker.Title == null ? "" : " (" + Clean(picker.Title) + ")") + disabled;
                case Switch toggle: return Head("switch") + (toggle.IsToggled ? "on" : "off") + disabled;
                case CheckBox box: return Head("check box") + (box.IsChecked ? "checked" : "not checked") + disabled;
                case RadioButton radio: return Head("radio button") + Clean(TextOf(radio)) + (radio.IsChecked ? " (checked)" : "");
                case DatePickerCtrl empty when empty.Date == null: return Head("date picker") + $"(placeholder: {Clean(empty.Placeholder)})" + disabled; // the app's control, as on Android
                case DatePicker date: return Head("date picker") + date.Date.ToString(DayFormat, CultureInfo.InvariantCulture) + disabled;
                case ActivityIndicator busy: return busy.IsRunning ? Head("activity indicator") + "running" : null;
                case ProgressBar bar: return Head("progress bar") + bar.Progress.ToString("P0", CultureInfo.InvariantCulture);
                case XView view when view.Effects.Any(f => f.GetType().GetMethod("OnTouchAction") != null): return Head("drawing area") + "'draw' strokes here";
                case XView view when IsTappable(view): return Head(view.GetType().Name) + "tap area";
                default: return null;
            }
        }

        string Number(Snapshot s, Element e)
        {
            if (!IsTappable(e) && !IsInput(e)) return "";
            s.Numbered.Add(e);
            // A real screen shows no numbers: this numbering counts the tappable and input
            // elements from 1 in walk order, and Find resolves "#N" against a fresh walk, so a
            // number holds only while what the screen shows is unchanged.
            return "[" + s.Numbered.Count + "] ";
        }

        static bool IsInput(Element e) => e is InputView input && input.IsEnabled && !input.IsReadOnly || (e is Picker || e is DatePicker) && IsEnabled(e);

        static bool IsTappable(Element e)
            => e is Button || e is MenuItem || e is Switch || e is CheckBox || e is RadioButton || e is Cell
               || e is XView view && (view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() || view.Parent is CollectionView list && list.RealizedItems.Contains(view));

        // The element a tap on the named one ("#N": numbered as printed) lands on: itself or the nearest tappable around it.
        Element Tappable(string target)
        {
            RequireScreen();
            for (var e = Find<Element>(target); e != null && !(e is Page); e = e.Parent)
                if (IsTappable(e))
                    return IsEnabled(e) ? e : throw new PhoneException($"'{target}' is disabled");
            throw new PhoneException($"'{target}' cannot be tapped");
        }

        void RequireScreen()
        {
            if (signIn != null) throw new PhoneException("The sign-in prompt covers the app: 'answer ACCOUNT', or 'answer' to cancel");
            if (OpenDialog != null) throw new PhoneException($"The {OpenDialog.Kind} is open: answer it first");
            if (!InForeground) throw new PhoneException("The app is in the background: resume it first");
        }

        static bool IsEnabled(Element e)
        {
            for (; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsEnabled || e is MenuItem m && !m.IsEnabled || e is Cell c && !c.IsEnabled) return false;
            return true;
        }

        static List<Element> RowsOf(XView list)
            => (list is ListView listView ? listView.RealizedItems : ((CollectionView)list).RealizedItems).ToList();

        // The visible elements inside an element (not the element itself); the hidden ones too if asked.
        static IEnumerable<Element> Below(Element element, bool hiddenToo = false)
        {
            foreach (var child in element.LogicalChildren.ToList())
            {
                if (child is VisualElement v && !v.IsVisible && !hiddenToo) continue;
                yield return child;
                foreach (var e in Below(child, hiddenToo)) yield return e;
            }
        }

        static string TextOf(Element e)
        {
            switch (e)
            {
                case Label label: return label.Text ?? label.FormattedText?.ToString();
                case Button button: return button.Text;
                case MenuItem item: return item.Text;
                case InputView input: return input.Text;
                case Picker picker: return picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : null;
                case TextCell cell: return cell.Text;
                case RadioButton radio: return radio.Content?.ToString();
                default: return null;
            }
        }

        static IEnumerable<string> NamesOf(Element e)
            => new[] { e.StyleId, TextOf(e), (e as InputView)?.Placeholder, (e as Picker)?.Title }.Where(n => !string.IsNullOrEmpty(n));

        // The index of the entry whose text (or one of whose texts/names) is the one given: exact, any case, then its beginning.
        static int IndexOf(IReadOnlyList<string> entries, string text) => IndexOf(entries.Select(e => (IReadOnlyList<string>)new[] { e }).ToList(), text);

        static int IndexOf(IReadOnlyList<IReadOnlyList<string>> entries, string text)
        {
            foreach (var match in new Func<string, bool>[]
            {
                n => n == text,
                n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase),
                n => n.StartsWith(text, StringComparison.OrdinalIgnoreCase),
            })
            {
                for (int i = 0; i < entries.Count; i++)
                    if (entries[i].Any(n => n != null && match(n))) return i;
            }
            return -1;
        }

        static string Indent(int depth) => new string(' ', 2 * depth);

        // One line; icon-font glyphs (private use area) as \uXXXX.
        static string Clean(string text)
        {
            if (text == null) return "";
            var b = new StringBuilder();
            foreach (char c in text.Replace("\r\n", "\n").Replace('\n', ' ').Replace('\t', ' '))
                b.Append(c >= '\uE000' && c <= '\uF8FF' ? "\\u" + ((int)c).ToString("X4") : c.ToString());
            return b.ToString();
        }
    }
}
