/*
 * Copy counts are zero-based: CopyCount1 is 0 and CopyCount2 is 1.
 */
namespace VelleLia.Entity
{
    public enum CopyCountEnum
    {
        CopyCount1 = 0,
        CopyCount2 = 1
    }
}
