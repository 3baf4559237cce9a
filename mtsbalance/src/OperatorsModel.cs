/*
 * Holds a fixed, in-memory catalogue of three mobile operators, each with an ordered list of
 * regions and two blocks of password help text for the user. The list is built on the first read
 * of Operators, and later reads return the same list. Lookups use an operator's index in Operators
 * and a region's index in its operator's Regions, so each Number must equal the item's position.
 * Saved phone entries store only these two integers, and the helper methods turn them back into
 * display text.
 */
using System.Collections.Generic;

namespace braravex.w7p.mtsbalance
{
    /// <summary>
    /// All members are static, so the catalogue is shared by every caller without creating an
    /// instance.
    /// </summary>
    public class OperatorsModel
    {
        /// <summary>
        /// Null until the first read of Operators; FillOperatorsModel is the only code shown that
        /// assigns it.
        /// </summary>
        private static List<Operator> _Operators;

        public static List<Operator> Operators
        {
            get
            {
                // Lazy fill: only the first access builds the lists.
                if (_Operators == null)
                {
                    FillOperatorsModel();
                }

                return _Operators;
            }
        }

        /// <summary>
        /// Builds the three operators, attaches their regions and help texts, and only then stores
        /// the finished list in _Operators.
        /// </summary>
        private static void FillOperatorsModel()
        {
            // Number 0 must match this operator's position in the list built below; the settings
            // page uses index 0 for its 9-digit rule.
            var mts = new Operator
                          {
                              Number = 0,
                              Name = "МТС",
                          };

            // Number 1, the second entry; the settings page applies the 10-digit rule to this
            // index.
            var megafon = new Operator
                              {
                                  Number = 1,
                                  Name = "Мегафон",
                              };

            // Number 2, the third entry, also held to the 10-digit rule.
            var beeline = new Operator
                              {
                                  Number = 2,
                                  Name = "Билайн",
                              };

            // Region Numbers run from 0 to 6 in list order, so Regions[n].Number equals n; the
            // settings page binds the ListPicker's SelectedIndex to the stored RegionNumber, which
            // relies on this.
            mts.Regions = new List<Region>
                              {
                                  new Region
                                      {
                                          // Details is a comma-separated description for display
                                          // only; no code here parses it.
                                          Number = 0,
                                          Name = "Москва и Подмосковье",
                                          Details =
                                              "Белгородская область, Брянская область, Владимирская область, Вологодская область, Воронежская область, Ивановская область, Калужская область, Костромская область, Курская область, Липецкая область, Москва, Московская область, Орловская область, Рязанская область, Смоленская область, Тамбовская область, Тверская область, Тульская область, Ярославская область"
                                      },
                                  new Region
                                      {
                                          Number = 1,
                                          Name = "Северо-запад",
                                          Details =
                                              "Архангельская область, Калининградская область, Республика Карелия, Республика Коми, Ленинградская область, Мурманская область, Ненецкий АО, Новгородская область, Псковская область, Санкт-Петербург"
                                      },
                                  new Region
                                      {
                                          Number = 2,
                                          Name = "Поволжье",
                                          Details =
                                              "Республика Башкортостан, Кировская область, 'Курганская область, Республика Марий Эл, Республика Мордовия, Нижегородская область, Оренбургская область, Пензенская область, 'Пермский край, Самарская область, Саратовская область, 'Свердловская область, Республика Татарстан, 'Тюменская область, Удмуртская Республика, Ульяновская область, 'Ханты-Мансийский АО, 'Челябинская область, Чувашская республика, 'Ямало-Ненецкий АО"
                                      },
                                  new Region
                                      {
                                          Number = 3,
                                          Name = "Юг",
                                          Details =
                                              "Краснодарский край, Республика Адыгея, Республика Северная Осетия - Алания, Владикавказ, Волгоградская область, Республика Дагестан, Республика Ингушетия, Кабардино-Балкарская Республика, Республика Калмыкия, Карачаево-Черкесская Республика, Краснодарский край, Ростовская область, Ставропольский край, Чеченская Республика"
                                      },
                                  new Region
                                      {
                                          Number = 4,
                                          Name = "Сибирь",
                                          Details =
                                              "Республика Алтай, Республика Бурятия, Кемеровская область, Красноярский край, Новосибирская область, Омская область, Томская область, Республика Тыва, Республика Хакасия"
                                      },
                                  new Region
                                      {
                                          Number = 5,
                                          Name = "Дальний Восток",
                                          Details =
                                              "Амурская область, Еврейская АО, Забайкальский край, Иркутская область, Камчатский край, Магаданская область, Приморский край, Республика Саха (Якутия), Сахалинская область, Хабаровский край, Чукотский АО"
                                      },
                                  new Region
                                      {
                                          Number = 6,
                                          Name = "Республика Беларусь",
                                          Details = "Вся страна"
                                      },
                              };

            // Megafon has eight regions (0-7). The 9-digit rule of region 6 applies to operator 0
            // only, so Megafon's region 6 keeps 10-digit numbers.
            megafon.Regions = new List<Region>
                                  {
                                      new Region
                                          {
                                              // Region numbering starts again at 0 for each
                                              // operator, so a stored RegionNumber has meaning
                                              // only together with its operator number.
                                              Number = 0,
                                              Name = "Столичный филиал",
                                              Details = "Московский регион"
                                          },
                                      new Region
                                          {
                                              Number = 1,
                                              Name = "Северо-Западный филиал",
                                              Details =
                                                  "Архангельская область, Вологодская область, Ивановская область, Калининградская область, Костромская область, Мурманская область, Новгородская область, Петрозаводск и Республика Карелия, Псковская область, Санкт-Петербург и область, Смоленская область, Тверская область, Ярославская область"
                                          },
                                      new Region
                                          {
                                              Number = 2,
                                              Name = "Кавказский филиал",
                                              Details =
                                                  "Белгородcкая область, Воронежская область, Краснодарский край, Липецкая область, Республика Адыгея, Республика Дагестан, Республика Ингушетия, Республика Кабардино-Балкария, Республика Карачаево-Черкесия, Республика Северная Осетия, Ростовская область, Ставропольский край, Тамбовская область, Чеченская Республика"
                                          },
                                      new Region
                                          {
                                              Number = 3,
                                              Name = "Поволжский филиал",
                                              Details =
                                                  "Астраханская область, Волгоградская область, Оренбургская область, Пензенская область, Республика Башкортостан, Республика Калмыкия, Республика Марий Эл, Республика Мордовия, Республика Татарстан, Самарская область, Саратовская область, Ульяновская область, Чувашская Республика"
                                          },
                                      new Region
                                          {
                                              Number = 4,
                                              Name = "Уральский филиал",
                                              Details =
                                                  "Кировская область, Курганская область, Пермский край, Республика Коми, Свердловская область, Тюменская область, Удмуртская Республика, Ханты-Мансийский АО, Челябинская область, Ямало-Ненецкий АО"
                                          },
                                      new Region
                                          {
                                              Number = 5,
                                              Name = "Центральный филиал",
                                              Details =
                                                  "Брянская область, Владимирская область, Калужская область, Курская область, Н.Новгород и область, Орловская область, Рязанская область, Тульская область"
                                          },
                                      new Region
                                          {
                                              Number = 6,
                                              Name = "Сибирский филиал",
                                              Details =
                                                  "Алтайский край, Кемеровская область, Красноярский край, Новосибирская область, Омская область, Республика Алтай, Республика Тыва, Республика Хакасия, Таймырский МР, Томская область"
                                          },
                                      new Region
                                          {
                                              Number = 7,
                                              Name = "Дальневосточный филиал",
                                              Details =
                                                  "Амурская область, Еврейская автономная область, Забайкальский край, Иркутская область, Камчатский край, Магаданская область, Приморский край, Республика Бурятия, Республика Саха (Якутия), Сахалинская область, Хабаровский край, Чукотский АО"
                                          },
                                  };

            // A single catch-all region at index 0; a stored RegionNumber above 0 for this
            // operator would be out of range on lookup.
            beeline.Regions = new List<Region>
                                  {
                                      new Region
                                          {Number = 0, Name = "Все регионы", Details = string.Empty},
                                  };

            // Lines are joined with CR LF so the help shows as separate lines.
            mts.WarningText =
                "Что бы задать пароль от Интернет-Помощника:\r\n" +
                " - Со своего мобильного телефона (или в программе МТС-Коннект) наберите: *111*25#\r\n" +
                "В целях безопасности пароль обязательно должен состоять из 6-10 символов и содержать не менее одной цифры, одной строчной и одной заглавной латинской буквы.";

            // Each operator has its own WarningTextRed; the three texts follow the same pattern
            // and differ only in the operator they name.
            mts.WarningTextRed = "Пароль не отправляется никуда, кроме сайта МТС, и хранится только на Вашем телефоне.";

            // Help text for operator 1: two lines joined with CR LF.
            megafon.WarningText =
                "Что бы задать пароль от Сервис-Гида:\r\n" +
                " - Наберите команду *105*00# на телефоне и нажмите клавишу вызова, новый пароль будет отправлен Вам в SMS.";

            megafon.WarningTextRed = "Пароль не отправляется никуда, кроме сайта Мегафона, и хранится только на Вашем телефоне.";

            // Three lines joined with CR LF; the last one sends the user to a website to replace
            // the temporary password with a permanent one.
            beeline.WarningText =
                "Что бы задать пароль от личного кабинета:\r\n" +
                " - Позвоните со своего телефона на бесплатный номер *110*9# и получите SMS с временным паролем к системе.\r\n" +
                "Зайдите с компьютера на https://uslugi.beeline.ru/ и смените временный пароль на постоянный.";

            beeline.WarningTextRed = "Пароль не отправляется никуда, кроме сайта Билайна, и хранится только на Вашем телефоне.";

            // The order of the Add calls below fixes the indexes used everywhere: 0, 1 and 2.
            var operators = new List<Operator>();

            operators.Add(mts);
            operators.Add(megafon);
            operators.Add(beeline);

            // Assigned last, after every operator is complete.
            _Operators = operators;
        }

