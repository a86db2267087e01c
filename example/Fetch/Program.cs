/*
 * Takes one absolute address from the command line and fetches it with PageNG, using the update
 * user agent and passing null for both other constructor arguments. It then prints the explained
 * status, the HTTP code, the body size and every link found on the page. The exit code is 0 only
 * when GET reported CustomError.None.
 */
using System;
using Evbelix.Kernel;
using update;
using zaltetro.Network;

namespace Fetch
{
    /// <summary>
    /// Пример: загрузить страницу по адресу из командной строки через PageNG и вывести результат
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Any argument count other than exactly one prints usage and exits with code 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Использование: Fetch.exe <адрес страницы>");
                return 1;
            }

            Uri url;
            // UriKind.Absolute rejects relative input such as "page.html", so GET and GetAllLinks
            // always receive a full address to resolve against.
            if (!Uri.TryCreate(args[0], UriKind.Absolute, out url))
            {
                Console.WriteLine("Неверный адрес страницы: " + args[0]);
                return 1;
            }
            var page = new PageNG(AppConfig.cfgUpdateUserAgent, null, null);
            CustomError status = page.GET(url);

            Console.WriteLine("Статус: " + PageNG.ExplainError(status));
            // The code is printed twice, first as a number and then as the enum name, for example
            // "200 OK".
            Console.WriteLine("Код ответа: " + (int)page.ResponseHTTPCode + " " + page.ResponseHTTPCode);
            // A null ContentsBinary is reported as 0 bytes.
            Console.WriteLine("Размер: " + (page.ContentsBinary != null ? page.ContentsBinary.Length : 0) + " байт");
            // The first flag is false, so links to other hosts are printed as well as same-host
            // ones.
            foreach (string link in page.GetAllLinks(url, false, false, true))
                Console.WriteLine(link);

            return status == CustomError.None ? 0 : 1;
        }
    }
}
