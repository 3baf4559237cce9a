/*
 * Edits one phone entry, either an existing BalanceInfo found by the "phone" query value or a new
 * blank one, by binding the page directly to it. Because edits go straight into the shared object,
 * the original number, password, region and operator are copied first and written back when the
 * user presses Back. Saving checks the number's length for the chosen operator and region,
 * requires a password, rejects duplicate numbers, updates the main phone and saves the settings.
 * It then goes back, or on first run moves on to the main page.
 */
namespace braravex.w7p.mtsbalance
{
    using System;
    using System.Linq;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using Microsoft.Phone.Controls;

    public partial class PhoneSettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// The object being edited; for an existing phone this is the same instance held in
        /// App.ViewModel.BalanceInfos.
        /// </summary>
        private BalanceInfo bi;
        /// <summary>
        /// True when the page was opened with the "new" query key; it decides whether Save adds bi
        /// to the list.
        /// </summary>
        private bool IsNewPhone = false;
        /// <summary>
        /// Set for the current main phone, or for a new phone when no main phone exists yet; Save
        /// then copies the number into MainPhone.
        /// </summary>
        private bool IsMainPhone = false;
        /// <summary>
        /// Snapshot taken before the bindings can change bi; the back-key handler writes it back to
        /// undo edits.
        /// </summary>
        private string origPhone;
        private string origPassword;
        private int origRegion;
        private int origOperator;

        public PhoneSettingsPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // У нас уже есть данные
            if (bi != null) return;

            // "phone" is checked first, so it wins if both keys are present; with neither key, bi
            // stays null.
            if (NavigationContext.QueryString.ContainsKey("phone"))
            {
                var phone = NavigationContext.QueryString["phone"];
                // Single throws if the number is missing or appears twice, which is why Save
                // refuses duplicate numbers.
                bi = App.ViewModel.BalanceInfos.Single(c => c.Phone == phone);

                // A reference comparison: true only for the very object the view model treats as
                // main.
                if (bi == App.ViewModel.MainBalanceInfo)
                {
                    IsMainPhone = true;
                }

                origPhone = bi.Phone;
                origPassword = bi.Password;
                origRegion = bi.RegionNumber;
                origOperator = bi.Operator;
            }
            else if (NavigationContext.QueryString.ContainsKey("new"))
            {
                // A blank entry that is not in the list until Save adds it; the orig fields keep
                // their defaults of null and 0.
                bi = new BalanceInfo(string.Empty, string.Empty, string.Empty);
                IsNewPhone = true;
            }

            // Set before the bindings below, so their paths resolve against bi.
            DataContext = bi;

            // TwoWay: picking an operator writes its index into bi.Operator, and the stored index
            // selects it when the page loads.
            var optBind = new Binding(@"Operator") { Mode = BindingMode.TwoWay };
            lpOperator.SetBinding(Microsoft.Phone.Controls.ListPicker.SelectedIndexProperty, optBind);

            // The region choices follow the operator picker: when its selected Operator changes,
            // lpRegion gets that operator's Regions list.
            var regBind = new Binding(@"SelectedItem.Regions")
            {
                Mode = BindingMode.OneWay,
                ElementName = "lpOperator"
            };
            lpRegion.SetBinding(Microsoft.Phone.Controls.ListPicker.ItemsSourceProperty, regBind);

            // Bound after ItemsSource so the stored index selects within the current operator's
            // regions.
            var regSelBind = new Binding(@"RegionNumber") { Mode = BindingMode.TwoWay };
            lpRegion.SetBinding(Microsoft.Phone.Controls.ListPicker.SelectedIndexProperty, regSelBind);

