// Stand-in for the phone's display and touch screen: renders the page on screen as text, numbering what can
// be touched, and carries out the typed commands on those numbers (the part of Xamarin.Forms' Android
// renderers that reacts to touches: Button.SendClicked, TapGestureRecognizer.SendTapped, ListView row taps,
// text typed into an Entry, a Picker choice, a Switch flipped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Plugin.Connectivity;
using Plugin.Geolocator;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;

namespace Android.Terminal
{
    sealed class Screen
    {
        internal const string Loading = "(loading...)", BusyPage = " (busy) ===";
        readonly StringWriter w = new StringWriter();
        public readonly List<Target> Targets = new List<Target>();
        public string Text => w.ToString();

        internal sealed class Target
        {
            public string Kind;            // tap, button, entry, editor, search, switch, checkbox, radio, picker, date, time, row, tab, toolbar, pin, stepper
            public Element Element;
            public Action Tap;             // what "tap N" does; null when it is not tappable
            public object Item;
        }

        // Views built from an ItemTemplate for CollectionView items (a renderer's recycled cells), kept per item.
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        public static Screen Render(Application app, Host.Dialog dialog)
        {
            var s = new Screen();
            if (app?.MainPage == null) { s.w.WriteLine("=== (no page) ==="); return s; }
            var modals = app.NavigationProxy.ModalStack;
            var top = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
            var chain = Host.Chain(top);
            var page = chain[chain.Count - 1];
            var kind = modals.Count == 0 ? "" : IsPopup(top) ? "popup " : "modal ";
            var title = string.IsNullOrWhiteSpace(page.Title) ? "" : page.Title.Trim() + " ";
            s.w.WriteLine($"=== {kind}{title}[{page.GetType().Name}]{(chain.Any(p => p.IsBusy) ? BusyPage : " ===")}");
            foreach (var tabs in chain.OfType<TabbedPage>())
                s.Line(0, "tabs: " + string.Join("  ", tabs.Children.Select(c =>
                    $"[{s.Add("tab", c, () => tabs.CurrentPage = c)}] {c.Title}{(c == tabs.CurrentPage ? "*" : "")}")));
            foreach (var item in chain.SelectMany(p => p.ToolbarItems))
                s.Line(0, $"[{s.Add("toolbar", item, () => ((IMenuItemController)item).Activate())}] toolbar: {item.Text}");
            s.Walk(page, 0, false);
            if (dialog != null) s.w.Write(dialog.ToString());
            return s;
        }

        internal static bool IsPopup(Page page)
        {
            for (var t = page.GetType(); t != null; t = t.BaseType)
                if (t.FullName == "Rg.Plugins.Popup.Pages.PopupPage" || t.Name == "PopupHostPage") return true;
            return false;
        }

        int Add(string kind, Element e, Action tap, object item = null)
        {
            Targets.Add(new Target { Kind = kind, Element = e, Tap = tap, Item = item });
            return Targets.Count;
        }

        void Line(int indent, string text)
        {
            foreach (var l in text.Replace("\r", "").Split('\n'))
                w.WriteLine(new string(' ', indent * 2) + l);
        }

        /// <summary>
        /// An element with Opacity 0 counts as hidden here, so it is neither printed nor numbered.
        /// In Xamarin.Forms, an element at Opacity 0 still receives touches unless IsVisible is
        /// false.
        /// </summary>
        static bool Hidden(Element e) => e is VisualElement v && (!v.IsVisible || v.Opacity <= 0);

