/*
 * Holds one mutable static string shared within the Transfer assembly.
 */
namespace Torritix.Asimov.Transfer
{
    internal static class Literals
    {
        public static string ASIMOV_LITERAL = "Torritix_Asimov";
    }
}
