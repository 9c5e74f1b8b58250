// Заменяет класс основной библиотеки хост-программы Allabex (Allabex.Core), которой здесь нет.
namespace Allabex.Core.EOD.Models.EOD
{
    /// <summary>
    /// Отметка элемента данных загрузки
    /// </summary>
    public class DataAnnotation
    {
        /// <summary>
        /// Элемент является документом
        /// </summary>
        public bool Document { get; set; }
    }
}
