using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web;
using time.track.logic.Dtos;

namespace time.track_portal
{
    /// <summary>
    /// Employee picker: departments with their employees, checkable. Checking a department chooses
    /// all its employees.
    /// </summary>
    public class SelectionTree : UserControl
    {
        public ASPxTreeList TreeDeps;
        public ASPxDropDownEdit DdNodes;

        /// <summary>
        /// The tree is built on every request, before the posted check boxes are read, so the
        /// checked nodes are known on postback.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            var employees = ((BasePageExtended)Page).EmployeeDetails.EmployeeList;
            foreach (var department in employees.GroupBy(x => x.DepartmentName ?? string.Empty))
            {
                var node = new TreeNode(department.Key, string.Empty) { SelectAction = TreeNodeSelectAction.None };
                foreach (var employee in department)
                    node.ChildNodes.Add(new TreeNode(employee.Name, employee.IdEmployees.ToString()) { SelectAction = TreeNodeSelectAction.None });
                TreeDeps.Nodes.Add(node);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack)
                DdNodes.Text = string.Join(", ", SelectedEmployeeNodes().Select(x => x.Text));
        }

        public List<EmployeeReportDto> GetSelectedNodesReport() =>
            SelectedEmployeeNodes().Select(x => new EmployeeReportDto { IdEmployees = Guid.Parse(x.Value) }).ToList();

        private IEnumerable<TreeNode> SelectedEmployeeNodes() =>
            TreeDeps.GetSelectedNodes()
                .SelectMany(x => x.Depth == 0 ? x.ChildNodes.Cast<TreeNode>() : new[] { x })
                .GroupBy(x => x.Value)
                .Select(g => g.First());
    }
}
