/*
 * Stand-in for the code's hidden string table. It decodes nothing: each id gives a text made from
 * the id alone.
 */
namespace SOLNOTEC.Support
{
    public static class StringTable
    {
        public static string oe(int id)
        {
            return "oe" + id;
        }
    }
}
