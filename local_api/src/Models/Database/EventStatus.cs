/*
 * Three event outcomes, whose underlying values run from zero to two.
 */
namespace local_api.Models.Database
{
    public enum EventStatus
    {
        accepted,
        declined,
        error
    }
}
