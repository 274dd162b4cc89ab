/*
 * WPF UserControl; its constructor builds the element tree from the paired XAML.
 */
using System.Windows.Controls;

namespace ScoreboardConnectApp.Views.Cards
{
    public partial class MatchUpdateCard : UserControl
    {
        public MatchUpdateCard()
        {
            InitializeComponent();
        }
    }
}
