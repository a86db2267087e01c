using System;
using System.Collections.Generic;

namespace Evbelix.Kernel
{
    /// <summary>
    /// Специальный тип ошибки, тексты которой можно выдавать конечному пользователю, <b>без</b> заботы о снятии технических подробностей (stack trace, Exception.Message и проч.)
    /// </summary>
    public class CSolvableException : Exception
    {
        /// <summary>
        /// Узнать текст наиболее вероятного решения ошибки, соответствующей произошедшему исключению <paramref name="ex"/>. Соответствие определяется по типу исключения либо как наличие определенных сигнатур исключений в своеобразном "белом списке" самого метода.
        /// </summary>
        /// <param name="ex">Произошедшее исключение</param>
        /// <returns>Пустую строку, если не найдено подходящее исключение, иначе - текст решения ошибки.</returns>
        internal static string GetHint(Exception ex)
        {
            // These two exception types always get the reinstall hint, checked before any message
            // signature, and the original message is appended after a blank line.
            if (ex is System.EntryPointNotFoundException || ex is System.IO.FileLoadException)
                return "Файлы оригинальной поставки повреждены, необходимо полностью переустановить приложение!\r\n\r\n" + ex.Message;

            // Returns "" when no signature matches, so callers test for an empty string rather
            // than null.
            return GetHintBySignature(ex.Message);
        }

        /// <summary>
        /// Отсоединенные (as they say) решения возникающих проблем эксплуатации программы
        /// </summary>
        protected static string GetHintBySignature(string excMessage)
        {
            // Entries are tried in array order and the first key found in the message wins.
            // Contains is ordinal and case-sensitive, so each localized wording of a message needs
            // its own key, as the paired Russian and English entries show.
            foreach (var p in ExceptionSignatures)
                if (excMessage.Contains(p.Key))
                    return p.Value;

            return "";
        }

        /// <summary>
        /// Текст для соответствующей ошибки
        /// </summary>
        public string SolutionHints { get { return _solutionHints; } }

        /// <summary>
        /// Внутреннее хранилище текста
        /// </summary>
        private string _solutionHints = "";

        /// <summary>
        /// Запрещаем конструктор от одного нового текста - нужно их сразу оба и передавать
        /// </summary>
        /// <param name="ExceptionMessage"></param>
        private CSolvableException(string ExceptionMessage) : base(ExceptionMessage)
        { }

        /// <summary>
        /// Корректный (по моему мнению) конструктор ошибки
        /// </summary>
        /// <param name="ExceptionMessage">Текст исключительной ситуации как таковой</param>
        /// <param name="SolutionHints">Проблема, решение её как таковое</param>
        public CSolvableException(string ExceptionMessage, string SolutionHints) : this(ExceptionMessage)
        {
            // Stored as given: a null hint makes SolutionHints null rather than "".
            _solutionHints = SolutionHints;
        }

        /// <summary>
        /// Keep every hint field declared above ExceptionSignatures. Static initializers run in
        /// textual order, so an entry built before its hint field is assigned would capture null.
        /// The table takes the string references once, so assigning a hint field later does not
        /// change the table.
        /// </summary>
        internal static string HintNETFramework461NotInstalled = @"Необходимо скачать и установить на компьютер бесплатную библиотеку Microsoft .NET Framework версии 4.6.1" + "\r\n\r\n" +
            "На момент выхода используемой версии программы, данную библиотеку можно было скачать по следующей ссылке: https://www.microsoft.com/ru-ru/download/details.aspx?id=49982" + "\r\n\r\n" +
            "Кроме того, библиотека доступна на официальном сайте Магадана (http://softvendor.example).";

        internal static string HintRareMethaphysicException = @"Эта не очень серьезная ошибка имеет неопределенную природу, и, согласно имеющимся прогнозам, должна появляться крайне редко. Посему, лучшим решением будет просто закрытие и перезапуск программы. Если ошибка повторяется с завидной регулярностью, Вам определенно сделует связаться с компанией-разработчиком для получения технической поддержки!";

        internal static string HintNETFramework35NotInstalled = @"Необходимо скачать и установить на компьютер бесплатную библиотеку Microsoft .NET Framework версии 3.5" + "\r\n\r\n" +
            "На момент выхода используемой версии программы, данную библиотеку можно было скачать по следующей ссылке: http://www.microsoft.com/downloads/ru-ru/details.aspx?familyid=333325fd-ae52-4e35-b531-508d977d32a6";

