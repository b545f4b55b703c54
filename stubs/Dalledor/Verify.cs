// Stand-in for the Dalledor framework (outside code): argument and state guards of Dalledor.Verify.
using System;
using System.Globalization;

namespace Dalledor.Verify
{
    /// <summary>
    /// Argument guards; each throws when its condition fails, naming the parameter.
    /// </summary>
    public static class Argument
    {
        public static void IsNotNull(object value, string paramName)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
        }

        public static void IsNeitherNullNorEmpty(string value, string paramName)
        {
            IsNotNull(value, paramName);
            if (value.Length == 0)
                throw new ArgumentException("Value must not be empty.", paramName);
        }

        public static void IsNotNegative(int value, string paramName)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Value must not be negative.");
        }

        public static void IsPositive(int value, string paramName)
        {
            IsPositive((double)value, paramName);
        }

        public static void IsPositive(long value, string paramName)
        {
            IsPositive((double)value, paramName);
        }

        public static void IsPositive(double value, string paramName)
        {
            if (!(value > 0))
                throw new ArgumentOutOfRangeException(paramName, value, "Value must be positive.");
        }

        public static void IsInRange(int minimum, int value, int maximum, string paramName)
        {
            IsInRange(minimum <= value && value <= maximum, paramName,
                string.Format(CultureInfo.InvariantCulture, "Value must be in [{0}, {1}].", minimum, maximum));
        }

        public static void IsInRange(double minimum, double value, double maximum, string paramName)
        {
            IsInRange(minimum <= value && value <= maximum, paramName,
                string.Format(CultureInfo.InvariantCulture, "Value must be in [{0}, {1}].", minimum, maximum));
        }

        public static void IsInRange(bool condition, string paramName, string message)
        {
            if (!condition)
                throw new ArgumentOutOfRangeException(paramName, message);
        }

        public static void IsTrue(bool condition, string paramName)
        {
            IsTrue(condition, paramName, "Invalid argument.");
        }

        public static void IsTrue(bool condition, string paramName, string message)
        {
            if (!condition)
                throw new ArgumentException(message, paramName);
        }

        public static void IsTrue(bool condition, string paramName, string messageFormat, params object[] args)
        {
            if (!condition)
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, messageFormat, args), paramName);
        }

        public static void IsFalse(bool condition, string paramName, string message)
        {
            IsTrue(!condition, paramName, message);
        }
    }

    /// <summary>
    /// Object state guards; each throws <see cref="InvalidOperationException"/> when its condition fails.
    /// </summary>
    public static class State
    {
        public static void IsNotDisposed(object instance, bool isDisposed)
        {
            if (isDisposed)
                throw new ObjectDisposedException(instance?.GetType().Name);
        }

        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        public static void IsTrue(bool condition, string messageFormat, params object[] args)
        {
            IsTrue(condition, string.Format(CultureInfo.InvariantCulture, messageFormat, args));
        }

        public static void IsFalse(bool condition)
        {
            IsTrue(!condition, "Invalid operation.");
        }

        public static void IsFalse(bool condition, string message)
        {
            IsTrue(!condition, message);
        }

        public static void IsFalse(bool condition, string messageFormat, params object[] args)
        {
            IsTrue(!condition, messageFormat, args);
        }
    }
}
