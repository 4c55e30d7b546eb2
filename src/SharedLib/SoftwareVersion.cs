/*
 * Compares dotted numeric versions part by part, so trailing zero parts make no difference to
 * equality or to the hash code.
 */
namespace SharedLib.Model.Versions
{
    /// <summary>A dotted version such as 1.2.0; missing parts count as 0, so 1.2 equals 1.2.0.</summary>
    public class SoftwareVersion
    {
        private readonly int[] _parts;

        public SoftwareVersion(string? version)
        {
            // Empty parts are dropped, so "1..2" reads as 1.2 and a null or empty string gives no
            // parts; int.Parse throws on a part that is not a number.
            _parts = (version ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        public override bool Equals(object? obj)
        {
            if (obj is not SoftwareVersion other) return false;
            int length = Math.Max(_parts.Length, other._parts.Length);
            for (int i = 0; i < length; i++)
            {
                if (_parts.ElementAtOrDefault(i) != other._parts.ElementAtOrDefault(i)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Trailing zeros are cut before hashing so that equal versions hash alike: 1.2 and
            // 1.2.0 both reverse to 2,1 and hash "2.1".
            return string.Join(".", _parts.Reverse().SkipWhile(p => p == 0)).GetHashCode();
        }

        public static bool operator ==(SoftwareVersion? a, SoftwareVersion? b) => a?.Equals(b) ?? b is null;

        public static bool operator !=(SoftwareVersion? a, SoftwareVersion? b) => !(a == b);
    }
}