        /// <summary>
        /// Получить наименование оператора по коду.
        /// </summary>
        /// <param name="number">Номер оператора</param>
        /// <returns>Наименование оператора</returns>
        public static string GetOperatorName(int number)
        {
            // Indexes the list directly, so a number outside 0-2 throws
            // ArgumentOutOfRangeException instead of returning null.
            return Operators[number].Name;
        }

        /// <summary>
        /// Получить наименование региона по коду оператора и коду региона.
        /// </summary>
        /// <param name="operatorNumber">Код оператора</param>
        /// <param name="regionNumber">Код региона</param>
        /// <returns>Наименование региона</returns>
        public static string GetRegionName(int operatorNumber, int regionNumber)
        {
            // Example: GetRegionName(2, 0) returns the only region of the third operator, while
            // GetRegionName(2, 1) throws because that list has one item.
            return Operators[operatorNumber].Regions[regionNumber].Name;
        }

        /// <summary>
        /// Оператор и регион в виде текста для контрола.
        /// </summary>
        /// <param name="bi">Информация о телефоне и его балансе</param>
        /// <returns>Оператор в скобках и наименование региона</returns>
        public static string GetOperatorAndRegionAsText(BalanceInfo bi)
        {
            // The operator is formatted through Operator.ToString, which returns its Name, so the
            // result is the operator name in square brackets, a space, then the region name.
            return string.Format("[{0}] {1}", Operators[bi.Operator], Operators[bi.Operator].Regions[bi.RegionNumber].Name);
        }

        /// <summary>
        /// Same text as the BalanceInfo overload, for callers that hold the two numbers directly;
        /// for example (0, 6) gives the first operator's name in brackets followed by the name of
        /// its seventh region.
        /// </summary>
        public static string GetOperatorAndRegionAsText(int operatorNumber, int regionNumber)
        {
            return string.Format("[{0}] {1}", Operators[operatorNumber],
                                 Operators[operatorNumber].Regions[regionNumber].Name);
        }
    }

    /// <summary>
    /// One selectable area of an operator; ToString lets list controls show the Name without a
    /// display template.
    /// </summary>
    public class Region
    {
        /// <summary>
        /// Equal to the region's index in its operator's Regions list.
        /// </summary>
        public int Number { get; set; }
        public string Name { get; set; }
        public string Details { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Operator
    {
        public int Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The index in this list is what a phone entry stores as its region number.
        /// </summary>
        public List<Region> Regions { get; set; }
        /// <summary>
        /// Multi-line help text whose lines are separated by CR LF.
        /// </summary>
        public string WarningText { get; set; }
        public string WarningTextRed { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
