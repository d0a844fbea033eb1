/*
 * Pairs a host name with its alias, both values AppSettings also keeps.
 */
namespace local_api.Models.Dto;

public class ComplexDto
{
    public string Hostname { get; set; }
    public string Aliasname { get; set; }
}
