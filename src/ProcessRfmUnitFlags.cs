using System;

namespace Recar2
{
    [Flags]
    internal enum ProcessRfmUnitFlags
    {
        /// <summary>
        /// None is zero, so HasFlag(None) is always true; compare the value to None instead.
        /// </summary>
        None,
        /// <summary>
        /// Будет ли обрабатываться это RFM, используется для задачи только просмотра.
        /// </summary>
        ViewOnly = 1,

        /// <summary>
        /// Будет ли вызываться Denormalize для перевода номера с цифр в буквы, чтобы
        /// нельзя было смешать в распознавания латинские и кирилические.
        /// </summary>
        DenormalizeToCyrillic = 2
    }
}
