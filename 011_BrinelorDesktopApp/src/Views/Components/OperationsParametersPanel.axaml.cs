/*
 * Defines an Avalonia user control whose only code builds its layout from the paired markup when
 * the control is constructed.
 */
namespace Brinelor.Desktop.App.Views.Components {
    
    
    /// <summary>
    /// OperationsParametersPanel
    /// </summary>
    public partial class OperationsParametersPanel : global::Avalonia.Controls.UserControl
    {
        
        /// <summary>
        /// OperationsParametersPanel Constructor
        /// </summary>
        public OperationsParametersPanel()
        {
            // This loads the markup-defined children, so any code added here must come after it.
            this.InitializeComponent();
        }
    }
}
