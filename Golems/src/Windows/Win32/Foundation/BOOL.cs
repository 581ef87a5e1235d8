/*
 * Wraps a 32-bit Win32 BOOL so interop signatures keep the native size; any nonzero value reads as
 * true.
 */
namespace Windows.Win32.Foundation
{
    internal readonly struct BOOL
    {
        private readonly int value;

        internal int Value
        {
            get => value;
        }

        internal unsafe BOOL(bool value)
        {
            // Copies the bool's single byte, so a normal true becomes 1 and false becomes 0.
            this.value = *(sbyte*)&value;
        }

        internal BOOL(int value)
        {
            this.value = value;
        }

        public static implicit operator bool(BOOL value)
        {
            return value.value != 0;
        }

        public static implicit operator BOOL(bool value)
        {
            return new BOOL(value);
        }

        public static explicit operator BOOL(int value)
        {
            return new BOOL(value);
        }
    }
}
