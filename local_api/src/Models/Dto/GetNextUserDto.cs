/*
 * Carries a single ChangeTime value, a non-nullable DateTime.
 */
using local_api.Models.Database;

namespace local_api.Models.Dto;

public class GetNextUserDto
{
    public DateTime ChangeTime { get; set; }
}
