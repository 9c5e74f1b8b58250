// Заменяет класс основной библиотеки хост-программы Allabex (Allabex.Core), которой здесь нет.
namespace Allabex.Core.EOD.Models
{
    /// <summary>
    /// Место поля в строке исходного файла
    /// </summary>
    public class LineInfoAnnotation
    {
        /// <summary>
        /// Номер строки (с нуля)
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// Позиция разделителя перед полем
        /// </summary>
        public int LinePosition { get; set; }

        /// <summary>
        /// Длина поля
        /// </summary>
        public int Lenght { get; set; }

        /// <summary>
        /// Текст строки
        /// </summary>
        public string Text { get; set; }
    }
}
