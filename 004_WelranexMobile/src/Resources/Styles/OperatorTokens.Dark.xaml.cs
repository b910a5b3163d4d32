/*
 * Backs a XAML resource dictionary whose entries are declared in markup.
 */
namespace Welranex.Mobile.Resources.Styles;

public partial class OperatorTokensDark : ResourceDictionary
{
    /// <summary>
    /// InitializeComponent loads the markup's resources into this dictionary.
    /// </summary>
    public OperatorTokensDark() => InitializeComponent();
}