        static IEnumerable<TapGestureRecognizer> Taps(Element e) =>
            (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>() ?? Enumerable.Empty<TapGestureRecognizer>();

        static void SendTaps(View v)
        {
            // A disabled view throws here, so the terminal reports the refused touch. On a device,
            // a touch on a disabled view is simply ignored, with no error.
            if (!v.IsEnabled) throw new ArgumentException("it is disabled");
            // SendTapped goes to every TapGestureRecognizer of the view at once, whatever its
            // NumberOfTapsRequired, so a recognizer that needs a double tap fires on one "tap N".
            // On a device, each recognizer fires only after its own number of taps.
            foreach (var t in Taps(v).ToList()) t.SendTapped(v);
        }

        static string Disabled(Element e) => e is VisualElement v && !v.IsEnabled ? " (disabled)" : "";

        /// <summary>Prints an element; in a row or a tappable area (brief) only what can be touched is listed, its texts being in the summary line.</summary>
        void Walk(Element e, int indent, bool brief)
        {
            if (e == null || Hidden(e)) return;
            switch (e)
            {
                case Label label:
                    var spans = label.FormattedText?.Spans.Where(sp => sp.GestureRecognizers.OfType<TapGestureRecognizer>().Any()).ToList();
                    if (spans?.Count > 0)
                    {
                        foreach (var sp in spans)
                            Line(indent, $"[{Add("tap", label, () => { foreach (var t in sp.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) t.SendTapped(label); })}] tap: {sp.Text}");
                        if (brief) return;
                    }
                    if (Taps(label).Any()) { Line(indent, $"[{Add("tap", label, () => SendTaps(label))}] tap: {Summary(label)}"); return; }
                    if (!brief && LabelText(label).Trim().Length > 0) Line(indent, LabelText(label).Trim());
                    return;
                case Button b:
                    // A disabled button throws so the terminal can report the refused touch. On a
                    // device, touching a disabled Button raises no Clicked and gives no error.
                    Line(indent, $"[{Add("button", b, () => { if (!b.IsEnabled) throw new ArgumentException("the button is disabled"); b.SendClicked(); })}] button {ButtonText(b)}{Disabled(b)}");
                    return;
                case ImageButton ib:
                    Line(indent, $"[{Add("button", ib, () => { if (!ib.IsEnabled) throw new ArgumentException("the button is disabled"); ib.SendClicked(); })}] button ({Source(ib.Source)}){Disabled(ib)}");
                    return;
                case Entry entry:
                    Line(indent, $"[{Add("entry", entry, null)}] entry \"{Name(entry, entry.Placeholder)}\": {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}{(entry.IsReadOnly ? " (read-only)" : Disabled(entry))}");
                    return;
                case Editor editor:
                    Line(indent, $"[{Add("editor", editor, null)}] editor \"{Name(editor, editor.Placeholder)}\": {editor.Text}{(editor.IsReadOnly ? " (read-only)" : Disabled(editor))}");
                    return;
                case SearchBar search:
                    Line(indent, $"[{Add("search", search, null)}] search \"{Name(search, search.Placeholder)}\": {search.Text}");
                    return;
                case Switch sw:
                    Line(indent, $"[{Add("switch", sw, () => sw.IsToggled = !sw.IsToggled)}] switch {(sw.IsToggled ? "on" : "off")}{Disabled(sw)}");
                    return;
                case CheckBox cb:
                    Line(indent, $"[{Add("checkbox", cb, () => cb.IsChecked = !cb.IsChecked)}] checkbox [{(cb.IsChecked ? "x" : " ")}]{Disabled(cb)}");
                    return;
                case RadioButton rb:
                    Line(indent, $"[{Add("radio", rb, () => rb.IsChecked = true)}] radio ({(rb.IsChecked ? "*" : " ")}) {rb.Content}");
                    return;
                case Picker picker:
                    Line(indent, $"[{Add("picker", picker, null)}] picker \"{Name(picker, picker.Title)}\": {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}  (options: {string.Join(" | ", picker.Items)}){Disabled(picker)}");
                    return;
                case DatePicker date:
                    Line(indent, $"[{Add("date", date, null)}] date: {date.Date:yyyy-MM-dd}{Disabled(date)}");
                    return;
                case TimePicker time:
                    Line(indent, $"[{Add("time", time, null)}] time: {time.Time:hh\\:mm}{Disabled(time)}");
                    return;
                case Stepper stepper:
                    Line(indent, $"[{Add("stepper", stepper, null)}] stepper: {stepper.Value}");
                    return;
                case Slider slider:
                    Line(indent, $"[{Add("stepper", slider, null)}] slider: {slider.Value}");
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning && !brief) Line(indent, Loading);
                    return;
                case SignaturePadView pad:
                    Line(indent, $"signature pad: {(pad.IsBlank ? "blank" : "signed")}  (sign x,y x,y ... | sign clear)");
                    return;
                case Map map:
                    Line(indent, $"map: {map.Pins.Count} pin(s)");
                    foreach (var pin in map.Pins)
                        Line(indent + 1, $"[{Add("pin", pin, () => pin.SendMarkerClick())}] pin: {pin.Label}{(string.IsNullOrEmpty(pin.Address) ? "" : " - " + pin.Address)}");
                    return;
                case WebView web:
                    if (!brief) Line(indent, $"(web page {(web.Source as UrlWebViewSource)?.Url})");
                    return;
                case ListView list:
                    WalkList(list, indent);
                    return;
                case ItemsView items:
                    WalkItems(items, indent);
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                    {
                        if (!string.IsNullOrEmpty(section.Title)) Line(indent, section.Title);
                        foreach (var cell in section) WalkCell(cell, indent + 1, () => { });
                    }
                    return;
                case RefreshView refresh when refresh.IsRefreshing && !brief:
                    Line(indent, "(refreshing...)");
                    break;
            }

            if (e is View view && !(e is Layout && BindableLayout.GetItemsSource(e) != null) && Taps(view).Any())
            {
                Line(indent, $"[{Add("tap", view, () => SendTaps(view))}] tap: {Summary(view)}{Disabled(view)}");
                brief = true;
                indent++;
            }

            if (e is Layout layout && BindableLayout.GetItemsSource(layout) != null)
            {
                foreach (var child in layout.Children.Where(c => !Hidden(c)))
                {
                    var row = (View)child;
                    Line(indent, $"[{Add("row", row, () => { if (!Taps(row).Any()) throw new ArgumentException("this row does nothing when tapped"); SendTaps(row); })}] row: {Summary(row)}");
                    Children(row, indent + 1, true);
                }
                if (layout.Children.Count == 0 && BindableLayout.GetEmptyView(layout) is View empty) Walk(empty, indent, brief);
                else if (layout.Children.Count == 0 && BindableLayout.GetEmptyView(layout) is string none && !brief) Line(indent, none);
                return;
            }
            Children(e, indent, brief);
        }

