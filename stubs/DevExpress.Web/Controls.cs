// Stand-in for the DevExpress web controls that the portal uses. Each control is the System.Web
// control that does the same work, with only the members the portal calls added on top.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DevExpress.Web
{
    public class ASPxLabel : Label { }

    public class ASPxImage : Image { }

    public class ASPxButton : Button { }

    public class ASPxCheckBox : CheckBox { }

    public class ASPxGridView : GridView { }

    /// <summary>A drop-down list whose Value is the selected item's value, or null when empty.</summary>
    public class ASPxComboBox : DropDownList
    {
        public string ValueField { get => DataValueField; set => DataValueField = value; }
        public string TextField { get => DataTextField; set => DataTextField = value; }

        public object Value
        {
            get => SelectedItem?.Value;
            set
            {
                ClearSelection();
                var item = Items.FindByValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                if (item != null) item.Selected = true;
            }
        }
    }

    /// <summary>A text box that reads and shows its text as a date (yyyy-MM-dd).</summary>
    public class ASPxDateEdit : TextBox
    {
        private const string DateFormat = "yyyy-MM-dd";

        public DateTime Date
        {
            get => DateTime.TryParseExact(Text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date : DateTime.MinValue;
            set => Text = value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
    }

    public class ASPxRadioButtonList : RadioButtonList
    {
        public object Value => SelectedItem?.Value;
    }

    /// <summary>One item of an ASPxListBox, over the list item that is rendered.</summary>
    public class ListEditItem
    {
        private readonly ListItem _item;

        internal ListEditItem(ListItem item) { _item = item; }

        public string Text => _item.Text;
        public object Value => _item.Value;
        public bool Selected { get => _item.Selected; set => _item.Selected = value; }
    }

    /// <summary>A multiple-selection list box whose items are ListEditItems, filled by data binding.</summary>
    [ParseChildren(true)]
    public class ASPxListBox : ListBox
    {
        public ASPxListBox() { SelectionMode = ListSelectionMode.Multiple; }

        public string ValueField { get => DataValueField; set => DataValueField = value; }
        public string TextField { get => DataTextField; set => DataTextField = value; }

        public new IEnumerable<ListEditItem> Items => base.Items.Cast<ListItem>().Select(x => new ListEditItem(x)).ToList();

    }

    /// <summary>
    /// An editor whose Text names the choice, with a drop-down window that holds other controls:
    /// the template is instantiated inside it, so FindControl finds them.
    /// </summary>
    [ParseChildren(true), PersistChildren(false)]
    public class ASPxDropDownEdit : WebControl, INamingContainer
    {
        private readonly TextBox _text = new TextBox { ID = "Text", ReadOnly = true };

        public ASPxDropDownEdit() : base(HtmlTextWriterTag.Div) { }

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(ASPxDropDownEdit)), Browsable(false)]
        public ITemplate DropDownWindowTemplate { get; set; }

        public string Text { get => _text.Text; set => _text.Text = value; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Controls.Add(_text);
            var window = new Panel { ID = "DropDownWindow" };
            Controls.Add(window);
            DropDownWindowTemplate?.InstantiateIn(window);
        }
    }

    /// <summary>A tree with check boxes; the checked nodes are the selection.</summary>
    public class ASPxTreeList : TreeView
    {
        public ASPxTreeList() { ShowCheckBoxes = TreeNodeTypes.All; }

        public List<TreeNode> GetSelectedNodes() => CheckedNodes.Cast<TreeNode>().ToList();
    }
}

namespace DevExpress.Utils
{
    internal static class NamespaceMarker { }
}

namespace DevExpress.Utils.Extensions
{
    internal static class NamespaceMarker { }
}
