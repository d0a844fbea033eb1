/*
 * Contract with a start step taking a FaceModel and an end step taking an AnalyzeResultModel.
 */
using System.Threading.Tasks;
using local_api.Models.Alcotester;
using local_api.Models.Tablet;

namespace local_api.loopCycle
{
    public interface ILoopCycle
    {
        Task StartLoop(FaceModel data);
        Task EndLoop(AnalyzeResultModel data);
    }
}
