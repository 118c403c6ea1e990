/*
 * A window that shows text lines, one per entry, in a list box filling the whole form.
 */
namespace IngeoUpgrade
{
    using System.Windows.Forms;

    public class IngeoUpgradeInfoForm : Form
    {
        private ListBox lines = new ListBox();

        public IngeoUpgradeInfoForm()
        {
            lines.Dock = DockStyle.Fill;
            Controls.Add(lines);
        }

        /// <summary>
        /// Lines are kept in the order they are added and never removed.
        /// </summary>
        public void Add(string line)
        {
            lines.Items.Add(line);
        }
    }
}
