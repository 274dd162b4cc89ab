/*
 * WPF UserControl whose constructor loads the companion XAML, creating its named elements.
 */
using System.Windows.Controls;

namespace ScoreboardConnectApp.Views.Cards
{
    public partial class ScoreboardLiveCard : UserControl
    {
        public ScoreboardLiveCard()
        {
            InitializeComponent();
        }
    }
}
