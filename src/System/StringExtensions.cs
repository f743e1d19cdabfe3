namespace System
{
    public static class StringExtensions
    {
        /// <summary>
        /// True for a null or empty string.
        /// </summary>
        public static bool IsNoe(this string? value) => string.IsNullOrEmpty(value);
    }
}
