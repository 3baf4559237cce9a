/*
 * Page that only loads its markup; MainViewModel navigates here from an error prompt.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace braravex.w7p.mtsbalance
{
    public partial class UnlockDetailsPage : PhoneApplicationPage
    {
        // Constructor
        public UnlockDetailsPage()
        {
            InitializeComponent();
        }
    }
}
