/*
 * Page shown by normal launches; InitializeComponent loads its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace Mirelin.Maui
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