        void Children(Element e, int indent, bool brief)
        {
            foreach (var child in e.LogicalChildren.ToList()) Walk(child, indent, brief);
        }

        void WalkList(ListView list, int indent)
        {
            if (list.Header is View header) Walk(header, indent, false);
            var rows = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < rows.Count; g++)
                {
                    var group = (TemplatedItemsList<ItemsView<Cell>, Cell>)((ITemplatedItemsList<Cell>)rows).GetGroup(g);
                    if (group.HeaderContent != null) WalkCell(group.HeaderContent, indent, null);
                    for (int i = 0; i < group.Count; i++)
                    {
                        int gi = g, ii = i; var cell = group[i];
                        WalkCell(cell, indent + 1, () => list.NotifyRowTapped(gi, ii, cell), list);
                    }
                }
            }
            else
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    int ii = i; var cell = rows[i];
                    WalkCell(cell, indent, () => list.NotifyRowTapped(ii, cell), list);
                }
            }
            if (rows.Count == 0) Line(indent, "(empty list)");
            if (list.Footer is View footer) Walk(footer, indent, false);
            if (list.IsRefreshing) Line(indent, "(refreshing...)");
        }

        void WalkCell(Cell cell, int indent, Action tap, ListView list = null)
        {
            if (!cell.IsEnabled) tap = null;
            var selected = list?.SelectedItem != null && Equals(cell.BindingContext, list.SelectedItem) ? " *" : "";
            switch (cell)
            {
                case ViewCell vc when vc.View != null && !Hidden(vc.View):
                    Line(indent, tap == null ? Summary(vc.View) : $"[{Add("row", cell, tap)}] row: {Summary(vc.View)}{selected}");
                    Children(vc.View, indent + 1, true);
                    if (Taps(vc.View).Any()) Line(indent + 1, $"[{Add("tap", vc.View, () => SendTaps(vc.View))}] tap: {Summary(vc.View)}");
                    return;
                case SwitchCell sc:
                    Line(indent, $"[{Add("switch", sc, () => sc.On = !sc.On)}] {sc.Text}: {(sc.On ? "on" : "off")}");
                    return;
                case EntryCell ec:
                    Line(indent, $"[{Add("entry", ec, null)}] {ec.Label} \"{ec.Placeholder}\": {ec.Text}");
                    return;
                case TextCell tc:
                    var text = tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : " - " + tc.Detail);
                    Line(indent, tap == null ? text : $"[{Add("row", cell, tap)}] row: {text}{selected}");
                    return;
            }
        }

        void WalkItems(ItemsView items, int indent)
        {
            var structured = items as StructuredItemsView;
            if (structured?.Header is View header) Walk(header, indent, false);
            else if (structured?.Header is string h) Line(indent, h);
            var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var cache = itemViews.GetOrCreateValue(items);
            foreach (var stale in cache.Keys.Where(k => !source.Contains(k)).ToList()) { items.RemoveLogicalChild(cache[stale]); cache.Remove(stale); }
            var grouped = (items as GroupableItemsView)?.IsGrouped == true;
            foreach (var item in source)
            {
                if (grouped)
                {
                    var head = Build(items, item, ((GroupableItemsView)items).GroupHeaderTemplate, cache);
                    if (head != null) Line(indent, Summary(head)); else Line(indent, item?.ToString());
                    foreach (var sub in (item as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>()) ItemRow(items, sub, indent + 1);
                }
                else ItemRow(items, item, indent);
            }
            if (source.Count == 0)
            {
                if (items.EmptyView is View empty) Walk(empty, indent, false);
                else if (items.EmptyView != null) Line(indent, items.EmptyView.ToString());
            }
            if (structured?.Footer is View footer) Walk(footer, indent, false);
        }

        void ItemRow(ItemsView items, object item, int indent)
        {
            var view = Build(items, item, items.ItemTemplate, itemViews.GetOrCreateValue(items));
            var selectable = items as SelectableItemsView;
            Action tap = () =>
            {
                if (selectable != null && selectable.SelectionMode == SelectionMode.Single) selectable.SelectedItem = item;
                else if (selectable != null && selectable.SelectionMode == SelectionMode.Multiple)
                {
                    if (selectable.SelectedItems.Contains(item)) selectable.SelectedItems.Remove(item); else selectable.SelectedItems.Add(item);
                }
                else if (view != null && Taps(view).Any()) SendTaps(view);
                else throw new ArgumentException("this row does nothing when tapped");
            };
            var selected = selectable != null && (Equals(selectable.SelectedItem, item) || selectable.SelectedItems?.Contains(item) == true) ? " *" : "";
            Line(indent, $"[{Add("row", (Element)view ?? items, tap, item)}] row: {(view != null ? Summary(view) : item?.ToString())}{selected}");
            if (view != null) Children(view, indent + 1, true);
        }

        static View Build(ItemsView items, object item, DataTemplate template, Dictionary<object, View> cache)
        {
            if (template == null || item == null) return null;
            if (cache.TryGetValue(item, out var built)) return built;
            if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, items);
            var content = template?.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view == null) return null;
            view.BindingContext = item;
            items.AddLogicalChild(view);
            cache[item] = view;
            return view;
        }

        /// <summary>The texts shown inside a view, on one line.</summary>
        static string Summary(Element e)
        {
            var texts = new List<string>();
            void Collect(Element x)
            {
                if (x == null || Hidden(x)) return;
                switch (x)
                {
                    case Label l: texts.Add(LabelText(l)); return;
                    case Button b: texts.Add(ButtonText(b)); return;
                    case Entry en: texts.Add(en.Text ?? en.Placeholder); return;
                    case Image img: if (texts.Count == 0 && img.Source != null) texts.Add($"({Source(img.Source)})"); return;
                }
                foreach (var c in x.LogicalChildren) Collect(c);
            }
            Collect(e);
            var line = string.Join(" | ", texts.Select(OneLine).Where(t => t.Length > 0));
            return line.Length > 0 ? line : $"({Name(e)})";
        }

        static string OneLine(string text) =>
            string.Join(" ", (text ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0));

        static string ButtonText(Button b) => !string.IsNullOrWhiteSpace(b.Text) ? b.Text.Trim() : $"({Name(b)})";

        static string Name(Element e) =>
            !string.IsNullOrEmpty(e.AutomationId) ? e.AutomationId
            : e is Button b && b.ImageSource != null ? Source(b.ImageSource)
            : e is Image i && i.Source != null ? Source(i.Source)
            : e.GetType().Name;

        // Icon-font glyphs (Unicode private use area) show as nothing in a terminal.
        static string LabelText(Label l) =>
            new string((l.FormattedText != null ? l.FormattedText.ToString() : l.Text ?? "").Where(c => c < '\uE000' || c > '\uF8FF').ToArray());

        static string Name(VisualElement e, string text) => !string.IsNullOrEmpty(text) ? text : !string.IsNullOrEmpty(e.AutomationId) ? e.AutomationId : e.GetType().Name;

        static string Source(ImageSource s) => s is FileImageSource f ? f.File : s is UriImageSource u ? u.Uri?.ToString() : s is FontImageSource fi ? fi.Glyph : "image";
    }

    /// <summary>The typed commands: touches on the numbered screen, the back key, and the device stand-ins' hooks.</summary>
    static class Commands
    {
        public const string Help =
            "tap N | type N text | pick N item | toggle N | enter N (keyboard's done/search key) | back | show | wait [seconds] | quit\n" +
            "refresh (pull to refresh) | sleep | resume | gps lat lng | net wifi|cellular|offline | sign x,y x,y ... | sign clear | pin N";

        public static void Run(string line)
        {
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts[0].ToLowerInvariant();
            switch (verb)
            {
                case "help": Console.WriteLine(Help); return;
                case "back": Host.Back(); return;
                case "sleep": Host.Sleep(); return;
                case "resume": Host.Resume(); return;
                case "tap": case "pin":
                    {
                        var t = Find(parts, 2);
                        if (t.Tap == null) throw new ArgumentException($"{t.Kind} {parts[1]} is not tapped: use " + (t.Kind == "picker" || t.Kind == "date" || t.Kind == "time" ? "pick" : "type"));
                        t.Tap();
                        return;
                    }
                case "toggle":
                    {
                        var t = Find(parts, 2);
                        if (!new[] { "switch", "checkbox", "radio" }.Contains(t.Kind)) throw new ArgumentException($"{parts[1]} is a {t.Kind}, not a switch or checkbox");
                        if (t.Element is VisualElement v && !v.IsEnabled) throw new ArgumentException("it is disabled");
                        t.Tap();
                        return;
                    }
                case "type":
                    {
                        var t = Find(parts, 2);
                        var text = parts.Length > 2 ? parts[2] : "";
                        switch (t.Element)
                        {
                            case InputView input when t.Kind != "row":
                                if (input.IsReadOnly || !input.IsEnabled) throw new ArgumentException("it cannot be edited");
                                // The whole text is assigned at once, replacing what was there, so
                                // TextChanged is raised once with the final value. Typing on a
                                // device's keyboard changes Text keystroke by keystroke and raises
                                // TextChanged for each change.
                                input.Text = text;
                                return;
                            case EntryCell cell: cell.Text = text; return;
                            case Stepper st: st.Value = Number(text); return;
                            case Slider sl: sl.Value = Number(text); return;
                            case DatePicker _: case TimePicker _: Run("pick " + parts[1] + " " + text); return;
                        }
                        throw new ArgumentException($"{parts[1]} is a {t.Kind}: nothing to type into");
                    }
                case "enter":
                    {
                        var t = Find(parts, 2);
                        switch (t.Element)
                        {
                            case Entry en: en.SendCompleted(); return;
                            case Editor ed: ed.SendCompleted(); return;
                            case SearchBar sb: sb.OnSearchButtonPressed(); return;
                        }
                        throw new ArgumentException($"{parts[1]} is a {t.Kind}, not a text field");
                    }
                case "pick":
                    {
                        var t = Find(parts, 3);
                        var choice = parts[2].Trim();
                        switch (t.Element)
                        {
                            case Picker p:
                                var index = p.Items.ToList().FindIndex(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase));
                                if (index < 0 && int.TryParse(choice, out var n) && n >= 1 && n <= p.Items.Count) index = n - 1;
                                if (index < 0) throw new ArgumentException($"no option \"{choice}\" (options: {string.Join(" | ", p.Items)})");
                                p.SelectedIndex = index;
                                return;
                            case DatePicker d:
                                if (!DateTime.TryParse(choice, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                                    && !DateTime.TryParse(choice, new CultureInfo("pt-BR"), DateTimeStyles.None, out date))
                                    throw new ArgumentException("a date like 2024-05-31");
                                d.Date = date.Date;
                                return;
                            case TimePicker tp:
                                if (!TimeSpan.TryParse(choice, CultureInfo.InvariantCulture, out var time)) throw new ArgumentException("a time like 14:30");
                                tp.Time = time;
                                return;
                        }
                        throw new ArgumentException($"{parts[1]} is a {t.Kind}, not a picker");
                    }
                case "refresh":
                    {
                        var list = ShownPage()?.Descendants().FirstOrDefault(x => x is VisualElement v && v.IsVisible
                            && (x is RefreshView || x is ListView lv && lv.IsPullToRefreshEnabled));
                        if (list is RefreshView rv) rv.IsRefreshing = true;
                        else if (list is ListView lv2) lv2.BeginRefresh();
                        else throw new ArgumentException("nothing on this page refreshes");
                        return;
                    }
                case "gps":
                    {
                        var a = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (a.Length != 3) throw new ArgumentException("gps latitude longitude, e.g. gps -23.55 -46.63");
                        CrossGeolocator.SetPosition(Number(a[1]), Number(a[2]));
                        return;
                    }
                case "net":
                    if (parts.Length < 2) throw new ArgumentException("net wifi|cellular|offline");
                    CrossConnectivity.Set(parts[1]);
                    return;
                case "sign":
                    {
                        var pad = ShownPage()?.Descendants().OfType<SignaturePadView>().FirstOrDefault(p => p.IsVisible);
                        if (pad == null) throw new ArgumentException("no signature pad on this page");
                        var rest = line.Substring(4).Trim();
                        if (rest == "clear") { pad.Clear(); return; }
                        var points = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p =>
                        {
                            var xy = p.Split(',');
                            if (xy.Length != 2) throw new ArgumentException("sign x,y x,y ... (one stroke of points)");
                            return new Point(Number(xy[0]), Number(xy[1]));
                        }).ToList();
                        if (points.Count == 0) throw new ArgumentException("sign x,y x,y ... (one stroke of points)");
                        pad.AddStroke(points);
                        return;
                    }
            }
            throw new ArgumentException($"unknown command \"{verb}\" (help lists them)");
        }

        static Screen Render() => Screen.Render(Host.App, null);

        static Page ShownPage()
        {
            if (Host.App?.MainPage == null) return null;
            var modals = Host.App.NavigationProxy.ModalStack;
            var chain = Host.Chain(modals.Count > 0 ? modals[modals.Count - 1] : Host.App.MainPage);
            return chain[chain.Count - 1];
        }

        static Screen.Target Find(string[] parts, int count)
        {
            if (parts.Length < count || !int.TryParse(parts[1], out var n))
                throw new ArgumentException($"{parts[0]} needs a number from the screen{(count > 2 ? " and a value" : "")}");
            var targets = Render().Targets;
            if (n < 1 || n > targets.Count) throw new ArgumentException($"there is no [{n}] on the screen");
            return targets[n - 1];
        }

        static double Number(string s)
        {
            if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) throw new ArgumentException($"\"{s}\" is not a number");
            return d;
        }
    }
}
