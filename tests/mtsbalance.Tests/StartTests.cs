/*
 * Walks the first run, adding and editing numbers, and the settings page through a PhoneDevice,
 * checking the text of the screen each call returns. The constructor runs before each test, since
 * xUnit builds a new instance per test. AddFirstNumber fills the form from the empty list and
 * keeps the default operator and region. Row slices one numbered list entry out of a screen, so
 * row-level asserts do not match text from another row. The last test also switches the main
 * number and reads it back through a new ApplicationSettings.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using braravex.w7p.mtsbalance;
using Microsoft.Phone.Marketplace;
using Phone;
using Xunit;

namespace mtsbalance.Tests
{
    /// <summary>The start and the number jobs, as a user goes through them on the phone.</summary>
    [Collection("phone")]
    public class StartTests
    {
        readonly PhoneDevice phone = new PhoneDevice();

        public StartTests()
        {
            Fresh.Reset();
        }

        string AddFirstNumber()
        {
            phone.Tap("btnAddFirstPhone");
            phone.Type("txtPhoneNumber", "9161234567");
            phone.Type("pbPassword", "Pa55word");
            return phone.Tap("сохранить");
        }

        /// <summary>The lines of list row n of the screen.</summary>
        static string Row(string screen, int n)
        {
            var lines = screen.Split('\n');
            // The pattern needs ")" right after n, so n = 1 matches "  1)" but not "  11)". If no
            // row matches, FindIndex gives -1 and the slice starts from the first line.
            int i = Array.FindIndex(lines, l => Regex.IsMatch(l, @"^\s+" + n + @"\)"));
            // Takes the lines after the header up to the next numbered header. For "  1)", "
            // a", "  2)" and n = 1 this gives "    a".
            return string.Join("\n", lines.Skip(i + 1).TakeWhile(l => !Regex.IsMatch(l, @"^\s+\d+\)")));
        }

        [Fact]
        public void SplashShowsTheVersionThenTheNumberListOfAFirstRun()
        {
            var screen = phone.Start();
            Assert.Contains("== SplashScreenPage", screen);
            Assert.Contains("tbVersionWhite: \"v1.0\"", screen);
            // Searching only after the splash marker shows that the number list comes after the
            // splash.
            Assert.Contains("== PhonesPage", screen.Substring(screen.IndexOf("== SplashScreenPage")));
            Assert.Contains("btnAddFirstPhone", screen);
        }

        [Fact]
        public void AnMtsNumberIsSavedAndShownOnTheMainPageWhichBackLeaves()
        {
            phone.Start();
            var screen = AddFirstNumber();
            Assert.Contains("== MainPagePivot", screen);
            // The ten digits typed are shown grouped as "+7 916 123 45 67"; "Red Energy" comes
            // from the default operator pick.
            Assert.Contains("\"+7 916 123 45 67\"", screen);
            Assert.Contains("\"Red Energy\"", screen);
            Assert.Equal("9161234567", App.AppSettings.MainPhone);
            // Back on the main page closes the app rather than returning to the list.
            Assert.Contains("(the app has closed)", phone.Back());
            Assert.True(phone.Closed);
        }

        [Fact]
        public void WrongLengthEmptyPasswordAndASecondTrialNumberAreRefused()
        {
            phone.Start();
            phone.Tap("btnAddFirstPhone");
            phone.Type("txtPhoneNumber", "916123456");
            phone.Type("pbPassword", "Pa55word");
            // Nine digits are refused; OK keeps the form open, so the next Type calls fix the same
            // fields.
            Assert.Contains("Введите 10 цифр телефона", phone.Tap("сохранить"));
            phone.Ok();
            phone.Type("txtPhoneNumber", "9161234567");
            phone.Type("pbPassword", string.Empty);
            Assert.Contains("Введите пароль", phone.Tap("сохранить"));
            phone.Ok();
            phone.Type("pbPassword", "Pa55word");
            phone.Tap("сохранить");
            phone.Tap("rectSettings");
            // With a trial licence, the list page's add item is refused once one number is saved.
            Assert.Contains("В демо режиме доступен только один телефон", phone.Tap("добавить"));
        }

        [Fact]
        public void ThePasswordHelpOpensClosesAndFollowsTheOperator()
        {
            phone.Start();
            phone.Tap("btnAddFirstPhone");
            var screen = phone.Tap("rectPasswordHelp");
            Assert.Contains("Что бы задать пароль от Интернет-Помощника:", screen);
            Assert.Contains("\"Пароль не отправляется никуда, кроме сайта МТС, и хранится только на Вашем телефоне.\"", screen);
            // A second tap hides the help, and after the operator pick the help text follows the
            // new operator.
            Assert.DoesNotContain("Интернет-Помощника", phone.Tap("rectPasswordHelp"));
            phone.Pick("lpOperator", 2);
            Assert.Contains("Что бы задать пароль от Сервис-Гида:", phone.Tap("rectPasswordHelp"));
        }

        [Fact]
        public void EditingANumberThenBackRestoresIt()
        {
            phone.Start();
            AddFirstNumber();
            phone.Tap("rectSettings");
            phone.Tap("rectEdit");
            Assert.Contains("\"9160000000\"", phone.Type("txtPhoneNumber", "9160000000"));
            // Back discards the typed number: the row and the view model keep the saved
            // 9161234567.
            var screen = phone.Back();
            Assert.Contains("== PhonesPage", screen);
            Assert.Contains("\"9161234567\"", Row(screen, 1));
            Assert.Equal("9161234567", App.ViewModel.BalanceInfos.Single().Phone);
        }

        [Fact]
        public void TheSettingsPageOpensWithItsSwitchPickerAndCheckBoxes()
        {
            phone.Start();
            AddFirstNumber();
            phone.Tap("rectSettings");
            var screen = phone.Tap("настройки");
            Assert.Contains("== ApplicationSettingsPage", screen);
            // These are the defaults a first run shows: auto-update off, a 30-minute period, Wi-Fi
            // only on, refresh-all off.
            Assert.Contains("ToggleSwitch tsAutoupdate: Автообновление: Выключено [off]", screen);
            Assert.Contains("ListPicker lpAutoupdatePeriod: Период обновления = 30 минут", screen);
            Assert.Contains("CheckBox chkAutoupdateOnlyOnWifi: [x]", screen);
            Assert.Contains("CheckBox chkRefreshAllPhones: [ ]", screen);
        }

        [Fact]
        public void WithTheLicenceASecondNumberIsAddedAndMadeMain()
        {
            LicenseInformation.Trial = false;
            phone.Start();
            AddFirstNumber();
            phone.Tap("rectSettings");
            phone.Tap("добавить");
            phone.Type("txtPhoneNumber", "9161234567");
            phone.Type("pbPassword", "Pa55word");
            // Saving a number that is already listed is refused, and OK leaves the form open.
            Assert.Contains("Этот телефон уже есть с списке", phone.Tap("сохранить"));
            phone.Ok();
            phone.Pick("lpOperator", 2);
            phone.Type("txtPhoneNumber", "9261234567");
            phone.Type("pbPassword", "Mega1pass");
            var screen = phone.Tap("сохранить");
            // The first number stays main; only non-main rows carry btnMakeMain.
            Assert.Contains("\"основной\"", Row(screen, 1));
            Assert.Contains("btnMakeMain", Row(screen, 2));

            // Nor may an edit give a number that is in the list already.
            phone.Tap("rectEdit", 2);
            phone.Type("txtPhoneNumber", "9161234567");
            Assert.Contains("Этот телефон уже есть с списке", phone.Tap("сохранить"));
            phone.Ok();
            // After the refusal, Back restores row 2 to its saved number.
            Assert.Contains("\"9261234567\"", Row(phone.Back(), 2));

            screen = phone.Tap("btnMakeMain");
            Assert.Contains("\"основной\"", Row(screen, 2));
            Assert.Contains("btnMakeMain", Row(screen, 1));
            Assert.Equal("9261234567", App.ViewModel.MainPhone);
            // One converter shows for the main number and the inverted one for any other, here the
            // old main.
            Assert.Equal(Visibility.Visible, MainPhoneVisibilityConverter.Convert("9261234567"));
            Assert.Equal(Visibility.Visible, MainPhoneInvertedVisibilityConverter.Convert("9161234567"));
            // The new main number must also come back through a fresh read of the settings.
            IsolatedStorageSettings.Reset();
            Assert.Equal("9261234567", new ApplicationSettings().MainPhone);
        }
    }
}
