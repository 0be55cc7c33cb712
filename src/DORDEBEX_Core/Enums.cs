/*
 * Location states stored as numbers: Free is 0, ToBeWarehousedSoon is 1.
 */
namespace DORDEBEX_Core.Enums
{
    public enum LocationStatusEnum
    {
        Free = 0,
        ToBeWarehousedSoon = 1
    }
}
