/*
 * Drives the editor's form through a copy, a delete, an add and one edit on the 80 mm template
 * file. It then checks that the file written by Save keeps the unchanged fields and is read the
 * same way by both the editor's and the service's loaders. A last check covers a template whose
 * width is null.
 */
using System.Windows.Forms;
using PrintTemplateEditor;
using Xunit;
using ServiceTemplate = PrintService.KitchenPrintTemplate;

namespace PrintSystem.Tests;

public class EditorTests
{
    [Fact]
    public void EditingTheServicesDefaultLayoutSavesWhatChangedAndKeepsTheRest()
    {
        PrintService.PrintTemplateCache.LoadAll();
        // The file is read right after PrintTemplateCache.LoadAll, so the test relies on it
        // existing at this path.
        string path = Path.Combine(MainForm.TemplateDir, "kitchen_80.tpl");
        // A legacy "arryname", and an element hidden and printed even when empty.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"arrayname\"", "\"arryname\"")
            .Replace("{ \"value\": \"zona_name\",", "{ \"visible\": false, \"skipIfEmpty\": false, \"value\": \"zona_name\","));

        // The constructor loads kitchen_80.tpl because the drop-down starts at index 0.
        using (var form = new MainForm())
        {
            // The tree is reached through the control hierarchy, because the field holding it is
            // private.
            var tree = form.Controls.OfType<SplitContainer>().Single().Panel1.Controls.OfType<TreeView>().Single();
            var root = tree.Nodes[0];
            var loop = root.Nodes.Cast<TreeNode>().Single(n => n.Text == "循环: items");
            tree.SelectedNode = loop.Nodes.Cast<TreeNode>().Single(n => n.Text == "remark");
            ((PrintTemplateElement)tree.SelectedNode.Tag).Format = "** %s\n";
            // The first top-level node is group_name, so copying it gives the two leading
            // group_name values asserted below.
            tree.SelectedNode = root.Nodes[0];
            form.CopyElement();
            tree.SelectedNode = root.Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith("-----"));
            form.DeleteElement();
            // With the loop selected, the added element becomes its last child, which is the
            // trailing null among the asserted child values.
            tree.SelectedNode = loop;
            form.AddElement();
            form.Save();
        }

        var saved = KitchenPrintTemplate.LoadFromFile(path);
        Assert.Equal(new[] { "group_name", "group_name", "desk_name", "zona_name", "user_name", "order_time_short", null }, saved.General.Select(e => e.Value));
        var zona = saved.General[3];
        Assert.False(zona.Visible);
        Assert.False(zona.SkipIfEmpty);
        var items = saved.General[6];
        Assert.Equal("items", items.ArrayName);
        Assert.Equal(new[] { "qty", "user_code", "product_name", "product_name2", "remark", null, null }, items.Children.Select(e => e.Value));
        Assert.Equal("** %s\n", items.Children[4].Format);
        // Save writes the key as "arrayname" even though the file was loaded with the legacy
        // spelling.
        Assert.Contains("\"arrayname\"", File.ReadAllText(path));
        Assert.DoesNotContain("arryname", File.ReadAllText(path));

        // The service loader is given width 80 and must agree on value, format and visibility for
        // each top-level element.
        var service = ServiceTemplate.LoadFromFile(path, 80);
        Assert.Equal(saved.General.Select(e => (e.Value, e.Format, e.Visible)), service.General.Select(e => (e.Value, e.Format, e.Visible)));
        Assert.Equal(items.Children.Select(e => e.Format), service.General[6].Children.Select(e => e.Format));
        File.Delete(path);

        // A width that is not a number keeps the default of 80.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "{ \"width\": null, \"general\": [ { \"value\": \"desk_name\" } ] }");
        var nullWidth = KitchenPrintTemplate.LoadFromFile(file);
        File.Delete(file);
        Assert.Equal((80, "desk_name"), (nullWidth.Width, nullWidth.General.Single().Value));
    }
}
