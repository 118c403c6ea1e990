/*
 * An empty Windows Forms window that declares no members of its own.
 */
namespace IngeoUpgrade
{
    using System.Windows.Forms;

    public class CheckForm : Form
    {
    }
}
