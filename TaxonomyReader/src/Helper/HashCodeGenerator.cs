namespace TaxonomyReader.Helper
{
    /// <summary>
    /// Combines ints and strings into hash codes. The results rest on string.GetHashCode, which can
    /// differ between runtimes and processes, so they must not be stored.
    /// </summary>
    internal static class HashCodeGenerator
    {
        private const int DEFAULT_HASH_VALUE = 5381;

        //
        // Summary:
        //     Возвращает хэш-значение для строки
        //
        // Returns:
        //     Хеш-код для заданной строки
        internal static int GetHashFromString(string string1)
        {
            return string1.GetHashCode();
        }

        //
        // Summary:
        //     Создает хэш-значение из целого значения и строкового аргумента
        //
        // Returns:
        //     Объединенный хеш-код
        internal static int GetHashFromComplex(int int1, string string1)
        {
            // 5381 << 5 is 172192. Example: int1 = 3 gives 172195 XOR the string's hash. A null
            // string hashes like the empty string.
            return ((DEFAULT_HASH_VALUE << 5) + int1) ^ (string1 ?? string.Empty).GetHashCode();
        }

        //
        // Summary:
        //     Создает хэш-значение из целого значения и двух строковых аргументов которые
        //     автоматически объединяются
        //
        // Returns:
        //     Объединенный хеш-код
        internal static int GetHashFromComplex(int int1, string string1, string string2)
        {
            // The strings are joined first, so ("ab", "c") and ("a", "bc") give the same hash.
            return HashCodeGenerator.GetHashFromComplex(int1, string1 + string2);
        }

        //
        // Summary:
        //     Создает хэш-значение из целого
        //
        // Returns:
        //     Хеш-код для заданного целого числа
        internal static int GetHashFromInt(int int1)
        {
            // Addition wraps on overflow in the default unchecked context.
            return (DEFAULT_HASH_VALUE << 5) + int1;
        }
    }
}
