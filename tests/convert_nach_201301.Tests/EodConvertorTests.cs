/*
 * Tests the charge converter the way the host runs it: pipe-delimited lines (an H header, N
 * charges, P payments) are written to a temporary file and loaded with LoadToXDocFromXml, then the
 * resulting XML elements, their annotations and the HTML report are checked. Bad lines are
 * expected to be reported and left out while the run still ends successfully. Small tests cover
 * the BaseUri, ToDecimal and Right helpers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Allabex.Budget.EODConvertors.convert_nach_201301;
using Allabex.Core.EOD.Models;
using Allabex.Core.EOD.Models.EOD;
using Xunit;

namespace convert_nach_201301.Tests
{
    public class EodConvertorTests
    {
        /// <summary>
        /// Matches the schema targetNamespace in Xsd; every produced element is asserted to be in
        /// it.
        /// </summary>
        private static readonly XNamespace X = "urn:charge201301";
        /// <summary>
        /// Empty source fields come out as elements carrying xsi:nil="true".
        /// </summary>
        private static readonly XName Nil = XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance");
        /// <summary>
        /// A schema with nothing but a target namespace is enough, because the converter only takes
        /// the element namespace from it.
        /// </summary>
        private const string Xsd = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:charge201301'/>";
        private const string Header = "H|2|Бюджет|3.1|0101|";
        /// <summary>
        /// A charge line of 32 fields counting the leading "N". Field 3 is the budget
        /// classification code, 9 the sum with a comma, 10 the purpose and 19 the value for N_CUID;
        /// appending one more field gives the optional 33rd one, N_ADMPR_STAT.
        /// </summary>
        private const string N32 = "N|123|40101810000000010001|18210101010011000110|45000000|1|15|01.02.2013|10.02.2013|1500,50|Налог|7701234567|Иванов Иван|770101001|г. Москва||||0101|4567|Постановление|12|25.01.2013||1|0|||||21|4510";
        private const string PHead = "P|1|18210101010011000110|321|05.02.2013|06.02.2013|";
        private const string PTail = "|Оплата|7701234567|Иванов Иван|770101001||г. Москва|40702810000000000001|30101810400000000225|044525225|Банк|000123|49,75";
        /// <summary>
        /// A payment line of 19 fields whose sum (field 6) uses a dot. It is split around the sum
        /// so tests can locate that field's delimiter as PHead.Length - 1.
        /// </summary>
        private const string P = PHead + "1500.50" + PTail;

        /// <summary>
        /// Загружает строки конвертером так, как это делает хост: файл в кодировке 1251, региональные настройки ru-RU
        /// </summary>
        private static XDocument Load(string paramString, out string report, params string[] lines)
        {
            // Code page 1251 is not available on .NET Core until this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // In ru-RU the decimal separator is a comma, so both sum styles are checked under the
            // host's culture.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines, Encoding.GetEncoding(1251));
            try
            {
                return new EodConvertor().LoadToXDocFromXml(path, XDocument.Parse(Xsd), null, paramString, out report);
            }
            finally
            {
                // Removes the temporary file even when the converter throws.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Replaces one field, counting the record type as field 0; an index past the last field
        /// throws.
        /// </summary>
        private static string Set(string line, int index, string value)
        {
            string[] fields = line.Split('|');
            fields[index] = value;
            return string.Join("|", fields);
        }

        [Fact]
        public void ConvertsHeaderChargesAndPayments()
        {
            string report;
            // The charge purpose is 300 characters long, the payment follows the first charge and
            // the second charge carries the optional 33rd field.
            XDocument xDoc = Load("", out report, Header, Set(N32, 10, new string('а', 300)), P, N32 + "|1");

            XElement ks = xDoc.Root.Element(X + "KS");
            // Header fields map to KS children in order; the empty last field is DEP_NAME, which
            // is marked nil.
            Assert.Equal(new[] { "2", "Бюджет", "3.1", "0101", "" }, ks.Elements().Select(e => e.Value));
            Assert.Equal("true", (string)ks.Element(X + "DEP_NAME").Attribute(Nil));
            XElement[] n = xDoc.Root.Elements(X + "N").ToArray();
            Assert.Equal(2, n.Length);
            // "123" and "4567" are left-padded with zeros to 16 digits by default.
            Assert.Equal("0000000000000123", n[0].Element(X + "N_EL_NUM").Value);
            Assert.Equal("0000000000004567", n[0].Element(X + "N_CUID").Value);
            Assert.Equal("2013-02-01", n[0].Element(X + "N_DATE").Value);
            Assert.Equal(1500.50m, (decimal)n[0].Element(X + "N_SUMMA"));
            // The purpose is cut to 250 characters.
            Assert.Equal(250, n[0].Element(X + "N_NAZN").Value.Length);
            Assert.Equal("true", (string)n[0].Element(X + "N_PLAT_PASP").Attribute(Nil));
            Assert.Null(n[0].Element(X + "N_ADMPR_STAT"));
            Assert.Equal("1", n[1].Element(X + "N_ADMPR_STAT").Value);
            // A payment is nested under the charge line that precedes it.
            Assert.Equal(49.75m, (decimal)n[0].Element(X + "P").Element(X + "P_SUMMA_Z"));
            Assert.Empty(n[1].Elements(X + "P"));
            Assert.All(xDoc.Descendants(), e => Assert.Equal(X, e.Name.Namespace));
            Assert.EndsWith("<b>Конвертер отработал успешно</b></font>", report);
        }

        [Fact]
        public void AnnotatesFieldsWithTheirPlaceInTheSourceLine()
        {
            string report;
            XElement n = Load("", out report, Header, N32, P).Root.Element(X + "N");
            XElement p = n.Element(X + "P");

            LineInfoAnnotation kbk = n.Element(X + "N_KBK").Annotation<LineInfoAnnotation>();
            Assert.Equal(new object[] { 1, string.Join("|", N32.Split('|').Take(3)).Length, 21, N32 },
                new object[] { kbk.LineNumber, kbk.LinePosition, kbk.Lenght, kbk.Text });
            LineInfoAnnotation summa = p.Element(X + "P_SUMMA").Annotation<LineInfoAnnotation>();
            // The sum "1500.50" is 7 characters, so Lenght is 8 including its delimiter.
            Assert.Equal(new object[] { 2, PHead.Length - 1, 8, P },
                new object[] { summa.LineNumber, summa.LinePosition, summa.Lenght, summa.Text });
            // An empty field still gets an annotation, with Lenght 1 for the delimiter alone.
            Assert.Equal(1, p.Element(X + "P_PLAT_PASP").Annotation<LineInfoAnnotation>().Lenght);
            Assert.True(n.Annotation<DataAnnotation>().Document);
            Assert.True(p.Annotation<DataAnnotation>().Document);
        }

        [Fact]
        public void ParamStringSwitchesOptions()
        {
            string report;
            // Field 19 of the first charge becomes a two-digit year, letters, digits and a dash;
            // the second charge keeps "4567".
            string[] lines = { Header, Set(N32, 19, DateTime.Now.ToString("yy") + "Kod12-3456"), P, N32 };

            // The fourth comma-separated option rebuilds that value as the four-digit year
            // followed by "2123456", and other CUIDs are not zero-padded.
            Assert.Equal(new[] { DateTime.Now.Year + "2123456", "4567" },
                Load(",,,.t.", out report, lines).Descendants(X + "N_CUID").Select(e => e.Value));
            // The fifth option leaves the element number unpadded.
            Assert.Equal("123", Load(",,,,.t.", out report, lines).Descendants(X + "N_EL_NUM").First().Value);
            // The sixth option turns the payment's "000123" into "123".
            Assert.Equal("123", Load(",,,,,.t.", out report, lines).Descendants(X + "P_CUID").Single().Value);
        }

        /// <summary>
        /// Messages number lines from 1. A bad header keeps the data lines, and a payment after a
        /// rejected or unknown line is dropped along with it.
        /// </summary>
        [Theory]
        [InlineData("H|2\n" + N32 + "\n" + P, 1, 1, "№1: Неверный формат файла, информационных полей 2 (допустимое значение - 6 или 7).")]
        [InlineData(Header + "\n" + N32 + "\nX|1\n" + P, 1, 0, "№3: Неверный формат файла, не соответствует формату!")]
        [InlineData(Header + "\n" + N32 + "|1|2\n" + P, 0, 0, "№2: Неверный формат файла, информационных полей 34 (допустимое значение - 32 или 33).")]
        [InlineData(Header + "\n" + P, 0, 0, "№2: Неверный формат строки, строка должна начинаться с N")]
        [InlineData(Header + "\n" + N32 + "\n" + P + "|1", 1, 0, "№3: Неверный формат файла, информационных полей 20 (допустимое значение - 19).")]
        public void ReportsBadLinesAndLeavesThemOut(string text, int nCount, int pCount, string error)
        {
            string report;
            XDocument xDoc = Load("", out report, text.Split('\n'));

            Assert.Contains("Ошибка в строке " + error, report);
            Assert.Equal(nCount, xDoc.Descendants(X + "N").Count());
            Assert.Equal(pCount, xDoc.Descendants(X + "P").Count());
            // Rejected lines never stop the run; the report still ends with the success message.
            Assert.EndsWith("<b>Конвертер отработал успешно</b></font>", report);
        }

        [Theory]
        [InlineData(1, 5, "x", "", 0, "№2: Неверный формат файла, поле N_TYPE указано неверно, строка будет пропущена")]
        [InlineData(1, 9, "12x", "", 0, "№2: Неверный формат файла, сумма указано неверно, строка будет пропущена")]
        [InlineData(2, 6, "%Card0%", "", 1, "№3: Неверный формат файла, сумма указано неверно, строка будет пропущена")]
        [InlineData(2, 18, "12x", "", 1, "№3: Неверный формат файла, сумма указано неверно, строка будет пропущена")]
        [InlineData(2, 17, "", ",,,,,.t.", 1, "№3: Неверный формат файла, поле P_CUID указано неверно, строка будет пропущена")]
        public void ReportsBadValuesAndLeavesTheLineOut(int line, int field, string value, string paramString, int nCount, string error)
        {
            string report;
            string[] lines = { Header, N32, P };
            // The line index picks the header, charge or payment; its message number is one
            // higher. When the charge is rejected, its payment is dropped too.
            lines[line] = Set(lines[line], field, value);
            XDocument xDoc = Load(paramString, out report, lines);

            Assert.Contains("Ошибка в строке " + error, report);
            Assert.Equal(nCount, xDoc.Descendants(X + "N").Count());
            Assert.Empty(xDoc.Descendants(X + "P"));
            Assert.EndsWith("<b>Конвертер отработал успешно</b></font>", report);
        }

        [Theory]
        [InlineData(Xsd, "urn:charge201301")]
        [InlineData("<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'/>", "")]
        public void BaseUriIsTheSchemaTargetNamespace(string xsd, string expected)
        {
            // The schema's targetNamespace, or an empty string when the attribute is absent.
            Assert.Equal(expected, EodConvertor.BaseUri(XDocument.Parse(xsd)));
        }

        [Theory]
        [InlineData("ru-RU", "1.5", 1.5)]
        [InlineData("en-US", "1,5", 1.5)]
        [InlineData("ru-RU", ".", 0)]
        [InlineData("ru-RU", "12x", -1)]
        public void ToDecimalReadsCommaAndDot(string culture, string number, double expected)
        {
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            // Either separator is read whatever the culture; a lone "." gives 0 and text that
            // cannot be read gives -1.
            Assert.Equal((decimal)expected, number.ToDecimal());
        }

        [Fact]
        public void RightTakesTheLastCharacters()
        {
            Assert.Equal("0123", "00000123".Right(4));
        }
    }
}
