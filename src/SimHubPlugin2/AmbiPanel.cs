// PLACEHOLDER: replaced by the real AmbiPanel (issue 6).
namespace User.IxteNia
{
    public class AmbiPanel : System.Windows.Controls.UserControl
    {
        public AmbiPanel(AmbiEngine ambi) { }
    }
}
