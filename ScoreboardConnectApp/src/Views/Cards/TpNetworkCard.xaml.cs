/*
 * WPF UserControl that builds its visuals from XAML on construction.
 */
using System.Windows.Controls;

namespace ScoreboardConnectApp.Views.Cards
{
    public partial class TpNetworkCard : UserControl
    {
        public TpNetworkCard()
        {
            InitializeComponent();
        }
    }
}
