using System;

namespace Evbelix.Kernel
{
    /// <summary>
    /// Глобальные константы приложения
    /// </summary>
    public class AppConfig
    {
        #region "Глобальное Mutex-имя"

        /// <summary>
        /// Глобальное Mutex-имя
        /// </summary>
        public static String MutexName = @"Global\magadanparser";

        #endregion

        #region "Версия кода и прочие его атрибуты"

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgVersion = "2.3.128";
        
        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgBitEdition = "x86";

        #endregion

        #region "Proprietary информация"

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgEvbelixAlias = "Evbelix";

        /// <summary>
        /// Редакция программы
        /// </summary>
        public const String cfgProgramEdition = "PRO";

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgEvbelixAliasSmall = "evbelix";

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgEvbelixSiteDomain = "softvendor.example";

        #endregion

        #region "Конечные точки (endpoints)"

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgURLUpdate = "https://update.softvendor.example/evbelix/evbelix.xml.php?ver=" + cfgProgramEdition + cfgVersion;

        /// <summary>
        /// Откуда мы проверяем активацию ключа
        /// </summary>
        public const string cfgEvbelixActivationDomain = "activation.softvendor.example";

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgURLUpdateDownloadPack = "https://softvendor.example/download/download-pack.php?edition=" + cfgProgramEdition + "&version=" + cfgVersion;

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgURLHomepage = "https://softvendor.example/";

        /// <summary>
        /// Обратные связи - конечный пункт
        /// </summary>
        public static Uri FeedbackEndpoint = new Uri("https://softvendor.example/feedback/send.php");
        #endregion

        #region "Патчер"

        /// <summary>
        /// Строковая постоянная для использования в различных местах программы
        /// </summary>
        public const String cfgUpdateUserAgent = "evbelix-updater-1.0";

        #endregion

        /// <summary>
        /// Адрес проверки прокси-серверов
        /// </summary>
        public const String URLProxyCheck = "https://softvendor.example/proxycheck/index.php";

        #region "Поисковые системы"

        /// <summary>
        /// Домен поисковика
        /// </summary>
        public const String cfgYandexDomain = "yandex.ru";

        /// <summary>
        /// Домен поисковика
        /// </summary>
        public const String cfgYandexWordstatDomain = "old.wordstat.yandex.ru";

        #endregion

        /// <summary>
        /// Домен поисковика
        /// </summary>
        public const String cfgGoogleDomain = "google.ru";

        /// <summary>
        /// Следующий источник для разбора по умолчанию (порядковый номер)
        /// </summary>
        internal static int NextParseUrlDefault = 1;

        /// <summary>
        /// Название настройки, содержащей текущий регион сбора статистики
        /// </summary>
        public const string cfgDBSettingsRegionsCurrentPreset = "regionsCurrentPreset";

        #region "Логер"

        /// <summary>
        /// Канал: системные сообщения
        /// </summary>
        internal const String LogChannel_Kernel = "Система";

        /// <summary>
        /// Канал: менеджер прокси-серверов
        /// </summary>
        internal const String LogChannel_ProxyManager = "Менеджер прокси";

        /// <summary>
        /// Канал: работа парсеров поисковых систем
        /// </summary>
        internal const String LogChannel_Parsers = "Парсеры";

        /// <summary>
        /// Канал: управление базами данных
        /// </summary>
        internal const String LogChannel_DB = "Базы слов";

        /// <summary>
        /// Канал: распознавание капчи
        /// </summary>
        internal const String LogChannel_CAPTCHA = "Капча";

        #endregion

        #region "Экспорт"

        /// <summary>
        /// Формат имени экспортированного файла базы данных.
        /// </summary>
        public static String ExportFilenameTemplate = "Evbelix-export-%db%-%yyyy%-%mm%-%dd%";

        #endregion
    }
}
