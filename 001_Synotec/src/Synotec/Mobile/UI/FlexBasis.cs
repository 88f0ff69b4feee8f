/*
 * Describes a flex basis as one of three states: auto (the default struct, with both flags false),
 * a fixed length, or a relative value. ToString labels whichever state holds.
 */
namespace Synotec.Mobile.UI
{
    public struct FlexBasis
    {
        public bool IsAuto => !_isLength && !IsRelative;
        public bool IsRelative { get; private set; }
        public float Length { get; private set; }
        private readonly bool _isLength;
        public static FlexBasis Auto = new FlexBasis();

        public FlexBasis(float length, bool isRelative = false)
        {
            Length = length;
            _isLength = !isRelative;
            IsRelative = isRelative;
        }

        public override string ToString() => IsAuto ? "Auto" : $"{(_isLength ? "Length" : "Relative")}({Length})";
    }
}
