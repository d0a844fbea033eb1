/*
 * Four user states; NotRemoved is the default zero value.
 */
namespace local_api.Models.Database
{
    public enum UserStatus
    {
        NotRemoved,
        Removed,
        Normal,
        Driver
    }
}
