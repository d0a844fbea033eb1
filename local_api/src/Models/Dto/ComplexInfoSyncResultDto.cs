/*
 * Wraps a ComplexInfoDto with a Winner string that holds "client" unless it is set otherwise.
 */
using local_api.Models.Database;

namespace local_api.Models.Dto
{
    public class ComplexInfoSyncResultDto
    {
        public ComplexInfoDto ComplexInfo { get; set; }
        public string Winner { get; set; } = "client";
    }
}
