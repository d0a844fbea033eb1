/*
 * Contract that asynchronously produces an XLSX report as a byte array.
 */
using System.Threading.Tasks;
using local_api.Models.Dto;

namespace local_api.Service.Abstract
{
    public interface IReportService
    {
        Task<byte[]> GenerateXlsxReport();
    }
}
