/*
 * WPF UserControl whose content is built from XAML when constructed.
 */
using System.Windows.Controls;

namespace ScoreboardConnectApp.Views.Cards
{
    public partial class EventLogCard : UserControl
    {
        public EventLogCard()
        {
            InitializeComponent();
        }
    }
}
