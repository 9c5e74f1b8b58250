using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Schema;
using Allabex.Core.EOD.Models;
using Allabex.Core.EOD.Models.EOD;

namespace Allabex.Budget.EODConvertors.convert_nach_201301
{
    /// <summary>
    /// Конвертер файла начислений 2013 года
    /// </summary>
    public class EodConvertor
    {
        /// <summary>
        /// Загружает из файла xml
        /// </summary>
        /// <param name="path">Путь к файлу</param>
        /// <param name="xsd">Схема xsd</param>
        /// <param name="sampleDs">Пример не используется!</param>
        /// <param name="paramString">Параметр для конвертера</param>
        /// <param name="htmlReport">Отчет о загрузке</param>
        /// <returns>Возвращает данные загрузки</returns>
        public XDocument LoadToXDocFromXml(string path, XDocument xsd, DataSet sampleDs, string paramString, out string htmlReport)
        {
            XDocument xDoc = new XDocument();
            // The report opens by naming the converter and echoing the raw parameter string; error
            // lines and the closing success line are appended after it.
            htmlReport = "<font color='#000080'>Используется конвертер: <b>convert_nach_201301(" + paramString + ")</b></font><br>";
            string lineBreak = "<br>";
            // Every element is created in the schema's target namespace, or in no namespace when
            // the XSD declares none.
            string prefix = BaseUri(xsd);
            bool indKD20 = false;
            bool indPORT1 = false;
            bool indUIN1 = false;
            // Only the fourth, fifth and sixth comma-separated parameters are read here, and each
            // switches on only when it is exactly '.t.'. For example, 'a,b,c,.t.,.f.,.t.' enables
            // indKD20 and indUIN1 and leaves indPORT1 off; shorter strings leave the missing flags
            // off.
            string[] prms = paramString.Split(',');
            if (prms.Length >= 4 && prms[3] == ".t.")
                indKD20 = true;
            if (prms.Length >= 5 && prms[4] == ".t.")
                indPORT1 = true;
            if (prms.Length >= 6 && prms[5] == ".t.")
                indUIN1 = true;

            // The source is decoded as Windows code page 1251, so Cyrillic text in the file,
            // including the 'КОД' marker checked below, reads as intended.
            using (StreamReader sr = new StreamReader(path, Encoding.GetEncoding(1251)))
            {

                int lineCount = 0;

                var xKS = new XElement(XName.Get("KS", prefix));
                var xPACKET = new XElement(XName.Get("CHARGE201301", prefix), xKS);
                xDoc.Add(xPACKET);
                string[] stringSeparators = new[] { "|" };

                // Holds the last accepted N element, which P lines attach to. It is reset to null
                // whenever an N line or an unknown record tag is rejected, so payments following a
                // bad charge are discarded with no report entry of their own.
                XElement xCharge =null;
                while (!sr.EndOfStream)
                {
                    string newLine = sr.ReadLine();
                    // lineCount counts every physical line, blank ones included, so the line
                    // numbers in the report match the file.
                    lineCount++;

                    #region Разбор строки

                    // Blank lines are skipped entirely and leave the current charge untouched.
                    if (!string.IsNullOrEmpty(newLine))
                    {
                        if (lineCount == 1)
                        {
                            var data = newLine.Split(stringSeparators, StringSplitOptions.None);
                            // A wrong field count is only reported; the header is still written
                            // from whatever fields exist.
                            if (data.Count() != 6 && data.Count() != 7)
                                htmlReport +=
                                    "   Ошибка в строке №" + lineCount + ": Неверный формат файла, информационных полей " +
                                    data.Count() + " (допустимое значение - 6 или 7)." + lineBreak;
                            // ElementAtOrDefault yields null for a missing field, and AddElement
                            // turns that into an xsi:nil element, so a short header cannot throw
                            // here.
                            AddElement(xKS, "NUM_VER", data.ElementAtOrDefault(1)?.Trim(), prefix);
                            AddElement(xKS, "PROG_NAME", data.ElementAtOrDefault(2)?.Trim(), prefix);
                            AddElement(xKS, "PROG_VER", data.ElementAtOrDefault(3)?.Trim(), prefix);
                            AddElement(xKS, "DEP_NUM", data.ElementAtOrDefault(4)?.Trim(), prefix);
                            // DEP_NAME is always written empty and therefore always carries
                            // xsi:nil.
                            AddElement(xKS, "DEP_NAME", "", prefix);

                        }
                        else
                        {
                            // Fields are split on every '|' with empty entries kept, so field
                            // indexes stay fixed even when values are blank; a non-empty line
                            // always yields at least data[0].
                            string[] data = newLine.Split(stringSeparators, StringSplitOptions.None);
                            List<int> stringSeparatorPos = new List<int>();

                            // поиск позиций разделителя строки "|" в оригинальной строке при включённом опазании
                            if (newLine != null)
                            {
                                // The list starts with 0 and then holds the index of each '|' in
                                // order, so entry k (k >= 1) is the position of the separator in
                                // front of data[k]; for 'N|12|ab' it is [0, 1, 4].
                                int num = 0;
                                while (num != -1)
                                {
                                    stringSeparatorPos.Add(num);
                                    num = newLine.IndexOf('|', num + 1);
                                }
                            }

                            // The record tag is compared exactly, without trimming or case
                            // folding, so ' N' or 'n' is rejected.
                            if (data[0].Equals("N") == false && data[0].Equals("P") == false)
                            {
                                htmlReport +=
                                    "   Ошибка в строке №" + lineCount +
                                    ": Неверный формат файла, не соответствует формату!" + lineBreak;
                                // An unknown tag clears the current charge, so P lines after it
                                // are dropped until the next valid N.
                                xCharge = null;
                            }
                            else
                            {
                                if (data[0].Equals("N"))
                                {
                                    // 32 fields are required and a 33rd, N_ADMPR_STAT, is
                                    // optional.
                                    if (data.Count() != 32 && data.Count() != 33)
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат файла, информационных полей " + data.Count() +
                                            " (допустимое значение - 32 или 33)." + lineBreak;
                                        xCharge = null;
                                        continue;
                                    }

                                    // The element is built before all checks pass; an N_TYPE or
                                    // sum failure below sets xCharge back to null, discarding the
                                    // partial element and, with it, the P lines that follow.
                                    xCharge = new XElement(XName.Get("N", prefix));
                                    if (indPORT1 == false)
                                    {
                                        // Without indPORT1 the number is left-padded with zeros to
                                        // exactly 16 characters: '123' becomes '0000000000000123',
                                        // while a value longer than 16 keeps only its last 16
                                        // characters.
                                        string _str = "0000000000000000" + data[1].Trim();
                                        AddElement(xCharge, "N_EL_NUM", Utils.Right(_str, 16), prefix);
                                    }
                                    else
                                    {
                                        // With indPORT1 the value is kept as written, with no
                                        // padding or truncation.
                                        AddElement(xCharge, "N_EL_NUM", data[1].Trim(), prefix);
                                    }
                                    AddElement(xCharge, "N_BACC", data[2].Trim(), prefix);
                                    AddElement(xCharge, "N_KBK", data[3].Trim(), prefix);
                                    AddElement(xCharge, "N_OKATO", data[4].Trim(), prefix);
                                    int nType;
                                    // N_TYPE must parse as an int and is stored as the parsed
                                    // number, so '007' is written as 7.
                                    if (!int.TryParse(data[5].Trim(), out nType))
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат файла, поле N_TYPE указано неверно, строка будет пропущена " + lineBreak;
                                        xCharge = null;
                                        continue;
                                    }
                                    AddElement(xCharge, "N_TYPE", nType, prefix);
                                    AddElement(xCharge, "N_NUM", data[6].Trim(), prefix);
                                    DateTime dt;

                                    // Dates are parsed with the current culture and rewritten as
                                    // yyyy-MM-dd; an empty or unparsable date becomes an empty
                                    // string and so an xsi:nil element rather than an error.
                                    AddElement(xCharge, "N_DATE",
                                        DateTime.TryParse(data[7].Trim(), out dt) ? dt.ToString("yyyy-MM-dd") : "",
                                        prefix);
                                    AddElement(xCharge, "N_RDATE",
                                        DateTime.TryParse(data[8].Trim(), out dt) ? dt.ToString("yyyy-MM-dd") : "",
                                        prefix);
                                    // An empty sum counts as zero. Otherwise ToDecimal returns -1
                                    // for text it cannot parse, so any N_SUMMA equal to -1 rejects
                                    // the whole line.
                                    var nSumma = string.IsNullOrEmpty(data[9].Trim())
                                        ? decimal.Zero
                                        : data[9].Trim().ToDecimal();
                                    if (nSumma.Equals(decimal.MinusOne))
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат файла, сумма указано неверно, строка будет пропущена " + lineBreak;
                                        xCharge = null;
                                        continue;
                                    }
                                    // The decimal is stored as element content, which LINQ to XML
                                    // formats independently of the current culture, so '12,50' in
                                    // the file is written as 12.50.
                                    AddElement(xCharge, "N_SUMMA", nSumma, prefix);
                                    // The free-text fields N_NAZN, N_PLAT_NAME, N_PLAT_ADDR,
                                    // N_PLAT_PASP, N_OSN_DOC and N_OSN_NOTE are cut to their first
                                    // 250 characters after trimming; other fields are copied at
                                    // full length.
                                    if (data[10].Trim().Length > 250)
                                        AddElement(xCharge, "N_NAZN", data[10].Trim().Substring(0, 250), prefix);
                                    else
                                        AddElement(xCharge, "N_NAZN", data[10].Trim(), prefix);

                                    AddElement(xCharge, "N_PLAT_INN", data[11].Trim(), prefix);
                                    if (data[12].Trim().Length > 250)
                                        AddElement(xCharge, "N_PLAT_NAME", data[12].Trim().Substring(0, 250),
                                            prefix);
                                    else
                                        AddElement(xCharge, "N_PLAT_NAME", data[12].Trim(), prefix);

                                    AddElement(xCharge, "N_PLAT_CPP", data[13].Trim(), prefix);
                                    if (data[14].Trim().Length > 250)
                                        AddElement(xCharge, "N_PLAT_ADDR", data[14].Trim().Substring(0, 250),
                                            prefix);
                                    else
                                        AddElement(xCharge, "N_PLAT_ADDR", data[14].Trim(), prefix);
                                    if (data[15].Trim().Length > 250)
                                        AddElement(xCharge, "N_PLAT_PASP", data[15].Trim().Substring(0, 250),
                                            prefix);
                                    else
                                        AddElement(xCharge, "N_PLAT_PASP", data[15].Trim(), prefix);

                                    AddElement(xCharge, "N_PC_EL_NUM", data[16].Trim(), prefix);
                                    AddElement(xCharge, "N_AN_PR", data[17].Trim(), prefix);
                                    AddElement(xCharge, "N_DEP_NUM", data[18].Trim(), prefix);
                                    // Only a non-empty N_CUID of at most 16 characters with
                                    // indKD20 off is zero-padded to 16 like N_EL_NUM. An empty
                                    // value, a longer one, or any value with indKD20 on goes to
                                    // the else branch unpadded.
                                    if (1 <= data[19].Trim().Length && data[19].Trim().Length <= 16 && indKD20 == false)
                                    {
                                        string _str = "0000000000000000" + data[19].Trim();
                                        AddElement(xCharge, "N_CUID", Utils.Right(_str, 16), prefix);
                                    }
                                    else
                                    {
                                        // для загрузки результатов воинского учёта получаем, например КОД16123456, и блокируем 
                                        string _str = data[19].Trim();
                                        // Latin k, o, d and their capitals are swapped for the
                                        // Cyrillic look-alikes, so a marker typed in mixed
                                        // alphabets still matches the Cyrillic 'КОД' check.
                                        _str = _str.Replace('k', 'к')
                                            .Replace('o', 'о')
                                            .Replace('d', 'д')
                                            .Replace('K', 'К')
                                            .Replace('O', 'О')
                                            .Replace('D', 'Д');
                                        if (_str.ToUpper().Contains("КОД"))
                                        {
                                            _str = _str.ToUpper();
                                            // Once the marker is found, the value is uppercased
                                            // and the listed punctuation is removed; values
                                            // without the marker are kept as mapped, in their
                                            // original case.
                                            _str = _str.Replace(";", string.Empty)
                                                .Replace(".", string.Empty)
                                                .Replace("-", string.Empty)
                                                .Replace(",", string.Empty)
                                                .Replace("^", string.Empty)
                                                .Replace(";", string.Empty)
                                                .Replace(":", string.Empty);

                                            // z is the two-digit current year followed by the
                                            // marker. When present, z is replaced by the
                                            // four-digit year and '2', and the result is
                                            // left-padded to 11. For 'YYкод-123' in year YYYY:
                                            // uppercase and stripping give 'YYКОД123', then
                                            // 'YYYY2123', padded to '000YYYY2123'. A prefix from
                                            // another year is left unchanged.
                                            string z = string.Format("{0}КОД", DateTime.Now.ToString("yy"));
                                            if (_str.Contains(z))
                                                _str = string.Format("{0}2{1}", DateTime.Now.Year,
                                                    _str.Replace(z, string.Empty))
                                                    .PadLeft(11, '0');

                                        }
                                        AddElement(xCharge, "N_CUID", _str, prefix);
                                    }
                                    if (data[20].Trim().Length > 250)
                                        AddElement(xCharge, "N_OSN_DOC", data[20].Trim().Substring(0, 250), prefix);
                                    else
                                        AddElement(xCharge, "N_OSN_DOC", data[20].Trim(), prefix);

                                    // N_OSN_NUM is copied as is; the basis date that follows uses
                                    // the same parse-or-nil rule as N_DATE.
                                    AddElement(xCharge, "N_OSN_NUM", data[21].Trim(), prefix);
                                    AddElement(xCharge, "N_OSN_DATE",
                                        DateTime.TryParse(data[22].Trim(), out dt) ? dt.ToString("yyyy-MM-dd") : "",
                                        prefix);
                                    if (data[23].Trim().Length > 250)
                                        AddElement(xCharge, "N_OSN_NOTE", data[23].Trim().Substring(0, 250),
                                            prefix);
                                    else
                                        AddElement(xCharge, "N_OSN_NOTE", data[23].Trim(), prefix);
                                    AddElement(xCharge, "N_STATUS", data[24].Trim(), prefix);
                                    AddElement(xCharge, "N_UIN", data[25].Trim(), prefix);
                                    AddElement(xCharge, "N_EIP1", data[26].Trim(), prefix);
                                    AddElement(xCharge, "N_EIP2", data[27].Trim(), prefix);
                                    AddElement(xCharge, "N_SNILS", data[28].Trim(), prefix);
                                    AddElement(xCharge, "N_CITIZENSHIP", data[29].Trim(), prefix);
                                    AddElement(xCharge, "N_DOC_TYPE", data[30].Trim(), prefix);
                                    AddElement(xCharge, "N_DOC_NUM", data[31].Trim(), prefix);
                                    // N_ADMPR_STAT is added only for 33-field lines, so on
                                    // 32-field lines its element is absent, not nil.
                                    if (data.Count() == 33)
                                        AddElement(xCharge, "N_ADMPR_STAT", data[32].Trim(), prefix);

                                    // Fields were added in data order starting at data[1], so
                                    // element i matches stringSeparatorPos[i + 1], the '|' in
                                    // front of it. LineNumber is zero-based. Lenght is the stored
                                    // value's length plus one for the separator, or 1 for an empty
                                    // value.
                                    for (int i = 0; i < xCharge.Elements().Count(); i++)
                                    {
                                        var el = xCharge.Elements().ElementAt(i);
                                        string val = el.Value;
                                        LineInfoAnnotation ann = new LineInfoAnnotation
                                        {
                                            LineNumber = lineCount - 1,
                                            LinePosition = stringSeparatorPos[i + 1],
                                            Lenght = String.IsNullOrEmpty(val) ? 1 : val.Length + 1,
                                            Text = newLine
                                        };

                                        el.AddAnnotation(ann);
                                    }
                                    // The charge is appended to the root only after all its fields
                                    // and annotations are in place; P children are added to it
                                    // later through xCharge.
                                    xCharge.AddAnnotation(new DataAnnotation() { Document = true });
                                    xPACKET.Add(xCharge);
                                }
                                if (data[0].Equals("P"))
                                {
                                    if (lineCount == 2)
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат строки, строка должна начинаться с N " + lineBreak;
                                        continue;
                                    }
                                    // P lines must have exactly 19 fields. A rejected P line
                                    // leaves xCharge as it is, so later P lines still attach to
                                    // the same charge.
                                    if (data.Count() != 19)
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат файла, информационных полей " + data.Count() +
                                            " (допустимое значение - 19)." + lineBreak;
                                        continue;
                                    }
                                    // Unlike N_SUMMA, an empty P_SUMMA is not turned into zero:
                                    // ToDecimal returns -1 for it and the line is rejected.
                                    var pSumma = data[6].Trim().ToDecimal(); // фильтуем ошибку с суммой %Card0%
                                    if (pSumma.Equals(decimal.MinusOne))
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат файла, сумма указано неверно, строка будет пропущена " +
                                            lineBreak;
                                        continue;
                                    }



                                    var xPaymentInfo = new XElement(XName.Get("P", prefix));
                                    AddElement(xPaymentInfo, "P_TYPE", data[1].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_KBK", data[2].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_NUM", data[3].Trim(), prefix);
                                    DateTime dt;
                                    AddElement(xPaymentInfo, "P_DATE",
                                        DateTime.TryParse(data[4].Trim(), out dt)
                                            ? dt.ToString("yyyy-MM-dd")
                                            : "", prefix);
                                    AddElement(xPaymentInfo, "P_PDATE",
                                        DateTime.TryParse(data[5].Trim(), out dt)
                                            ? dt.ToString("yyyy-MM-dd")
                                            : "", prefix);
                                    AddElement(xPaymentInfo, "P_SUMMA", pSumma, prefix);
                                    AddElement(xPaymentInfo, "P_NAZN", data[7].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_INN", data[8].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_NAME", data[9].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_CPP", data[10].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_PASP", data[11].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_ADDRESS", data[12].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_RS", data[13].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_KS", data[14].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_BIC", data[15].Trim(), prefix);
                                    AddElement(xPaymentInfo, "P_PLAT_BANK", data[16].Trim(), prefix);
                                    // With indUIN1 the payer identifier must parse as a long and
                                    // is rewritten from the number, so '000123' is stored as '123'
                                    // and text that is not an integer rejects the line.
                                    if (indUIN1)
                                    {
                                        long pCuid;
                                        if (!long.TryParse(data[17].Trim(), out pCuid))
                                        {
                                            htmlReport +=
                                                "   Ошибка в строке №" + lineCount +
                                                ": Неверный формат файла, поле P_CUID указано неверно, строка будет пропущена " + lineBreak;
                                            continue;
                                        }
                                        AddElement(xPaymentInfo, "P_CUID", pCuid.ToString(), prefix);
                                    }
                                    else
                                    {
                                        AddElement(xPaymentInfo, "P_CUID", data[17].Trim(), prefix);
                                    }
                                    // P_SUMMA_Z is optional: empty becomes zero, and only text
                                    // that ToDecimal cannot parse (-1) rejects the line.
                                    var pSummaZ = string.IsNullOrEmpty(data[18].Trim())
                                        ? decimal.Zero
                                        : data[18].Trim().ToDecimal();
                                    if (pSummaZ.Equals(decimal.MinusOne))
                                    {
                                        htmlReport +=
                                            "   Ошибка в строке №" + lineCount +
                                            ": Неверный формат файла, сумма указано неверно, строка будет пропущена " + lineBreak;
                                        continue;
                                    }
                                    AddElement(xPaymentInfo, "P_SUMMA_Z", pSummaZ, prefix);
                                    // Uses the same position annotation as for charges; the 18 P
                                    // fields come from data[1] to data[18] in order, so element i
                                    // again lines up with stringSeparatorPos[i + 1].
                                    for (int i = 0; i < xPaymentInfo.Elements().Count(); i++)
                                    {
                                        var el = xPaymentInfo.Elements().ElementAt(i);
                                        string val = el.Value;
                                        LineInfoAnnotation ann = new LineInfoAnnotation
                                        {
                                            LineNumber = lineCount - 1,
                                            LinePosition = stringSeparatorPos[i + 1],
                                            Lenght = String.IsNullOrEmpty(val) ? 1 : val.Length + 1,
                                            Text = newLine
                                        };

                                        el.AddAnnotation(ann);
                                    }
                                    xPaymentInfo.AddAnnotation(new DataAnnotation() { Document = true });

                                    // A valid payment is kept only under a current charge; with no
                                    // accepted N before it, the built element is discarded without
                                    // a report entry.
                                    if (xCharge != null)
                                    {
                                        xCharge.Add(xPaymentInfo);
                                    }
                                }

                            }
                        }

                    }


                    #endregion
                }
            }

            // The success line is appended even when lines were reported and skipped, so the error
            // entries above it must be read as well.
            htmlReport += "<font color='#008000'><b>Конвертер отработал успешно</b></font>";
            return xDoc;
        }

        /// <summary>
        /// Возвращает пространство имен файла
        /// </summary>
        /// <param name="xsd">Схема xsd</param>
        /// <returns>Пространство имен файла</returns>
        public static string BaseUri(XDocument xsd)
        {
            // The XSD is read with no validation event handler, so schema errors surface as an
            // exception from XmlSchema.Read; a schema without targetNamespace yields '' and thus
            // unqualified element names.
            XmlSchema schema = XmlSchema.Read(xsd.CreateReader(), null);
            return schema.TargetNamespace ?? "";
        }

        /// <summary>
        /// Добавляет элемент
        /// </summary>
        /// <param name="parent">Родительский элемент</param>
        /// <param name="name">Имя</param>
        /// <param name="value">Значение</param>
        /// <param name="ns">Пространство имен</param>
        private static void AddElement(XElement parent, string name, object value, string ns)
        {
            #region Подготовка элемента

            // The value becomes the element's content: null produces an empty element, and int or
            // decimal values are converted to text by LINQ to XML.
            var el = new XElement(XName.Get(name, ns), value);

            bool isNil = false;
            // Only null and empty strings are marked nil; a numeric zero is written as ordinary
            // content.
            if (value == null)
            {
                isNil = true;
            }
            else if (value is string && string.IsNullOrEmpty((string)value))
            {
                isNil = true;
            }
            if (isNil)
            {
                el.Add(new XAttribute(
                    XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"),
                    "true"));
            }
            #endregion

            parent.Add(el);
        }

    }
}
