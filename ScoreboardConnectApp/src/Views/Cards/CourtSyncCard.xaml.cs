/*
 * WPF UserControl whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ScoreboardConnectApp.Views.Cards
{
    public partial class CourtSyncCard : UserControl
    {
        public CourtSyncCard()
        {
            InitializeComponent();
        }
    }
}
