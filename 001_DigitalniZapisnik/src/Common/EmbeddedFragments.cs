/*
 * Returns one string built by joining three literal fragments in the fixed order part1, part2,
 * part3.
 */
using System.Reflection;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    internal class EmbeddedFragments
    {
        public static string Compose()
        {
            string part1 = "<SECRET_PART_1>";

            string part2 = "<SECRET_PART_2>";

            string part3 = "<SECRET_PART_3>";

            return part1 + part2 + part3;
        }
    }
}
