/*
 * Contract for one asynchronous Initialize step that returns no result.
 */
namespace local_api.Models.Seeding.Abstract
{
    public interface ISeedSettings
    {
        System.Threading.Tasks.Task Initialize();
    }
}