        internal static string HintSQLiteDllsMissing = @"В системе отсутствуют необходимые версии библиотек СУБД SQLite. Данные библиотеки не поставляются в рамках автоматического обновления программы, но доступны в полноценной поставке Магадана, т.е. при установке через инсталлятор." + "\r\n\r\n" + @"Пожалуйста, скачайте с сайта программы инсталлятор и переустановите программу." + "\r\n\r\n" + @"ВНИМАНИЕ! При использовании редакции PRO не удаляйте (или предварительно сохраните в надежном месте) файл evbelix.key, находящийся в рабочей папке программы, иначе придется запрашивать повторную активацию через тех. поддержку.";

        internal static string HintJSON = @"Отсутствуют необходимые для работы библиотеки. Скачайте с официального сайта свежий дистрибутив и переустановите программу. Перед установкой, ОБЯЗАТЕЛЬНО сохраните расположенный в рабочей директории программы файл evbelix.key. После переустановки программы, до первого запуска, поместите сохраненный файл в новую рабочую папку программы. В случае проблем обратитесь в тех. поддержку.";

        internal static string HintVCRedistMissing = @"В системе отсутствуют необходимые версии библиотек Microsoft (Microsoft Visual C++ 2008 Service Pack 1 Redistributable Package MFC Security Update). Вы можете переустановить программу, скачав содержащий все необходимые библиотеки дистрибутив с официального сайта, либо скачать и установить искомые библиотеки самостоятельно, используя ссылки, указанные в инструкции пользователя: http://manual.softvendor.example/Технические_требования_для_запуска_программы. Переустановка непосредственно настоящей программы в таком случае не потребуется.";

        internal static string HintSQLite_2_2_9_13 = @"Была подключена некорректная версия библиотеки SQLite. Если в рабочей директории программы присутствует файл SQLite.Interop.dll - удалите его. Файлы с таким же именем, расположенные в поддиректориях /x86 и /x64, необходимо оставить." + "\r\n\r\n" + 
            @"Подробное описание проблемы с вариантами решения: http://manual.softvendor.example/2-2-9-13-troubleshooting";
        
        /// <summary>
        /// Проблемы открытия исключений:
        /// Ключ: сигнатура исключения (должна содержаться в Exception.Message, с учетом регистра)
        /// Значения: решения данных проблем
        /// </summary>
        private static KeyValuePair<string, string>[] ExceptionSignatures = new KeyValuePair<string, string>[] { 
            new KeyValuePair<string, string>("!!0[] System.Array.Empty()", HintNETFramework461NotInstalled),

            new KeyValuePair<string, string>("Could not load file or assembly 'System.Core, Version=3.5.0.0", HintNETFramework35NotInstalled), // аналогичное не рус. и старое исключение
            new KeyValuePair<string, string>("загрузить файл или сборку \"System.Core, Version=3.5.0.0", HintNETFramework35NotInstalled),
            new KeyValuePair<string, string>("Не удается загрузить DLL \"SQLite.Interop.dll", HintSQLiteDllsMissing),
            new KeyValuePair<string, string>("Невозможно загрузить файл или сборку \"System.Data.SQLite", HintSQLiteDllsMissing), // для версии 32/64 бита, только русская локаль
            new KeyValuePair<string, string>("Could not load file or assembly 'System.Data.SQLite", HintSQLiteDllsMissing), // неанглийская локаль и старое исключение
            new KeyValuePair<string, string>("Невозможно загрузить файл или сборку \"Newtonsoft.Json", HintJSON),
            new KeyValuePair<string, string>("Could not load file or assembly 'Newtonsoft.Json", HintJSON), // неанглийская локаль и старое исключение
            
            new KeyValuePair<string, string>("HRESULT: 0x800736B1", HintVCRedistMissing),

            new KeyValuePair<string, string>("sqlite3_changes_interop", HintSQLite_2_2_9_13),
            };
    }

    /// <summary>
    /// Отфильтрованная известная ошибка
    /// </summary>
    internal class CKnownUnsolvableException : CSolvableException
    {
        /// <summary>
        /// Every instance carries the same fixed hint text; only the message differs.
        /// </summary>
        public CKnownUnsolvableException(string ExceptionMessage) : base(ExceptionMessage, "Указанная ошибка является синтетической и не должна появляться в штатном режиме работы программы. Решить ее без вмешательства службы поддержки не представляется возможным. Пожалуйста, свяжитесь с нами!")
        { }
    }
}
