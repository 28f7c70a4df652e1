// Stand-in for the C++ library's checked-iterator bookkeeping: an iterator (std._Iterator_base)
// keeps its container proxy at offset 0 and the next iterator at 4; a proxy keeps the first
// iterator of its list at offset 4.
internal partial class Module1
{
    /// <summary>
    /// Gives self the proxy of right and links self at the head of that proxy's list.
    /// </summary>
    internal unsafe static void apn(std._Iterator_base* self, std._Iterator_base* right)
    {
        int proxy = *(int*)right;
        *(int*)self = proxy;
        if (proxy != 0)
        {
            *(int*)((nint)self + 4) = *(int*)((nint)proxy + 4);
            *(int*)((nint)proxy + 4) = (int)self;
        }
    }

    /// <summary>
    /// Unlinks self from its proxy's list and clears its proxy.
    /// </summary>
    internal unsafe static void apo(std._Iterator_base* self)
    {
        int proxy = *(int*)self;
        if (proxy != 0)
        {
            int* link = (int*)((nint)proxy + 4);
            while (*link != 0 && *link != (int)self)
            {
                link = (int*)((nint)(*link) + 4);
            }
            if (*link != 0)
            {
                *link = *(int*)((nint)self + 4);
            }
        }
        *(int*)self = 0;
    }
}