            base.OnNavigatedTo(e);
        }

        private void txtPhoneNumber_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter moves focus from the text box to the page itself.
                Focus();
            }
        }

        private void pbPassword_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Focus();
            }
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            // On first run the back stack is emptied, so Back from here leaves the app instead of
            // returning to earlier pages.
            if (App.ViewModel.IsFirstRun)
            {
               while(NavigationService.CanGoBack)
                {
                    NavigationService.RemoveBackEntry();
                }
            }

            // Undoes edits made through the two-way bindings; for a new phone this writes null and
            // 0 into the unsaved object.
            bi.Phone = origPhone;
            bi.Password = origPassword;
            bi.RegionNumber = origRegion;
            bi.Operator = origOperator;
        }

        private void ApplicationBarSaveButton_Click(object sender, EventArgs e)
        {
            // Length rules by operator index: operator 0 needs 9 characters in region 6 and 10
            // elsewhere, and operators 1 and 2 need 10. Any other operator value skips the check,
            // and only the length is checked, not that the characters are digits.
            switch(bi.Operator)
            {
                case 0://мтс
                    if (bi.RegionNumber == 6)
                    {
                        if ((txtPhoneNumber.Text.Length != 9))
                        {
                            MessageBox.Show("Введите 9 цифр телефона");
                            return;
                        }
                    }
                    else if ((txtPhoneNumber.Text.Length != 10))
                    {
                        MessageBox.Show("Введите 10 цифр телефона");
                        return;
                    }
                    break;
                case 1://мегафон
                case 2://билайн
                    if ((txtPhoneNumber.Text.Length != 10))
                    {
                        MessageBox.Show("Введите 10 цифр телефона");
                        return;
                    }
                    break;
            }

            // Checked after the number, so an invalid number is reported first.
            if (pbPassword.Password.Length == 0)
            {
                MessageBox.Show("Введите пароль");
                return;
            }

            // Copied from the controls at this point, so bi holds exactly the values that passed
            // the checks.
            bi.Phone = txtPhoneNumber.Text;
            bi.Password = pbPassword.Password;
            // Read before bi is added to the list, so it reflects the state in which the page was
            // opened.
            bool bFirstRun = App.ViewModel.IsFirstRun;
            
            // Добавим в список
            if (IsNewPhone)
            {
                // Duplicates are rejected because other code looks phones up with Single and would
                // throw on two equal numbers. An edited phone is already in the list, so it is
                // checked below for a second entry with its number.
                if (App.ViewModel.BalanceInfos.SingleOrDefault(c => c.Phone == bi.Phone) == null)
                {
                    App.ViewModel.BalanceInfos.Add(bi);

                    // Если это первый телефон, то будет считаться главным
                    if (App.ViewModel.MainBalanceInfo == null)
                    {
                        IsMainPhone = true;
                    }
                }
                else
                {
                    MessageBox.Show("Этот телефон уже есть с списке");
                    return;
                }
            }
            else if (App.ViewModel.BalanceInfos.Count(c => c.Phone == bi.Phone) > 1)
            {
                // A count above 1 means another entry besides bi has this number.
                MessageBox.Show("Этот телефон уже есть с списке");
                return;
            }

            if(IsMainPhone)
            {
                // The main phone is identified by its number string, so changing the main phone's
                // number must also update MainPhone.
                App.ViewModel.MainPhone = txtPhoneNumber.Text;
            }

            // Saved only after the list and main-phone changes are complete.
            App.ViewModel.SaveSettings();

            if(bFirstRun)     
            {
                // Removes the entry below this page, so Back from the main page does not return to
                // it.
                if (NavigationService.CanGoBack)
                {
                    NavigationService.RemoveBackEntry();
                }
                // The main page opens on the main phone's entry.
                App.ViewModel.SelectedBalanceInfo = App.ViewModel.MainBalanceInfo;
                var mainPage = new Uri("/MainPage.xaml", UriKind.Relative);
                ((App)Application.Current).RootFrame.Navigate(mainPage);
            }
            else
            {
                NavigationService.GoBack();
            }
        }

        private void rectPasswordHelp_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // A height of 0 means the help panel is collapsed, so the tap expands it; any other
            // height collapses it.
            if(spPasswordHelp.Height == 0)
            {
            	SlideDownPasswordHelp.Begin();
            	return;
            }
            
            SlideUpPasswordHelp.Begin();
        }

        private void tbPassword_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Tapping a label focuses the control it names; the region and operator labels below
            // do the same.
            pbPassword.Focus();
        }

        private void tbRegion_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            lpRegion.Focus();
        }

        private void tbOperator_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            lpOperator.Focus();
        }

        private void lpRegion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only MTS's region 6 (Belarus) has 9-digit numbers, as the Save check says.
            if(lpOperator.SelectedIndex == 0 && lpRegion.SelectedIndex == 6)
            {
                tbPhoneNumber.Text = "Номер телефона (9 цифр)";
                // MaxLength keeps typed input within the length the Save check requires, for
                // example 9 for operator 0, region 6.
                txtPhoneNumber.MaxLength = 9;
            }
            else
            {
                tbPhoneNumber.Text = "Номер телефона (10 цифр)";
                txtPhoneNumber.MaxLength = 10;
            }
        }
    }
}
