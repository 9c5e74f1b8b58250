using System;
using System.Text;
using System.Xml.Linq;
using Allabex.Budget.EODConvertors.convert_nach_201301;

namespace LoadCharges
{
    /// <summary>
    /// Загружает файл начислений конвертером, как это делает загрузчик EOD
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Аргументы: путь к файлу, путь к схеме xsd, параметр для конвертера (необязательный)
        /// </summary>
        public static void Main(string[] args)
        {
            // Code pages such as 1251 are unavailable on .NET Core until this provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            XDocument xsd = XDocument.Load(args[1]);
            string htmlReport;
            // The file and schema paths are required. The converter parameter is optional and
            // defaults to an empty string.
            XDocument xDoc = new EodConvertor().LoadToXDocFromXml(args[0], xsd, null, args.Length > 2 ? args[2] : "", out htmlReport);
            Console.WriteLine(xDoc);
            Console.WriteLine(htmlReport);
        }
    }
}
