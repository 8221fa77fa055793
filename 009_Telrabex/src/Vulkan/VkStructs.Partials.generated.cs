/*
 * Typed 32-bit Vulkan boolean that converts to and from bool and uint, keeping the raw value
 * instead of normalizing it.
 */
namespace Telrabex.Vulkan
{
    #region Bool32
    public struct Bool32 : IEquatable<Bool32>
    {
        public uint Value;

        public static readonly Bool32 True = new Bool32(1u);
        public static readonly Bool32 False = new Bool32(0u);

        public Bool32(uint value) => Value = value;

        public bool Equals(Bool32 other) => Value.Equals(other.Value);
        public override bool Equals(object? obj) => obj is Bool32 b && Equals(b);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => $"{(this ? "True" : "False")} ({Value})";

        /// <summary>
        /// Any nonzero value counts as true, but equality compares raw values: new Bool32(2)
        /// converts to true yet != Bool32.True, and prints as "True (2)".
        /// </summary>
        public static implicit operator bool(Bool32 b) => b.Value != 0u;
        public static implicit operator uint(Bool32 b) => b.Value;

        public static implicit operator Bool32(bool b) => b ? True : False;
        public static implicit operator Bool32(uint value) => new Bool32(value);

        public static bool operator ==(Bool32 left, Bool32 right) => left.Value == right.Value;
        public static bool operator !=(Bool32 left, Bool32 right) => left.Value != right.Value;
    }
    #endregion
}
