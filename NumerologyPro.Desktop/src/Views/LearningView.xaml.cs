/*
 * Code-behind whose constructor only loads the learning page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class LearningView
{
    public LearningView()
    {
        InitializeComponent();
    }
}
