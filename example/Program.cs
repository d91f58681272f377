// The start: a console host that opens a form by id the way the K3 Cloud platform does (PreOpenForm
// first, so a licensed form is refused there) on the sample data shipped in stubs/, and lets a user
// work it with typed commands.
using System;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Example
{
    /// <summary>
    /// Holds the console loop: Main fills the in-memory store from sample.json, then each typed
    /// line goes to Run, and whatever view Run returns becomes the current view for the next
    /// command.
    /// </summary>
    public static class Program
    {
        private const string Help = @"命令 / commands:
  open <FormId> [list]        open a bill (or its list) through PreOpenForm
  set <field> <value> [row]   a user's edit of a field (base data: the id)
  number <field> <no> [row]   type a number into a base-data field
  f7 <field> [row]            list the look-up rows the field offers
  newrow <entry> | delrow <entry> <row> | copyrow <entry> <row>
  click <bar item> | entryclick <entry> <item> | button <key> | op <operation>
  select <id>...              select list rows (list view)
  yes | no                    answer the message that waits
  print | rows | messages | forms | child <n> | parent | help | quit";

        public static void Main(string[] args)
        {
            var ctx = new Context();
            // sample.json must be one object whose property names are table names, each holding an
            // array of row objects; every row becomes a dictionary of column name to value and is
            // inserted under its table name.
            var sample = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.json")));
            foreach (var table in sample.Properties())
            {
                foreach (Newtonsoft.Json.Linq.JObject row in table.Value)
                {
                    // Each column value is cast to JValue, so a row may hold only JSON scalars; a
                    // nested object or array throws here before the prompt appears.
                    Store.Insert(ctx, table.Name, row.Properties().ToDictionary(p => p.Name, p => ((Newtonsoft.Json.Linq.JValue)p.Value).Value));
                }
            }
            Console.WriteLine(Help);
            DynamicFormView view = null;
            string line;
            // The loop ends when ReadCommand returns null, that is when standard input reaches its
            // end.
            while ((line = ReadCommand(args, ref view)) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // A failing command prints its message after "! " and the loop goes on; view keeps
                // its previous value because the assignment never happens when Run throws.
                try
                {
                    view = Run(ctx, view, words);
                    // Run gives null only for quit here, and the word check keeps any other null
                    // result from ending the program.
                    if (view == null && words[0] == "quit") return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("! " + ex.Message);
                }
            }
        }

        private static string ReadCommand(string[] args, ref DynamicFormView view)
        {
            Console.Write((view == null ? "" : view.OpenParameter.FormId) + "> ");
            var line = Console.ReadLine();
            // Echoes the command when input comes from a file or pipe, so the transcript shows
            // each command after its prompt.
            if (line != null && Console.IsInputRedirected) Console.WriteLine(line);
            return line;
        }

        /// <summary>
        /// Reads an optional row index at word i and gives row 0 when the word is absent; a word
        /// that is not a number throws FormatException, which Main reports.
        /// </summary>
        private static int Row(string[] w, int i) => w.Length > i ? int.Parse(w[i]) : 0;

        private static DynamicFormView Run(Context ctx, DynamicFormView view, string[] w)
        {
            // Counts taken before the command, so afterwards only the messages and forms it added
            // are printed; for example, with 3 messages before and 1 added, only the fourth is
            // shown, and the messages and forms commands reset these counts to 0 so everything is
            // printed again.
            int shown = view?.Messages.Count ?? 0, forms = view?.ShownForms.Count ?? 0;
            switch (w[0])
            {
                case "open":
                    // A third word other than "list" is ignored, and a bill is opened.
                    var param = w.Length > 2 && w[2] == "list" ? new ListOpenParameter(w[1]) : new DynamicFormOpenParameter(w[1]);
                    view = DynamicFormView.Create(ctx, param, param is ListOpenParameter).Open();
                    Print(view);
                    return view;
                case "quit": return null;
                case "help": Console.WriteLine(Help); return view;
            }
            if (view == null) throw new InvalidOperationException("先打开一个表单：open <FormId>");
            switch (w[0])
            {
                case "set": view.UpdateValue(w[1], w[2], Row(w, 3)); break;
                case "number": view.SetItemValueByNumber(w[1], w[2], Row(w, 3)); break;
                // A null look-up result is treated as an empty collection, so nothing is printed.
                case "f7": foreach (var r in view.F7(w[1], Row(w, 2)) ?? new DynamicObjectCollection()) Console.WriteLine("  " + Describe(r)); break;
                case "newrow": view.InvokeOperation("NewEntry", w[1]); break;
                case "delrow": view.InvokeOperation("DeleteEntry", w[1], Row(w, 2)); break;
                case "copyrow": view.InvokeOperation("CopyEntryRow", w[1], Row(w, 2)); break;
                case "click": view.ClickBarItem(w[1]); break;
                case "entryclick": view.ClickEntryBarItem(w[1], w[2]); break;
                case "button": view.ClickButton(w[1]); break;
                case "op": view.InvokeOperation(w[1]); break;
                case "select": view.SelectRows(w.Skip(1).ToArray()); break;
                case "yes": view.AnswerMessage(MessageBoxResult.Yes); break;
                case "no": view.AnswerMessage(MessageBoxResult.No); break;
                case "print": Print(view); break;
                case "rows": foreach (var r in view.ListRows()) Console.WriteLine("  " + Describe(r)); break;
                case "messages": shown = 0; break;
                case "forms": forms = 0; break;
                // Returns before the message printing below; a refused child has no View, so the
                // current view stays, and an index outside ShownForms throws, which Main reports.
                case "child": return view.ShownForms[int.Parse(w[1])].View ?? view;
                // Stays on the current view when there is no parent or the parent is not a
                // DynamicFormView.
                case "parent": return view.ParentFormView as DynamicFormView ?? view;
                default: Console.WriteLine("? " + w[0]); break;
            }
            foreach (var m in view.Messages.Skip(shown)) Console.WriteLine("[" + m.Kind + "] " + m.Text);
            // Starts at the snapshot count, so each child form is reported once, as "refused" with
            // its message or as "opened" with the index that child takes.
            for (int i = forms; i < view.ShownForms.Count; i++)
            {
                var f = view.ShownForms[i];
                Console.WriteLine("[form " + i + "] " + f.Parameter.FormId + (f.RefusedMessage != null ? " refused: " + f.RefusedMessage : " opened (child " + i + ")"));
            }
            return view;
        }

        /// <summary>
        /// A list view prints its rows; a bill prints each head field with its value and a [locked]
        /// mark when its control is disabled, then every row of each further entity.
        /// </summary>
        private static void Print(DynamicFormView view)
        {
            if (view.IsList)
            {
                foreach (var r in view.ListRows()) Console.WriteLine("  " + Describe(r));
                return;
            }
            var info = view.BusinessInfo;
            Console.WriteLine(info.GetForm().Name + " (" + view.OpenParameter.Status + ")");
            // Entrys[0] is taken as the head entity, and its fields are read without a row index.
            foreach (var f in info.Entrys[0].Fields) Console.WriteLine("  " + f.Key + " = " + Show(view.Model.GetValue(f.Key)) + (view.GetControl(f.Key).Enabled ? "" : " [locked]"));
            foreach (var entity in info.Entrys.Skip(1))
            {
                var rows = view.Model.GetEntityDataObject(entity);
                // An entity with no data object counts as having zero rows.
                for (int i = 0; i < (rows?.Count ?? 0); i++)
                {
                    Console.WriteLine("  " + entity.Key + "[" + i + "] " + string.Join(", ", entity.Fields.Select(f => f.Key + "=" + Show(view.Model.GetValue(f.Key, i)))));
                }
            }
        }

        /// <summary>
        /// A base-data value shows as Id, Number and Name, a collection shows as its count in
        /// brackets, and anything else goes through Convert.ToString, which turns null into an
        /// empty string.
        /// </summary>
        private static string Show(object v) => v is DynamicObject d ? d["Id"] + " " + d["Number"] + " " + d["Name"] : v is DynamicObjectCollection c ? "[" + c.Count + "]" : Convert.ToString(v);

        private static string Describe(DynamicObject r) => string.Join(", ", r.PropertyNames.Select(n => n + "=" + Show(r[n])));
    }
}
