/*
 * Checks by linear scan whether an int array holds a value, and treats a null array as empty.
 */
namespace JhPdfSignLib.util
{
    class ArrayUtil
    {
        public static bool ContainsInt(int[] pages, int page)
        {
            bool found = false;
            if (pages == null)
            {
                return found;
            }
            for (int i = 0; i < pages.Length; i++)
            {
                int no = pages[i];
                // Stops at the first match, so duplicates do not change the result.
                if (no == page)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
    }
}
