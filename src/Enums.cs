using Dalledor.Localization;
using Dalledor.Verify;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Recar2
{
    /// <summary>
    /// Предоставляет методы расширения для работы с перечислениями.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// Преобразует указанный объект <see cref="EnumItem{T}"/> в типизированное перечисление. 
        /// </summary>
        /// <typeparam name="T">Тип перечисления.</typeparam>
        /// <param name="item">Объект <see cref="EnumItem{T}"/>.</param>
        /// <returns>Перечисление указанного типа.</returns>
        public static T ToEnum<T>(this object item) where T : struct, IConvertible
        {
            // The argument must be an EnumItem<T>. Any other object throws InvalidCastException.
            Argument.IsNotNull(item, nameof(item));

            return ((EnumItem<T>)item).Value;
        }

        /// <summary>
        /// Возвращает список установленных на локали имен и значений для указанного перечисления. <br/>
        /// Если для определенного значения перечисления не установлен отображаемый текст, вместо него возвращается имя значения.
        /// </summary>
        /// <typeparam name="T">Тип перечисления.</typeparam>
        /// <param name="locale">Локаль, на которой перечисление должно быть представлено. Если <b>null</b>, используется локаль по умолчанию.</param>
        /// <returns>Массив элементов структуры <see cref="EnumItem{T}"/>.</returns>
        public static EnumItem<T>[] GetItems<T>(ILocale locale = null) where T : struct, IConvertible
        {
            // The struct, IConvertible constraint still admits int and similar types, so the enum
            // check happens at run time.
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type.");
            }

            // Enum.GetValues orders values by unsigned magnitude, not declaration order.
            var q = from object val in typeof(T).GetEnumValues()
                    select new EnumItem<T>((T)val, locale);

            return q.ToArray();
        }

        /// <summary>
        /// Возвращает структуру <see cref="EnumItem{T}"/>, содержащую данные о элементе перечисления для локали по умолчанию.
        /// </summary>
        /// <typeparam name="T">Тип перечисления.</typeparam>
        /// <param name="value">Элемент перечисления.</param>
        /// <returns>Структура <see cref="EnumItem{T}"/>.</returns>
        public static EnumItem<T> GetItem<T>(this T value, ILocale locale = null) where T : struct, IConvertible
        {
            return new EnumItem<T>(value, locale);
        }

        /// <summary>
        /// Возвращает локализованное отображаемое значение элемента перечисления представленного в формате строки.
        /// </summary>
        /// <typeparam name="T">Тип перечисления.</typeparam>
        /// <param name="value">Элемент перечисления.</param>
        /// <param name="locale">Локаль, на которую должен быть локализован элемент перечисления.</param>
        /// <returns>Отображаемое значение элемента перечисления.</returns>
        public static string GetLocalizeString<T>(this T value, ILocale locale) where T : struct, IConvertible
        {
            return value.GetItem(locale).ToString();
        }

        private static TAttr GetAttribute<T, TAttr>(this T value)
            where T : struct, IConvertible
            where TAttr : Attribute
        {
            // The value must be a declared member. For undeclared values or combined flags GetName
            // returns null, and GetField then throws.
            var s = Enum.GetName(typeof(T), value);
            var fi = value.GetType().GetField(s);
            return fi.GetCustomAttribute<TAttr>();
        }

        /// <summary>
        /// Представляет запись о элементе перечисления.
        /// </summary>
        /// <typeparam name="T">Тип перечисления.</typeparam>
        public class EnumItem<T> : IEquatable<EnumItem<T>> where T : struct, IConvertible
        {
            /// <summary>
            /// Возвращает значение элемента перечисления.
            /// </summary>
            public T Value { get; }

            /// <summary>
            /// Возвращает отображаемое имя элемента перечисления.
            /// </summary>
            public string DisplayName { get; }

            /// <summary>
            /// Возвращает описание элемента перечисления.
            /// </summary>
            public string Description { get; }

            /// <summary>
            /// Создает экземпляр класса <see cref="EnumItem{T}"/>.
            /// </summary>
            /// <param name="value">Значение элемента перечисления.</param>
            /// <param name="locale">Локаль, на которую должны быть локализованы данные.</param>
            public EnumItem(T value, ILocale locale)
            {
                this.Value = value;
                // Localized text wins. The DisplayName attribute is used only when it is null or
                // whitespace.
                this.DisplayName = EnumLocalization.GetDisplayName(value).GetValueForLocale(locale);

                if (string.IsNullOrWhiteSpace(this.DisplayName))
                {
                    this.DisplayName = GetAttribute<T, DisplayNameAttribute>(this.Value)?.DisplayName;
                }

                // The description falls back to the display name. When both are missing, ToString
                // falls back to the value's invariant text.
                this.Description = GetAttribute<T, DescriptionAttribute>(this.Value)?.Description;

                if (string.IsNullOrWhiteSpace(this.Description))
                {
                    this.Description = this.DisplayName;
                }
            }
            #region Equals and GetHashCode implementation
            /// <summary>
            /// Определяет, является ли данный экземпляр объекта таким же, как и указанный.
            /// </summary>
            /// <param name="obj">Объект, который необходимо сравнить с данным экземпляром.</param>
            /// <returns>true, если данный экземпляр равен значению параметра other; в противном случае - false.</returns>
            public override bool Equals(object obj)
            {
                // Null and objects of other types compare unequal.
                var other = obj as EnumItem<T>;

                if (other == null)
                {
                    return false;
                }

                return this.Equals(other);
            }

            /// <summary>
            /// Определяет, является ли данный экземпляр объекта таким же, как и указанный.
            /// </summary>
            /// <param name="other">Объект, который необходимо сравнить с данным экземпляром.</param>
            /// <returns>true, если данный экземпляр равен значению параметра other; в противном случае - false.</returns>
            public bool Equals(EnumItem<T> other)
            {
                if (other == null)
                {
                    return false;
                }

                // Equality and hash use Value only, so items built for different locales are
                // equal.
                return this.Value.Equals(other.Value);
            }

            /// <summary>
            /// Возвращает хэш-код для данного экземпляра.
            /// </summary>
            /// <returns>32-разрядное целое число со знаком, хэш-код для текущего объекта.</returns>
            public override int GetHashCode()
            {
                return this.Value.GetHashCode();
            }
            #endregion

            /// <summary>
            /// Возвращает текстовое отображаемое значение данного экземпляра.
            /// </summary>
            /// <returns>Текстовое отображаемое значение данного экземпляра.</returns>
            public override string ToString()
            {
                // Order of preference is display name, then description, then invariant value
                // text.
                var displayName = this.DisplayName;

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    var description = this.Description;

                    if (string.IsNullOrWhiteSpace(description))
                    {
                        return this.Value.ToString(CultureInfo.InvariantCulture);
                    }

                    return description;
                }

                return displayName;
            }
        }
    }

}
