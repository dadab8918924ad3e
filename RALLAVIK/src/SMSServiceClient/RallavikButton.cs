using System.Windows.Forms;

namespace RALLAVIK.SMSServiceClient
{
    /// <summary>
    /// The button of the client's forms.
    /// </summary>
    public class RallavikButton : Button
    {
        /// <summary>
        /// The control the button is docked to, if any.
        /// </summary>
        public Control DockingControl { get; set; }
    }
}
