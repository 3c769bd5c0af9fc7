/*
 * Edits one of two template files in the Templates folder under the application's base directory.
 * The drop-down picks the file, and the tree shows the template as a root node with each element,
 * and each element's Children, as a node whose Tag is that object. The property grid edits the
 * selected Tag in place. Add, copy and delete change the lists inside _template, then rebuild the
 * whole tree and reselect the affected object by reference. Save writes _template back to the path
 * it was loaded from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PrintTemplateEditor
{
    /// <summary>
    /// 模板编辑主窗口：选择 80/40 mm 模板文件，树形显示元素，属性表编辑所选元素。
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The order matches the drop-down items, so the selected index picks the file.
        /// </summary>
        private static readonly string[] Files = { "kitchen_80.tpl", "kitchen_40.tpl" };
        private readonly ComboBox _file = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly PropertyGrid _grid = new PropertyGrid { Dock = DockStyle.Fill };
        private KitchenPrintTemplate _template;
        private string _path;

        public static string TemplateDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

        public MainForm()
        {
            Text = "打印模板设置";
            ClientSize = new Size(820, 560);
            StartPosition = FormStartPosition.CenterScreen;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4) };
            _file.Items.AddRange(new object[] { "80 mm 模板", "40 mm 模板" });
            bar.Controls.Add(_file);
            bar.Controls.Add(MakeButton("新增", (_, __) => AddElement()));
            bar.Controls.Add(MakeButton("复制", (_, __) => CopyElement()));
            bar.Controls.Add(MakeButton("删除", (_, __) => DeleteElement()));
            bar.Controls.Add(MakeButton("保存", (_, __) => Save()));

            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(_tree);
            split.Panel2.Controls.Add(_grid);
            Controls.Add(split);
            Controls.Add(bar);
            Load += (_, __) => split.SplitterDistance = 300;

            _tree.AfterSelect += (_, e) => _grid.SelectedObject = e.Node?.Tag;
            _grid.PropertyValueChanged += (_, __) =>
            {
                // A node's text is copied from DisplayName when the tree is built, so it is
                // refreshed here after each grid edit.
                if (_tree.SelectedNode?.Tag is PrintTemplateElement el) _tree.SelectedNode.Text = el.DisplayName;
            };
            // Subscribing before setting the index makes the next line load the 80 mm file while
            // the constructor runs. In the reverse order nothing would load until the user changed
            // the selection.
            _file.SelectedIndexChanged += (_, __) => LoadTemplate(Path.Combine(TemplateDir, Files[_file.SelectedIndex]));
            _file.SelectedIndex = 0;
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, Width = 70 };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// _path is kept even when loading fails. Then _template stays null, a warning is shown and
        /// the tree is emptied, so add and save do nothing until a file loads.
        /// </summary>
        public void LoadTemplate(string path)
        {
            _path = path;
            _template = null;
            try
            {
                var template = KitchenPrintTemplate.LoadFromFile(path);
                if (template.General.Count == 0) throw new InvalidDataException("文件中没有模板元素。");
                _template = template;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开模板文件：{path}\r\n{ex.Message}", "打印模板设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshTree(null);
        }

        private void RefreshTree(object select)
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            // The grid is cleared because the objects it showed may no longer be in the rebuilt
            // tree.
            _grid.SelectedObject = null;
            if (_template != null)
            {
                var root = new TreeNode($"模板 ({Path.GetFileName(_path)})") { Tag = _template };
                AddNodes(root.Nodes, _template.General);
                _tree.Nodes.Add(root);
                _tree.ExpandAll();
                // A null select picks the root node, which shows the template itself in the grid.
                // A tag that is not found leaves no node selected.
                _tree.SelectedNode = Find(_tree.Nodes, select ?? _template);
            }
            _tree.EndUpdate();
        }

        /// <summary>
        /// Recurses through Children, so nesting of any depth is mirrored in the tree.
        /// </summary>
        private static void AddNodes(TreeNodeCollection nodes, List<PrintTemplateElement> elements)
        {
            foreach (var el in elements)
            {
                var node = new TreeNode(el.DisplayName) { Tag = el };
                AddNodes(node.Nodes, el.Children);
                nodes.Add(node);
            }
        }

        private static TreeNode Find(TreeNodeCollection nodes, object tag)
        {
            foreach (TreeNode node in nodes)
            {
                // Reference equality finds the exact object, so a fresh copy is told apart from
                // its original.
                if (ReferenceEquals(node.Tag, tag)) return node;
                var found = Find(node.Nodes, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The list that holds the selected element: the template's or its loop element's.
        /// </summary>
        private List<PrintTemplateElement> ParentList(TreeNode node)
        {
            // For a top-level element the parent node's Tag is the template rather than an
            // element, so General is used. The same holds for the root node, whose Parent is null.
            return node?.Parent?.Tag is PrintTemplateElement parent ? parent.Children : _template.General;
        }

        public void AddElement()
        {
            if (_template == null) return;
            var added = new PrintTemplateElement();
            var node = _tree.SelectedNode;
            // With a loop element selected, the new element is appended as its last child. With
            // any other element, it is inserted right after that element in the same list. With
            // the root or nothing selected, it is appended to General.
            if (node?.Tag is PrintTemplateElement el && !string.IsNullOrWhiteSpace(el.ArrayName))
                el.Children.Add(added);
            else if (node?.Tag is PrintTemplateElement sibling)
                ParentList(node).Insert(ParentList(node).IndexOf(sibling) + 1, added);
            else
                _template.General.Add(added);
            RefreshTree(added);
        }

        public void CopyElement()
        {
            // The clone is inserted right after the original in the same list and becomes the
            // selection.
            if (!(_tree.SelectedNode?.Tag is PrintTemplateElement el)) return;
            var list = ParentList(_tree.SelectedNode);
            var copy = el.Clone();
            list.Insert(list.IndexOf(el) + 1, copy);
            RefreshTree(copy);
        }

        public void DeleteElement()
        {
            if (!(_tree.SelectedNode?.Tag is PrintTemplateElement el)) return;
            ParentList(_tree.SelectedNode).Remove(el);
            // After a delete the root node is selected.
            RefreshTree(null);
        }

        public void Save()
        {
            if (_template == null) return;
            try
            {
                // On failure the edits stay in memory, so Save can be tried again.
                _template.SaveToFile(_path);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "打印模板设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
